/*
 * Exercises service classes directly, with no site: the in-memory application cache, the trial
 * stamp file written at install, SEF link templates, the static registry of mail event types, the
 * text encoders and the classification of file types. Tests that touch shared static state (the
 * cache and the event registry) build their keys from a Guid so they cannot clash. The stamp test
 * works in its own temporary folder and deletes it in finally.
 */
using System;
using System.IO;
using System.Threading;
using System.Web.Caching;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Xunit;

namespace Nordenex.Tests.Core
{
	/// <summary>
	/// Rules of the services, modules and file-type checks that need no site: cache expiry and
	/// groups, the trial stamp that installing again keeps, SEF link building, mail event types
	/// bound to commands, text encoding.
	/// </summary>
	public class ServicesRulesTests
	{
		[Fact]
		public void ApplicationCacheEntriesExpireAndAGroupIsDroppedByItsDottedPrefix()
		{
			BXMemoryApplicationCache cache = new BXMemoryApplicationCache();
			string id = "T" + Guid.NewGuid().ToString("N");

			// The first entry expires 200 ms ahead and the check waits 1000 ms, leaving room for
			// the cache's own expiry timing. The entry inserted without an expiry must still be
			// there afterwards.
			cache.Insert(id + ".Absolute", 1, null, DateTime.Now.AddMilliseconds(200), Cache.NoSlidingExpiration);
			cache.Insert(id + ".Kept", 3);
			Assert.Equal(1, cache.Get(id + ".Absolute"));
			Thread.Sleep(1000);
			Assert.Null(cache.Get(id + ".Absolute"));
			Assert.Equal(3, cache.Get(id + ".Kept"));

			// RemoveGroup drops keys that begin with the group name followed by a dot. GetList.a|b
			// and GetList.c go, giving a count of 2, while GetListOther (no dot) and the bare
			// GetList key stay.
			cache.Insert(id + ".GetList.a|b", 1);
			cache.Insert(id + ".GetList.c", 2);
			cache.Insert(id + ".GetListOther", 3);
			cache.Insert(id + ".GetList", 4);
			Assert.Equal(2, cache.RemoveGroup(id + ".GetList"));
			Assert.Null(cache.Get(id + ".GetList.a|b"));
			Assert.Null(cache.Get(id + ".GetList.c"));
			Assert.Equal(3, cache.Get(id + ".GetListOther"));
			Assert.Equal(4, cache.Get(id + ".GetList"));
		}

		[Fact]
		public void TrialStampIsWrittenOnceSoThatInstallingAgainNeitherRenewsNorRepairsIt()
		{
			string root = Path.Combine(Path.GetTempPath(), "nxtrial" + Guid.NewGuid().ToString("N"));
			string file = Path.Combine(root, "nordenex", "modules", "main", "systemuser.dat");
			try
			{
				// The folders under root do not exist yet; InitHash creates them and writes a
				// stamp that is not blank.
				BXHashAdminManager.InitHash(file);
				string stamp = File.ReadAllText(file);
				Assert.NotEqual(string.Empty, stamp.Trim());

				// After the pause, any newly written stamp would likely differ from the first, so
				// the equality shows the file was left untouched.
				Thread.Sleep(20);
				BXHashAdminManager.InitHash(file);
				Assert.Equal(stamp, File.ReadAllText(file));

				// InitHash also leaves an existing file alone when its content is not a stamp it
				// wrote.
				File.WriteAllText(file, "edited");
				BXHashAdminManager.InitHash(file);
				Assert.Equal("edited", File.ReadAllText(file));
			}
			finally
			{
				if (Directory.Exists(root))
					Directory.Delete(root, true);
			}
		}

