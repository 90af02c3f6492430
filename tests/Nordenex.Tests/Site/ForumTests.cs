using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Web.Security;
using Nordenex.CommunicationUtility;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Forum;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.User;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The Forum module on a site of its own where the administrator installed it from a
	/// page: its schema, operations, tasks and role; categories, forums, topics and posts with the
	/// counters that the module's procedures keep in step; forum users and their signatures; the
	/// rights that BXForumAuthorization and the forum lists of a page answer; the posts handed to the
	/// Search module, installed in the same site.
	/// </summary>
	[Collection("Site")]
	public class ForumTests : IClassFixture<ForumTests.ForumSite>
	{
		/// <summary>
		/// A page of the site that answers what its signed-in user may do: per forum of ?forums= the
		/// BXForumAuthorization rights (with ?topic= and ?post=), the forums among them that a list
		/// filtered by CheckPermissions shows, and with ?menu= the Forum items of the admin menu.
		/// </summary>
		private const string Probe = "/forum-probe.aspx";
		private readonly ForumSite forum;
		private readonly SiteHost site;

		public ForumTests(ForumSite forum)
		{
			this.forum = forum;
			site = forum.Site;
		}

		/// <summary>
		/// A site where the administrator installed CommunicationUtility, which the forum's messages
		/// need, then the forum and the Search module, each from a page of the site.
		/// </summary>
		public sealed class ForumSite : IDisposable
		{
			public readonly SiteHost Site = new SiteHost();
			public readonly string BeforeCommunicationUtility;

			public ForumSite()
			{
				Assert.Equal(200, Site.Request("GET", "/Default.aspx").Status);
				BeforeCommunicationUtility = Site.LoadModule("forum");
				Site.InstallModule("CommunicationUtility");
				Site.InstallModule("forum");
				Site.InstallModule("search");

				File.WriteAllText(Path.Combine(Site.PhysicalPath, Probe.TrimStart('/')),
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"System.Collections.Generic\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.DataLayer\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Forum\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Modules\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Security\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tBXIdentity identity = BXPrincipal.Current.GetIdentity();\n"
					+ "\tint userId = identity != null ? identity.Id : 0;\n"
					+ "\tBXForumTopic topic = Request[\"topic\"] != null ? BXForumTopic.GetById(int.Parse(Request[\"topic\"])) : null;\n"
					+ "\tBXForumPost post = Request[\"post\"] != null ? BXForumPost.GetById(long.Parse(Request[\"post\"])) : null;\n"
					+ "\tList<string> rights = new List<string>();\n"
					+ "\tList<int> ids = new List<int>();\n"
					+ "\tforeach (string id in Request[\"forums\"].Split(','))\n"
					+ "\t{\n"
					+ "\t\tids.Add(int.Parse(id));\n"
					+ "\t\tBXForumAuthorization a = new BXForumAuthorization(int.Parse(id), userId, topic, post);\n"
					+ "\t\trights.Add((a.CanRead ? \"R\" : \"\") + (a.CanTopicCreate ? \"N\" : \"\") + (a.CanTopicReply ? \"Y\" : \"\") + (a.CanEditThisTopic ? \"T\" : \"\") + (a.CanEditThisPost ? \"E\" : \"\") + (a.CanDeleteThisPost ? \"D\" : \"\") + (a.CanPostEdit ? \"P\" : \"\") + (a.CanApprove ? \"A\" : \"\") + (a.CanAdminManage ? \"M\" : \"\"));\n"
					+ "\t}\n"
					+ "\tList<string> readable = new List<string>();\n"
					+ "\tforeach (BXForum f in BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.CheckPermissions, BXSqlFilterOperators.Equal, BXForum.Operations.ForumPublicRead), new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.In, ids.ToArray())), new BXOrderBy(new BXOrderByPair(BXForum.Fields.Id, BXOrderByDirection.Asc))))\n"
					+ "\t\treadable.Add(f.Name);\n"
					+ "\tList<string> menu = new List<string>();\n"
					+ "\tif (Request[\"menu\"] != null)\n"
					+ "\t\tforeach (BXAdminMenuItem root in BXAdminMenuManager.GetModulesMenu(new string[0]))\n"
					+ "\t\t\tforeach (BXAdminMenuItem section in root.Children)\n"
					+ "\t\t\t\tif (section.ItemId == \"forum\")\n"
					+ "\t\t\t\t{\n"
					+ "\t\t\t\t\tmenu.Add(section.ItemId);\n"
					+ "\t\t\t\t\tforeach (BXAdminMenuItem item in section.Children)\n"
					+ "\t\t\t\t\t\tmenu.Add(item.ItemId);\n"
					+ "\t\t\t\t}\n"
					+ "\twriter.Write(\"[\" + string.Join(\",\", rights) + \"|\" + string.Join(\",\", readable) + \"|\" + string.Join(\",\", menu) + \"]\");\n"
					+ "}\n"
					+ "</script>\n");
			}

			public void Dispose()
			{
				Site.Dispose();
			}
		}

		/// <summary>
		/// What the forum probe page answers for a query, as the visitor of the cookies.
		/// </summary>
		private string Ask(string query, string cookies)
		{
			SiteResponse response = site.Request("GET", Probe + "?" + query, null, cookies);
			Assert.True(response.Status == 200, response.Body);
			return response.Body.Substring(response.Body.IndexOf('['));
		}

		private static string Unique(string prefix)
		{
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		#region Helpers run in the site

		/// <summary>
		/// A user made through the user manager, as the site's pages make one; its id.
		/// </summary>
		private static int NewUser(string name)
		{
			MembershipCreateStatus status;
			BXUser user = BXUserManager.Create(name, "self", "Secret!1", name + "@example.org", null, null, true, "Fay", null, "Lind", "en", new DateTime(1990, 1, 1), null, out status);
			return user.UserId;
		}

		/// <summary>
		/// An active forum of the site "en".
		/// </summary>
		private static BXForum NewForum(string name, bool indexContent)
		{
			BXForum board = new BXForum(name);
			board.IndexContent = indexContent;
			board.Sites.Add("en");
			board.Create();
			return board;
		}

		private static BXForumTopic NewTopic(int forumId, string name, int authorId)
		{
			BXForumTopic topic = new BXForumTopic(name, forumId, "author" + authorId);
			topic.AuthorId = authorId;
			topic.Create();
			return topic;
		}

		private static BXForumPost NewPost(BXForumTopic topic, int authorId, string text, bool approved)
		{
			BXForumPost post = new BXForumPost();
			post.TopicId = topic.Id;
			post.ForumId = topic.ForumId;
			post.AuthorId = authorId;
			post.AuthorName = "author" + authorId;
			post.Post = text;
			post.Approved = approved;
			post.Create();
			return post;
		}

		/// <summary>
		/// Topics, queued topics, replies, queued replies and the last post of a forum as stored.
		/// </summary>
		private static string ForumCounters(int forumId)
		{
			BXForum board = BXForum.GetById(forumId);
			return board.Topics + "," + board.QueuedTopics + "," + board.Replies + "," + board.QueuedReplies + "," + board.LastPostId;
		}

		/// <summary>
		/// First post, replies, queued replies, last post and last poster of a topic as stored.
		/// </summary>
		private static string TopicCounters(int topicId)
		{
			BXForumTopic topic = BXForumTopic.GetById(topicId);
			return topic.FirstPostId + "," + topic.Replies + "," + topic.QueuedReplies + "," + topic.LastPostId + "," + topic.LastPosterId;
		}

		private static BXForum ForumNamed(string name)
		{
			return BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.Name, BXSqlFilterOperators.Equal, name)), null)[0];
		}

		#endregion

		#region Install

		[Fact]
		public void ForumInstallsItsSchemaOperationsTasksAndRoleAfterCommunicationUtility()
		{
			Assert.Equal("refused", forum.BeforeCommunicationUtility);
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "bin/forum.dll")));
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "nordenex/lang/en/modules/forum/UserProfile.lang")));
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Modules WHERE ID = 'forum'"));
			Assert.Equal(19, site.Scalar("SELECT COUNT(*) FROM b_RolesOperations WHERE ModuleId = 'forum'"));
			Assert.Equal("Forum|Forums|Forum administration", site.Run(_ =>
				BXModuleManager.GetModule("forum").Name + "|" + BXForumModule.GetMessage("Filter.Forums") + "|" + BXRoleTaskManager.GetByName("BXForumAdmin").Title));
			// Admins hold every operation, moderators all but the administration, members read,
			// reply, start topics and edit their own; guests read.
			Assert.Equal("BXForumAdmin:19,BXForumGuest:1,BXForumMember:5,BXForumModerator:18", site.Run(_ =>
			{
				List<string> tasks = new List<string>();
				foreach (string name in new[] { "BXForumAdmin", "BXForumGuest", "BXForumMember", "BXForumModerator" })
					tasks.Add(name + ":" + BXRoleTaskManager.GetByName(name).GetOperations().Count);
				return string.Join(",", tasks);
			}));
			// The role of the admin task, with the administrator who installed the module in it.
			Assert.Equal("True|True", site.Run(_ =>
			{
				BXRole role = BXRoleManager.GetByName("BXForumAdmin");
				return role.GetTasks().Exists(task => task.TaskName == "BXForumAdmin") + "|" + BXUserManager.GetByName("admin", null, false).GetRoles().Exists(r => r.RoleName == "BXForumAdmin");
			}));
		}

		#endregion

		#region Categories, forums, topics, posts and their counters

		[Fact]
		public void TopicsAndPostsKeepTheCountersOfTheirTopicForumAndAuthorInStep()
		{
			string[] r = site.Run(n =>
			{
				int author = NewUser(n);
				BXForum board = NewForum(n, true);
				BXForumTopic topic = NewTopic(board.Id, n, author);
				List<string> states = new List<string> { author.ToString(), ForumCounters(board.Id) };
				Func<string> state = () => TopicCounters(topic.Id) + ";" + ForumCounters(board.Id) + ";" + BXForumUser.GetById(author).Posts;

				BXForumPost first = NewPost(topic, author, "first", true);
				states.Add(first.Id + ":" + state());
				BXForumPost reply = NewPost(topic, author, "reply", true);
				states.Add(reply.Id + ":" + state());
				// A post waiting for approval leaves the counters as they were until it is approved.
				BXForumPost queued = NewPost(topic, author, "queued", false);
				states.Add(queued.Id + ":" + state());
				queued.Approved = true;
				queued.Update();
				states.Add(state());
				queued.Approved = false;
				queued.Update();
				states.Add(state());
				// A topic renamed and moved to another forum takes its counts along.
				BXForum other = NewForum(n + "-other", true);
				BXForumTopic moving = BXForumTopic.GetById(topic.Id);
				moving.Name = n + " moved";
				moving.ForumId = other.Id;
				moving.Update();
				states.Add(ForumCounters(board.Id) + ";" + ForumCounters(other.Id) + ";" + BXForumTopic.GetById(topic.Id).Name);
				// A forum's description, like its name, is read encoded for the page.
				other.Description = "<i>moved here</i>";
				other.Active = false;
				other.Update();
				states.Add(BXForum.GetById(other.Id).Description);
				// The posts of an inactive forum no longer count for their author.
				board.Active = false;
				board.Update();
				states.Add(BXForumUser.GetById(author).Posts.ToString());
				return string.Join("|", states);
			}, Unique("fc")).Split('|');

			string u = r[0];
			string p1 = r[2].Split(':')[0], p2 = r[3].Split(':')[0], p3 = r[4].Split(':')[0];
			Assert.Equal("1,0,0,0,0", r[1]);
			Assert.Equal(p1 + ":" + p1 + ",0,0," + p1 + "," + u + ";1,0,0,0," + p1 + ";1", r[2]);
			Assert.Equal(p2 + ":" + p1 + ",1,0," + p2 + "," + u + ";1,0,1,0," + p2 + ";2", r[3]);
			Assert.Equal(p3 + ":" + p1 + ",1,0," + p2 + "," + u + ";1,0,1,0," + p2 + ";2", r[4]);
			Assert.Equal(p1 + ",2,0," + p3 + "," + u + ";1,0,2,0," + p3 + ";3", r[5]);
			Assert.Equal(p1 + ",1,1," + p2 + "," + u + ";1,0,1,1," + p2 + ";2", r[6]);
			Assert.Equal("0,0,0,0,0;1,0,1,1," + p2 + ";" + r[7].Split(';')[2].Replace(" moved", "") + " moved", r[7]);
			Assert.Equal("&lt;i&gt;moved here&lt;/i&gt;", r[8]);
			Assert.Equal("0", r[9]);
		}

		[Fact]
		public void DeletingPostsTopicsCategoriesAndForumsRecountsWhatStays()
		{
			string[] r = site.Run(n =>
			{
				int author = NewUser(n);
				BXForumCategory category = new BXForumCategory(n);
				category.Create();
				BXForum board = NewForum(n, true);
				board.CategoryId = category.Id;
				board.Update();
				BXForumTopic topic = NewTopic(board.Id, n, author);
				BXForumPost first = NewPost(topic, author, "first", true);
				BXForumPost reply = NewPost(topic, author, "reply", true);
				List<string> states = new List<string> { reply.Id + "," + author };
				// A topic needs a title.
				string untitled = "created";
				try
				{
					NewTopic(board.Id, null, author);
				}
				catch (Exception e)
				{
					untitled = e.Message.Split('\n')[0].Trim();
				}

				// Without its first post a topic has none, and every approved post is a reply.
				first.Delete();
				states.Add(TopicCounters(topic.Id) + ";" + BXForumUser.GetById(author).Posts);

				// A category goes; its forums stay without one.
				category.Delete();
				states.Add(BXForum.GetById(board.Id).CategoryId + ";" + (BXForumCategory.GetById(category.Id) == null));

				// A topic goes with its posts.
				BXForumTopic other = NewTopic(board.Id, n + "-other", author);
				BXForumPost last = NewPost(other, author, "other", true);
				topic.Delete();
				states.Add(ForumCounters(board.Id).Replace(last.Id.ToString(), "last") + ";" + BXForumUser.GetById(author).Posts);

				// A forum goes with its sites, topics and posts, and its authors are recounted.
				board.Delete();
				states.Add(board.Id
					+ ";" + BXForumPost.Count(new BXFilter(new BXFilterItem(BXForumPost.Fields.Forum.Id, BXSqlFilterOperators.Equal, board.Id)))
					+ ";" + (BXForumTopic.GetById(other.Id) == null) + ";" + BXForumUser.GetById(author).Posts);
				try
				{
					board.Update();
				}
				catch (ArgumentException e)
				{
					states.Add(e.Message);
				}
				states.Add(untitled);
				return string.Join("|", states);
			}, Unique("fd")).Split('|');

			Assert.Equal("0,1,0," + r[0] + ";1", r[1]);
			Assert.Equal("0;True", r[2]);
			Assert.Equal("1,0,0,0,last;1", r[3]);
			Assert.Equal(r[4].Split(';')[0] + ";0;True;0", r[4]);
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_ForumInSite WHERE ForumId = " + r[4].Split(';')[0]));
			Assert.Equal("The forum is not found.", r[5]);
			Assert.Equal("The topic title is required.", r[6]);
		}

		#endregion

		#region Forum users and signatures

		[Fact]
		public void NewUserGetsAForumProfileWhoseSignatureIsShownThroughTheSignatureChainAndWhichGoesWithHisContent()
		{
			Assert.Equal(string.Join("\n", new[]
			{
				"True",
				"NordenexForum|Forum|Forum profile|Posts:Posts:True,Signature:Signature:False",
				"[b]Fay[/b] [img]http://example.org/a.png[/img] [quote]q[/quote] http://example.org/fay <i>",
				// Bold stays; quote and img are not for signatures; links are made; HTML is encoded.
				"<b>Fay</b> [img]<a href=\"http://example.org/a.png\" rel=\"nofollow\">http://example.org/a.png</a>[/img] [quote]q[/quote] <a href=\"http://example.org/fay\" rel=\"nofollow\">http://example.org/fay</a> &lt;i&gt;",
				"2",
				"True:",
				"True|True|1,0,0,0|True",
			}), site.Run(n =>
			{
				List<string> lines = new List<string>();
				int author = NewUser(n);
				lines.Add((BXForumUser.GetById(author) != null).ToString());
				BXForum board = NewForum(n, true);
				NewPost(NewTopic(board.Id, n, author), author, "mine", true);
				BXForumTopic other = NewTopic(board.Id, n + "-other", 1);
				NewPost(other, 1, "first", true);
				NewPost(other, author, "my reply", true);

				BXUserProfileExtensionProvider provider = BXUser.GetProfileExtensionProviders().Find(p => p.UniqueKey == "NordenexForum");
				lines.Add(provider.UniqueKey + "|" + provider.ShortTitle + "|" + provider.LongTitle + "|"
					+ string.Join(",", Array.ConvertAll(provider.GetAvailableFields(), f => f.Name + ":" + f.Title + ":" + f.IsReadOnly)));

				BXUserProfilePublicFacade edited = provider.CreatePublicFacade();
				edited.User = BXUser.GetById(author);
				edited.Init();
				((BXForumUser.PublicFacade)edited).ForumUser.Signature = "[b]Fay[/b] [img]http://example.org/a.png[/img] [quote]q[/quote] http://example.org/fay <i>";
				edited.Save(null);
				lines.Add(BXForumUser.GetById(author, Nordenex.Services.Text.BXTextEncoder.EmptyTextEncoder).Signature);

				BXUserProfilePublicFacade shown = provider.CreatePublicFacade();
				shown.User = BXUser.GetById(author);
				shown.Init();
				BXUserProfileFieldPublicView signature = provider.ProvideDefaultPublicView("Signature");
				signature.Init(shown, new BXParamsBag<object>());
				lines.Add(signature.Render("signature"));
				BXUserProfileFieldPublicView posts = provider.ProvideDefaultPublicView("Posts");
				posts.Init(shown, new BXParamsBag<object>());
				lines.Add(posts.Render("posts"));

				// A profile without a signature shows none.
				BXUserProfilePublicFacade blank = provider.CreatePublicFacade();
				blank.User = BXUser.GetById(NewUser(n + "b"));
				blank.Init();
				BXUserProfileFieldPublicView none = provider.ProvideDefaultPublicView("Signature");
				none.Init(blank, new BXParamsBag<object>());
				lines.Add(none.IsEmpty + ":" + none.Render("signature"));

				// The user goes with his topics, posts and forum profile.
				bool deleted = BXUserManager.Delete(author);
				lines.Add(deleted + "|" + (BXForumUser.GetById(author) == null) + "|" + ForumCounters(board.Id).Substring(0, 7) + "|" + (BXForumTopic.GetById(other.Id) != null));
				return string.Join("\n", lines);
			}, Unique("fu")));
		}

		#endregion

		#region Rights

		[Fact]
		public void RightsFollowTheForumTasksAndOperationsGrantedPerForum()
		{
			string n = Unique("fr");
			string[] ids = site.Run(a =>
			{
				int member = NewUser(a + "m");
				int manager = NewUser(a + "g");
				BXForum open = NewForum(a + "A", true);
				BXForum closed = NewForum(a + "B", true);
				BXForum managed = NewForum(a + "C", true);
				BXRoleManager.Create(a + "members");
				BXRoleManager.Create(a + "managers");
				BXUser.GetById(member).AddToRole(a + "members");
				BXUser.GetById(manager).AddToRole(a + "managers");
				BXRoleManager.AddRolesToTasks(new[] { a + "members" }, new[] { "BXForumMember" }, "forum", open.Id.ToString());
				// Starting topics without the right to read gives nothing.
				BXRoleManager.AddRolesToOperations(new[] { a + "members" }, new[] { "ForumTopicCreate" }, "forum", closed.Id.ToString());
				BXRoleManager.AddRolesToTasks(new[] { a + "managers" }, new[] { "BXForumAdmin" }, "forum", managed.Id.ToString());
				BXForumTopic topic = NewTopic(open.Id, "mine", member);
				BXForumPost own = NewPost(topic, member, "mine", true);
				BXForumPost other = NewPost(topic, 1, "not mine", true);
				return open.Id + "," + closed.Id + "," + managed.Id + "|" + topic.Id + "|" + own.Id + "|" + other.Id;
			}, n).Split('|');
			string forums = "forums=" + ids[0] + "&topic=" + ids[1];
			string memberCookie = site.SignIn(n + "m", "Secret!1");

			// A member reads, replies, starts topics and edits his own topic and posts, only in the
			// forum of his task; the admin menu is not his.
			Assert.Equal("[RNYTE,,|" + n + "A|]", Ask(forums + "&post=" + ids[2] + "&menu=1", memberCookie));
			Assert.Equal("[RNYT,,|" + n + "A|]", Ask(forums + "&post=" + ids[3], memberCookie));
			// A forum admin of one forum manages it alone and sees the forum list, not the categories.
			Assert.Equal("[,,RNYTEDPAM|" + n + "C|forum,forum_list]", Ask(forums + "&menu=1", site.SignIn(n + "g", "Secret!1")));
			Assert.Equal("[RNYTEDPAM,RNYTEDPAM,RNYTEDPAM|" + n + "A," + n + "B," + n + "C|forum,forum_list,forum_category_list]", Ask(forums + "&menu=1", site.SignIn("admin", "Nordenex!1")));
			// A visitor is granted nothing, and a list filtered by the right shows no forum.
			Assert.Equal("[,,||]", Ask(forums + "&post=" + ids[2], null));
		}

		#endregion

		#region Search

		[Fact]
		public void PostsAreHandedToSearchAndTheIndexFollowsTheirChanges()
		{
			string[] ids = site.Run(n =>
			{
				int author = NewUser(n);
				BXForum board = NewForum(n, true);
				BXForum quiet = NewForum(n + "-quiet", false);
				BXForumTopic topic = NewTopic(board.Id, "Rain and snow", author);
				BXForumPost first = NewPost(topic, author, "[b]Rain[/b] falls [url=http://example.org]here[/url]", true);
				BXForumPost reply = NewPost(topic, author, "[quote=Ann]Snow[/quote] too", true);
				NewPost(topic, author, "waiting", false);
				NewPost(NewTopic(quiet.Id, "quiet", author), author, "not indexed", true);
				return board.Id + "|" + quiet.Id + "|" + topic.Id + "|" + first.Id + "|" + reply.Id;
			}, Unique("fs")).Split('|');
			string boardId = ids[0], topicId = ids[2], firstId = ids[3], replyId = ids[4];
			Func<string, object> row = item => site.Scalar("SELECT c.title + '|' + c.body + '|' + c.param1 + '|' + c.operationLoweredName + '|' + c.operationModuleId + '|' + c.operationExternalId + '|' + s.siteId"
				+ " FROM b_Search_Content c INNER JOIN b_Search_ContentSites s ON s.contentId = c.id WHERE c.moduleId = 'forum' AND c.itemGroup = '" + boardId + "' AND c.itemId = '" + item + "'");
			Func<string, object> count = group => site.Scalar("SELECT COUNT(*) FROM b_Search_Content WHERE moduleId = 'forum' AND itemGroup = '" + group + "'");

			// Approved posts of an indexed forum, their BB code stripped, readable with the forum's
			// right; not a post waiting for approval nor one of a forum that is not indexed.
			Assert.Equal(2, count(boardId));
			Assert.Equal("Rain and snow|Rain falls here|" + topicId + "|forumpublicread|forum|" + boardId + "|en", row(firstId));
			Assert.Equal("Rain and snow|Snow too|" + topicId + "|forumpublicread|forum|" + boardId + "|en", row(replyId));
			Assert.Equal(0, count(ids[1]));

			site.Run(p =>
			{
				BXForumPost post = BXForumPost.GetById(long.Parse(p));
				post.Post = "Snow [i]edited[/i]";
				post.Update();
				return null;
			}, replyId);
			Assert.Equal("Rain and snow|Snow edited|" + topicId + "|forumpublicread|forum|" + boardId + "|en", row(replyId));

			site.Run(t =>
			{
				BXForumTopic renamed = BXForumTopic.GetById(int.Parse(t));
				renamed.Name = "Rain and hail";
				renamed.Update();
				return null;
			}, topicId);
			Assert.Equal("Rain and hail|Rain falls here|" + topicId + "|forumpublicread|forum|" + boardId + "|en", row(firstId));
			Assert.Equal("Rain and hail|Snow edited|" + topicId + "|forumpublicread|forum|" + boardId + "|en", row(replyId));

			site.Run(p => { BXForumPost.GetById(long.Parse(p)).Delete(); return null; }, replyId);
			Assert.Equal(1, count(boardId));
			site.Run(t => { BXForumTopic.GetById(int.Parse(t)).Delete(); return null; }, topicId);
			Assert.Equal(0, count(boardId));
		}

		[Fact]
		public void AForumTakenOutOfUseLeavesTheIndexThroughItsAgentAndAFullReindexBringsItsPostsBack()
		{
			string n = Unique("fa");
			string boards = site.Run(a =>
			{
				int author = NewUser(a);
				BXForum indexed = NewForum(a, true);
				BXForumTopic topic = NewTopic(indexed.Id, "Hail", author);
				NewPost(topic, author, "Hail falls", true);
				NewPost(topic, author, "Hail stops", true);
				BXForum inactive = NewForum(a + "-inactive", true);
				NewPost(NewTopic(inactive.Id, "Fog", author), author, "Fog rises", true);
				inactive.Active = false;
				inactive.Update();
				return indexed.Id + "|" + inactive.Id;
			}, n);
			string[] ids = boards.Split('|');
			Func<string, int> count = group => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Search_Content WHERE moduleId = 'forum' AND itemGroup = '" + group + "'"));
			Assert.Equal(2, count(ids[0]));
			SiteHost.WaitFor(() => count(ids[1]) == 0);

			site.Run(a =>
			{
				BXForum indexed = ForumNamed(a);
				indexed.Active = false;
				indexed.Update();
				return null;
			}, n);
			SiteHost.WaitFor(() => count(ids[0]) == 0);

			// Back in use, its agent brings its posts back.
			site.Run(a =>
			{
				BXForum indexed = ForumNamed(a);
				indexed.Active = true;
				indexed.Update();
				return null;
			}, n);
			SiteHost.WaitFor(() => count(ids[0]) == 2);

			// A full reindex brings back posts taken out of the index; those of an inactive forum stay out.
			site.Run(id =>
			{
				BXForum.DeleteSearchIndex(int.Parse(id));
				BXCommand reindex = new BXCommand("Nordenex.Search.FullReindex");
				reindex.Parameters.Add("reindexFromStart", true);
				reindex.Send();
				return null;
			}, ids[0]);
			SiteHost.WaitFor(() => count(ids[0]) == 2);
			Assert.Equal(0, count(ids[1]));
		}

		#endregion

		#region Media of the message chains

		[Fact]
		public void VideoAndAudioTagsPlayTheirUrlsInTheMediaPageOfTheModule()
		{
			// A page's chain that registers the [video] and [audio] tags.
			string html = site.Run(text =>
			{
				BXStandardBBCodeSet tags = new BXStandardBBCodeSet();
				tags.AddProcessor("video", new BXBBCodeVideoTagProcessor("video", null));
				tags.AddProcessor("audio", new BXBBCodeAudioTagProcessor("audio", null));
				StringWriter writer = new StringWriter();
				new BXBBCodeProcessor(tags).Process(text, writer);
				return writer.ToString();
			}, "[video=320x240]http://127.0.0.1/a.mp4?x=1&y=\"2\"[/video][audio]http://127.0.0.1/b.mp3[/audio]");

			List<string> players = new List<string>();
			foreach (Match frame in Regex.Matches(html, "<iframe src=\"([^\"]*)\""))
			{
				SiteResponse player = site.Request("GET", HttpUtility.HtmlDecode(frame.Groups[1].Value));
				Assert.True(player.Status == 200, player.Body);
				players.Add(Regex.Match(player.Body, "<video[^>]*>").Value);
			}
			Assert.Equal(new[]
			{
				"<video controls src=\"http://127.0.0.1/a.mp4?x=1&amp;y=&quot;2&quot;\" width=\"320\" height=\"240\">",
				"<video controls src=\"http://127.0.0.1/b.mp3\" width=\"300\" height=\"24\" controlslist=\"nofullscreen\">"
			}, players);
		}

		#endregion
	}
}