		[Fact]
		public void SefLinkReplacesKeysWithoutCaseButLeavesExceptionsAndNullValues()
		{
			BXParamsBag<object> parameters = new BXParamsBag<object>();
			parameters.Add("SEF_FOLDER", "/news/");
			parameters.Add("ID", 5);
			parameters.Add("PAGE", null);

			// #id# matches the ID key regardless of case, and 5 is written as text. PAGE holds
			// null, so #PAGE# stays in the link as written.
			Assert.Equal("/news/item/5/?p=#PAGE#", BXSefUrlUtility.MakeLink("#SEF_FOLDER#item/#id#/?p=#PAGE#", parameters, null));
			// The last argument names a key to leave unreplaced. It is given in lower case and
			// still keeps #SEF_FOLDER# in place.
			Assert.Equal("#SEF_FOLDER#item/5/", BXSefUrlUtility.MakeLink("#SEF_FOLDER#item/#ID#/", parameters, "sef_folder"));
		}

		[Fact]
		public void MailEventTypeAnswersTheEventsOfItsListAsTheListChanges()
		{
			string id = "T" + Guid.NewGuid().ToString("N");
			string action = "Nordenex.Tests." + id + ".Send";

			// Events added before Register are found only after registration. The search by
			// command ignores case, since the upper-cased action still finds the type.
			BXMailEventType early = new BXMailEventType(id);
			early.Events.Add(action);
			Assert.Empty(BXMailEventTypeManager.FindEventTypesByCommand(action));
			BXMailEventTypeManager.Register(early);
			Assert.Contains(early, BXMailEventTypeManager.FindEventTypesByCommand(action.ToUpperInvariant()));

			// Registering another type with the same id replaces the first one in EventTypes, and
			// its empty Events list answers no command.
			BXMailEventType type = new BXMailEventType(id);
			BXMailEventTypeManager.Register(type);
			Assert.DoesNotContain(early, BXMailEventTypeManager.EventTypes);
			Assert.Empty(BXMailEventTypeManager.FindEventTypesByCommand(action));

			// The search follows later changes to a registered type's Events, both additions and
			// removals.
			type.Events.Add(action);
			Assert.Contains(type, BXMailEventTypeManager.FindEventTypesByCommand(action));
			type.Events.Remove(action);
			Assert.Empty(BXMailEventTypeManager.FindEventTypesByCommand(action));
		}

		[Fact]
		public void DefaultEncoderEncodesTextForHtmlButNotHtmlAndTheEmptyOneChangesNothing()
		{
			// Encode with no type treats input as text and escapes <, > and &. With
			// BXTextType.Html it returns the input unchanged, and Decode reverses the escaping.
			Assert.Equal("&lt;b&gt;&amp;", BXTextEncoder.DefaultEncoder.Encode("<b>&"));
			Assert.Equal("<b>&", BXTextEncoder.DefaultEncoder.Encode("<b>&", BXTextType.Html));
			Assert.Equal("<b>&", BXTextEncoder.DefaultEncoder.Decode("&lt;b&gt;&amp;"));
			// EmptyTextEncoder returns the input unchanged even when told it is plain text.
			Assert.Equal("<b>&", BXTextEncoder.EmptyTextEncoder.Encode("<b>&", BXTextType.Text));
		}

		[Fact]
		public void FilesTheServerRunsAreExecutable()
		{
			// Executable is tested through a mask because other flags may be set. The flag comes
			// from the extension (.aspx, .config, .ASCX in any case) or from lying under ~/bin or
			// ~/App_Code, whatever the extension.
			foreach (string path in new[] { "~/news/Default.aspx", "~/web.config", "~/nordenex/components/x/template.ASCX", "~/bin/notes.txt", "~/App_Code/x.txt" })
				Assert.Equal(BXFileType.Executable, BXFileInfo.GetFileType(path) & BXFileType.Executable);
			// Only the top-level bin folder counts: "binary" and a nested "docs/bin" do not. An
			// uploaded .jpg carries no flags at all.
			foreach (string path in new[] { "~/upload/a.jpg", "~/binary/notes.txt", "~/docs/bin/notes.txt" })
				Assert.Equal(BXFileType.None, BXFileInfo.GetFileType(path));
		}
	}
}
