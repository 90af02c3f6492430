/*
 * Exercises site resolution, public menus, section settings and custom fields on the hosted site
 * through three kinds of access. Files are written under the site's physical path, HTTP requests
 * fetch pages whose bodies print what was resolved, and delegates run inside the site's domain
 * through Run, while Scalar checks the database with SQL. Each test creates its own sites,
 * languages, fields or files under c8-, c9- or c10-prefixed names, removes the records in finally
 * blocks, and often checks afterwards that the deletion cascaded. Arguments cross into Run as one
 * '|'-joined string, and results come back the same way for a single string comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Sites, domains, languages and template conditions, public menus, sections and the site
	/// map, and custom fields on the hosted site.
	/// </summary>
	[Collection("Site")]
	public class SitesMenusFieldsTests
	{
		/// <summary>
		/// A content page that shows what the request resolved.
		/// </summary>
		private const string ResolvedPage = "<%@ Page Language=\"C#\" Inherits=\"Nordenex.UI.BXPublicPage\" %>\n"
			+ "<asp:Content ContentPlaceHolderID=\"Content\" runat=\"server\">[site=<%= Nordenex.BXSite.Current.Id %>|locale=<%= Nordenex.Services.BXLoc.CurrentLocale %>|template=<%= Nordenex.BXSite.CurrentTemplate %>]</asp:Content>";

		private readonly SiteHost site;

		public SitesMenusFieldsTests(SiteHost site)
		{
			this.site = site;
			// xUnit builds a new instance for each test, so every test here first asserts that the
			// home page answers 200.
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
		}

		private void WriteFile(string path, string text)
		{
			// Paths are relative to the site root; missing folders are created and an existing
			// file is overwritten.
			string file = Path.Combine(site.PhysicalPath, path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}

		private string Get(string path)
		{
			SiteResponse response = site.Request("GET", path);
			// The body is the assertion message, so a failing page shows its error output.
			Assert.True(response.Status == 200, response.Body);
			return response.Body;
		}

		/// <summary>
		/// Creates an active site in its own folder, in English.
		/// </summary>
		private void CreateSite(string id, string directory)
		{
			site.Run(arguments =>
			{
				// Both values travel as one 'id|directory' string; the id fills three constructor
				// arguments and the directory one, with en-US and language en fixed.
				string[] parts = arguments.Split('|');
				new BXSite(parts[0], 200, false, true, parts[0], parts[1], "en-US", "en", null, false, null, parts[0], null).Create();
				return null;
			}, id + "|" + directory);
		}

		private void DeleteSite(string id)
		{
			site.Run(siteId =>
			{
				BXSite.GetById(siteId).Delete();
				return null;
			}, id);
		}

		#region Sites, domains, languages, template conditions

		[Fact]
		public void RequestOnASiteFolderOrDomainResolvesThatSiteItsLanguageAndTemplate()
		{
			// A template is a folder under nordenex/templates holding template.master; the h2
			// shows whether this master page was used.
			WriteFile("nordenex/templates/c8tpl/template.master", "<%@ Master Language=\"C#\" Inherits=\"Nordenex.UI.BXMasterPage\" %>\n"
				+ "<html><body><form runat=\"server\"><h2>c8 template</h2><asp:ContentPlaceHolder ID=\"Content\" runat=\"server\" /></form></body></html>");
			WriteFile("c8site/Default.aspx", ResolvedPage);
			WriteFile("c8page.aspx", ResolvedPage);
			site.Run(_ =>
			{
				new BXLanguage("qx", 200, false, true, "Test language", "de-DE").Create();
				// Two sites share the folder /c8site/: c8a with language qx and a catch-all
				// condition for template c8tpl, and c8b, which differs in one flag and gets a
				// domain list.
				new BXSite("c8a", 200, false, true, "C8 folder site", "/c8site/", "de-DE", "qx", null, false, null, "C8", null).Create();
				new BXTemplateCondition("c8a", "", (int)ConditionType.None, 10, "c8tpl").Create();
				new BXSite("c8b", 200, false, true, "C8 domain site", "/c8site/", "en-US", "en", null, true, null, "C8", null).Create();
				// The entry has spaces, a CR/LF and mixed case; the check below expects it stored
				// trimmed and lower-cased.
				BXSiteDomain.SaveList("c8b", new string[] { " Other.Example.ORG\r\n" });
				return null;
			});
			try
			{
				// The folder picks its site, that site's language and its template's master page.
				string folder = Get("/c8site/Default.aspx");
				Assert.Contains("<h2>c8 template</h2>", folder);
				Assert.Contains("[site=c8a|locale=qx|template=c8tpl]", folder);
				// A page outside every site folder falls back to the default site en, its language
				// and the .default template.
				Assert.Contains("[site=en|locale=en|template=.default]", Get("/c8page.aspx"));
				Assert.Equal("other.example.org", site.Scalar("SELECT Domain FROM b_Site_Domain WHERE ID = 'c8b'"));

				// The domain-limited site of the same folder wins once the request's host is one of
				// its domains.
				site.Run(_ =>
				{
					BXSiteDomain.SaveList("c8b", new string[] { "127.0.0.1" });
					return null;
				});
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Site_Domain WHERE ID = 'c8b'"));
				string domain = Get("/c8site/Default.aspx");
				// c8b has no template condition, so it renders with .default and without the c8
				// master page.
				Assert.DoesNotContain("c8 template", domain);
				Assert.Contains("[site=c8b|locale=en|template=.default]", domain);

				// A language is chosen by the "lang" parameter while it is active.
				Assert.Contains("[site=en|locale=qx|", Get("/c8page.aspx?lang=qx"));
				// With qx inactive the lang parameter is ignored, and with c8b inactive the folder
				// goes back to c8a even on c8b's domain.
				site.Run(_ =>
				{
					BXLanguage language = BXLanguage.GetById("qx");
					language.Active = false;
					language.Update();
					BXSite changed = BXSite.GetById("c8b");
					changed.Active = false;
					changed.Update();
					return null;
				});
				Assert.Contains("[site=en|locale=en|", Get("/c8page.aspx?lang=qx"));
				Assert.Contains("[site=c8a|", Get("/c8site/Default.aspx"));
			}
			finally
			{
				// Clean-up runs even after a failed assertion; only the template folder is deleted
				// from disk, and the test pages stay.
				DeleteSite("c8a");
				DeleteSite("c8b");
				site.Run(_ =>
				{
					BXLanguage.GetById("qx").Delete();
					return null;
				});
				Directory.Delete(Path.Combine(site.PhysicalPath, "nordenex/templates/c8tpl"), true);
			}

			// Deleting a site takes its domains and template conditions with it.
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Site_Domain WHERE ID IN ('c8a', 'c8b')"));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Template_Condition WHERE SiteId IN ('c8a', 'c8b')"));
			// With both sites gone, the shared folder resolves to the default site en.
			Assert.Contains("[site=en|", Get("/c8site/Default.aspx"));
		}

		[Fact]
		public void TemplateConditionsWithAConditionComeFirstInSortOrderAndTheEmptyOneLast()
		{
			// These pages print only the chosen template name and use no master page.
			WriteFile("c8rules/page.aspx", "<%@ Page Language=\"C#\" %>[<%= Nordenex.BXSite.CurrentTemplate %>]");
			WriteFile("c8rules/sub/page.aspx", "<%@ Page Language=\"C#\" %>[<%= Nordenex.BXSite.CurrentTemplate %>]");
			CreateSite("c8r", "/c8rules/");
			site.Run(_ =>
			{
				// Sorts 10, 30 and 20 are given out of order: the empty condition has the lowest
				// sort yet is tried last, 'print;yes' matches the query parameter print=yes, and
				// FileOrFolder matches anything under /c8rules/sub/.
				new BXTemplateCondition("c8r", "", (int)ConditionType.None, 10, "tpl_none").Create();
				new BXTemplateCondition("c8r", "print;yes", (int)ConditionType.Url, 30, "tpl_url").Create();
				new BXTemplateCondition("c8r", "/c8rules/sub/", (int)ConditionType.FileOrFolder, 20, "tpl_folder").Create();
				return null;
			});
			try
			{
				Assert.Contains("[tpl_none]", Get("/c8rules/page.aspx"));
				Assert.Contains("[tpl_url]", Get("/c8rules/page.aspx?print=yes"));
				// print=no doesn't match 'print;yes', so the empty condition applies.
				Assert.Contains("[tpl_none]", Get("/c8rules/page.aspx?print=no"));
				Assert.Contains("[tpl_folder]", Get("/c8rules/sub/page.aspx"));
				// Both the folder and the URL condition match here; the folder one wins with sort
				// 20 against 30.
				Assert.Contains("[tpl_folder]", Get("/c8rules/sub/page.aspx?print=yes"));
			}
			finally
			{
				DeleteSite("c8r");
			}
		}

		[Fact]
		public void OnlyOneSiteIsTheDefaultItMustBeActiveAndCannotBeDeleted()
		{
			// Both refusals are caught inside the site's domain and come back as their messages,
			// joined by '|'.
			Assert.Equal("The default site must be active.|The default site cannot be deleted.", site.Run(_ =>
			{
				string inactive, deletion;
				try
				{
					// Created as the default site but inactive, which must be refused; the count
					// check below shows that no row was left.
					new BXSite("c8x", 300, true, false, "Inactive", "/c8x/", "en-US", "en", null, false, null, "C8", null).Create();
					inactive = "created";
				}
				catch (Exception e)
				{
					inactive = e.Message;
				}
				try
				{
					BXSite.DefaultSite.Delete();
					deletion = "deleted";
				}
				catch (InvalidOperationException e)
				{
					deletion = e.Message;
				}
				return inactive + "|" + deletion;
			}));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Site WHERE ID = 'c8x'"));

			try
			{
				site.Run(_ =>
				{
					// Creating another default site moves the default flag off en, which the query
					// below confirms.
					new BXSite("c8y", 300, true, true, "New default", "/c8y/", "en-US", "en", null, false, null, "C8", null).Create();
					return null;
				});
				Assert.Equal("c8y", site.Scalar("SELECT ID FROM b_Site WHERE [Default] = 1"));
			}
			finally
			{
				site.Run(_ =>
				{
					// en is made default again before c8y is deleted, since deleting the default
					// site is refused.
					BXSite en = BXSite.GetById("en");
					en.Default = true;
					en.Update();
					BXSite.GetById("c8y").Delete();
					return null;
				});
			}
			Assert.Equal("en", site.Scalar("SELECT ID FROM b_Site WHERE [Default] = 1"));
		}

		#endregion

		#region Menus, sections, site map

		/// <summary>
		/// A page that saves a site's top menu and the left menu of its news folder.
		/// </summary>
		private const string SaveMenusPage = @"<%@ Page Language=""C#"" %>
<%@ Import Namespace=""Nordenex"" %>
<script runat=""server"">
BXPublicMenuItem Item(string title, int sort, string link) { BXPublicMenuItem item = new BXPublicMenuItem(); item.Title = title; item.Sort = sort; item.Link = link; return item; }
</script>
<%
	string root = ""~/"" + Request.QueryString[""site""];
	BXPublicMenu.Menu.Save(root, ""top"", new BXPublicMenuItem[] { Item(""News"", 20, root.Substring(1) + ""/news/""), Item(""About"", 10, root.Substring(1) + ""/about.aspx"") });
	BXPublicMenu.Menu.Save(root + ""/news"", ""left"", new BXPublicMenuItem[] { Item(""Archive"", 10, root.Substring(1) + ""/news/archive/""), Item(""Latest"", 5, root.Substring(1) + ""/news/latest.aspx"") });
%>[saved]";

		/// <summary>
		/// A page that shows the current menus, the breadcrumb and the site map node of its URL.
		/// </summary>
		private const string ShowMenusPage = @"<%@ Page Language=""C#"" %>
<%@ Import Namespace=""Nordenex"" %>
<script runat=""server"">
string Items(BXPublicMenuItemCollection items) { string text = """"; foreach (BXPublicMenuItem item in items) text += item.Title + (item.IsSelected ? ""*"" : """") + "";""; return text; }
</script>
[left=<%= Items(BXPublicMenu.Menu.GetCurrentMenu(""left"")) %>]
[top=<%= Items(BXPublicMenu.Menu.GetCurrentMenu(""top"")) %>]
[crumb=<% foreach (BXPublicMenuItem item in BXPublicMenu.Menu.GetCurrentBreadCrumb()) Response.Write(item.Title + ""/""); %>]
[node=<%= SiteMap.CurrentNode.Title %>|parent=<%= SiteMap.CurrentNode.ParentNode.Title %>|root=<%= SiteMap.RootNode.Title %>:<% foreach (SiteMapNode node in SiteMap.RootNode.ChildNodes) Response.Write(node.Title + ""="" + node.Url + "";""); %>]";

		[Fact]
		public void PublicMenuWritesMenuFilesAndGivesTheCurrentMenuBreadcrumbAndSiteMap()
		{
			WriteFile("c9site/save.aspx", SaveMenusPage);
			WriteFile("c9site/news/archive/Default.aspx", ShowMenusPage);
			CreateSite("c9", "/c9site/");
			try
			{
				// The site's folder name goes in the query; the items are passed out of sort order
				// to show that saving orders them by Sort.
				Assert.Contains("[saved]", Get("/c9site/save.aspx?site=c9site"));
				string top = File.ReadAllText(Path.Combine(site.PhysicalPath, "c9site/top.menu"));
				// About, with sort 10, is written to top.menu before News, with sort 20, though it
				// was passed second.
				Assert.True(top.IndexOf("<title>About</title>") < top.IndexOf("<title>News</title>"), top);
				Assert.Contains("<link>c9site/news/</link>", top);

				string page = Get("/c9site/news/archive/Default.aspx");
				// The archive folder has no left menu of its own, so the one saved for news/ is
				// shown, Latest (5) before Archive (10), with the expected selected items starred.
				Assert.Contains("[left=Latest;Archive*;]", page);
				Assert.Contains("[top=About;News*;]", page);
				Assert.Contains("[crumb=Home/News/Archive/]", page);
				// The site map's root is titled Home and has the top menu's items as children,
				// their links resolved from the site root with a leading slash.
				Assert.Contains("[node=Archive|parent=News|root=Home:About=/c9site/about.aspx;News=/c9site/news/;]", page);
			}
			finally
			{
				DeleteSite("c9");
			}
		}

		[Fact]
		public void AFolderShowsTheNearestParentMenuUntilItsOwnIsSavedAndBadSavesAreRefused()
		{
			WriteFile("c9rules/save.aspx", SaveMenusPage);
			// Besides the current left menu, the page shows the archive folder's own menu file and
			// the first line of the ArgumentException for a folder that doesn't exist and for a
			// menu type the site lacks.
			WriteFile("c9rules/news/archive/list.aspx", @"<%@ Page Language=""C#"" %>
<%@ Import Namespace=""Nordenex"" %>
<script runat=""server"">
string Items(BXPublicMenuItemCollection items) { string text = """"; foreach (BXPublicMenuItem item in items) text += item.Title + ""="" + item.Link + "";""; return text; }
string Refusal(string path, string type) { try { BXPublicMenu.Menu.Save(path, type, new BXPublicMenuItem[0]); return ""saved""; } catch (ArgumentException e) { return e.Message.Split('\n')[0].Split('\r')[0]; } }
</script>
<% if (Request.QueryString[""save""] != null) { BXPublicMenuItem own = new BXPublicMenuItem(); own.Title = ""Own""; own.Link = ""~/c9rules/news/archive/list.aspx""; BXPublicMenu.Menu.Save(""~/c9rules/news/archive"", ""left"", new BXPublicMenuItem[] { own }); } %>
[left=<%= Items(BXPublicMenu.Menu.GetCurrentMenu(""left"")) %>]
[file=<%= Items(BXPublicMenu.Menu.Load(""~/c9rules/news/archive"", ""left"")) %>]
[missing=<%= Refusal(""~/c9rules/nowhere"", ""left"") %>|type=<%= Refusal(""~/c9rules/news"", ""bottom"") %>]");
			CreateSite("c9r", "/c9rules/");
			try
			{
				Assert.Contains("[saved]", Get("/c9rules/save.aspx?site=c9rules"));

				// Until the archive folder has its own left menu, the one from news/ is inherited
				// and its own file reads as empty.
				string inherited = Get("/c9rules/news/archive/list.aspx");
				Assert.Contains("[left=Latest=c9rules/news/latest.aspx;Archive=c9rules/news/archive/;]", inherited);
				Assert.Contains("[file=]", inherited);
				Assert.Contains("[missing=The folder does not exist.|type=The site has no menu of this type.]", inherited);

				// save=1 writes the archive folder's own left menu before rendering, and that menu
				// then replaces the inherited one.
				string own = Get("/c9rules/news/archive/list.aspx?save=1");
				Assert.Contains("[left=Own=c9rules/news/archive/list.aspx;]", own);
				Assert.Contains("[file=Own=c9rules/news/archive/list.aspx;]", own);
			}
			finally
			{
				DeleteSite("c9r");
			}
		}

		[Fact]
		public void SectionConfigIsSavedAndMergedFromTheRootDownward()
		{
			// A section file written by hand (with the older "sectionName" attribute) lies below the
			// two that are saved.
			WriteFile("c9sec/inner/deeper/section.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
				+ "<section sectionName=\"Deeper\"><keywords><set name=\"three\" value=\"deep\" /></keywords></section>");
			// Merging goes from the root section down: the name comes from the deepest section,
			// here the hand-written one, and 'one' takes inner's value. 'two' stays 'root two'
			// because inner's empty value does not erase it, 'three' comes from deeper, and the
			// merged section is not new.
			Assert.Equal("Deeper|inner|root two|deep|False", site.Run(_ =>
			{
				BXSectionInfo root = BXSectionInfo.GetSection("~/c9sec");
				root.Name = "Root section";
				root.Keywords["one"] = "root one";
				root.Keywords["two"] = "root two";
				root.Save();
				BXSectionInfo inner = BXSectionInfo.GetSection("~/c9sec/inner");
				inner.Name = "Inner";
				inner.Keywords["one"] = "inner";
				inner.Keywords["two"] = "";
				inner.Save();

				BXSectionInfo merged = BXSectionInfo.GetCumulativeSection("~/c9sec/inner/deeper");
				return merged.Name + "|" + merged.Keywords["one"] + "|" + merged.Keywords["two"] + "|" + merged.Keywords["three"] + "|" + merged.IsNew;
			}));
			// The saved file uses the name attribute rather than the sectionName read above.
			string saved = File.ReadAllText(Path.Combine(site.PhysicalPath, "c9sec/section.config"));
			Assert.Contains("<section name=\"Root section\">", saved);
			Assert.Contains("<set name=\"two\" value=\"root two\" />", saved);
			// Read back on its own, inner keeps its empty 'two' as an empty value.
			Assert.Equal("Inner|inner|", site.Run(_ =>
			{
				BXSectionInfo inner = BXSectionInfo.GetSection("~/c9sec/inner");
				return inner.Name + "|" + inner.Keywords["one"] + "|" + inner.Keywords["two"];
			}));
		}

		#endregion

		#region Custom fields

		[Fact]
		public void CustomFieldOnUsersWithLocalisationAndEnumValuesStoresAndReadsItsValues()
		{
			// Creates two user fields in the site's domain and returns 'colourId|tagsId|serialized
			// tags' for the SQL and checks that follow.
			string ids = site.Run(_ =>
			{
				// The name ' c10 colour ' is expected to be stored trimmed, with the space as an
				// underscore and upper-cased, as C10_COLOUR.
				BXCustomField colour = new BXCustomField("User", " c10 colour ", "c10.text");
				BXCustomFieldLocalization english = new BXCustomFieldLocalization();
				english.EditFormLabel = "Favourite colour";
				english.HelpMessage = "Pick one.";
				colour.Localization["en"] = english;
				colour.Sort = 10;
				colour.Create();
				// Blue has the lower sort, 10, and is the default, so it lists first and starred:
				// 'Blue*,Red'.
				BXCustomFieldEnum red = new BXCustomFieldEnum();
				red.FieldId = colour.Id;
				red.Value = "Red";
				red.Sort = 20;
				red.Create();
				BXCustomFieldEnum blue = new BXCustomFieldEnum();
				blue.FieldId = colour.Id;
				blue.Value = "Blue";
				blue.Sort = 10;
				blue.Default = true;
				blue.Create();

				// tags has no localization, so its label is expected to fall back to the field
				// name and its help message to be empty: 'C10_TAGS:C10_TAGS::'.
				BXCustomField tags = new BXCustomField("User", "c10_tags", "c10.text");
				tags.Multiple = true;
				tags.Sort = 20;
				tags.Create();
				return colour.Id + "|" + tags.Id + "|" + BXSerializer.Serialize(new string[] { "green", "amber" });
			});
			string[] parts = ids.Split('|');
			try
			{
				Assert.Equal("C10_COLOUR", site.Scalar("SELECT FieldName FROM b_Custom_Field WHERE ID = " + parts[0]));
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Custom_Field_Localization WHERE FieldID = " + parts[0] + " AND LanguageId = 'en'"));
				Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_ctm_User"));

				// The values of a user are rows of the entity's values table.
				site.Scalar("INSERT INTO b_cts_User (ValueId, C10_COLOUR, C10_TAGS) VALUES (1, N'Red', N'" + parts[2].Replace("'", "''") + "')");
				// Values are read back through the user's CustomFields and CustomValues, and the
				// colour field also works as a list filter: one user for Red, none for Blue.
				Assert.Equal("C10_COLOUR:Favourite colour:Pick one.:Blue*,Red|C10_TAGS:C10_TAGS::|Red|green,amber|admin", site.Run(fieldIds =>
				{
					BXUser admin = BXUser.GetById(1);
					List<string> fields = new List<string>();
					foreach (BXCustomField field in admin.CustomFields)
					{
						List<string> values = new List<string>();
						foreach (BXCustomFieldEnum value in BXCustomFieldEnum.GetList(field.Id))
							values.Add(value.Value + (value.Default ? "*" : ""));
						// Only the two fields made here are reported; wrapping the ids in '|'
						// keeps id 1 from matching inside 12.
						if (("|" + fieldIds + "|").Contains("|" + field.Id + "|"))
							fields.Add(field.Name + ":" + field.EditFormLabel + ":" + field.HelpMessage + ":" + string.Join(",", values.ToArray()));
					}
					// The multiple field's stored value is the serialized array, read back as its
					// items, green and amber.
					List<string> tags = admin.CustomValues["C10_TAGS"].Values.ConvertAll<string>(delegate(object tag) { return tag.ToString(); });
					BXUserCollection red = BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.GetCustomField("C10_COLOUR"), BXSqlFilterOperators.Equal, "Red")), null);
					BXUserCollection blue = BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.GetCustomField("C10_COLOUR"), BXSqlFilterOperators.Equal, "Blue")), null);
					return string.Join("|", fields.ToArray()) + "|" + admin.CustomValues.Get<string>("C10_COLOUR") + "|" + string.Join(",", tags.ToArray())
						+ "|" + (red.Count == 1 && blue.Count == 0 ? red[0].UserName : red.Count + "/" + blue.Count);
				}, parts[0] + "|" + parts[1]));
			}
			finally
			{
				site.Run(fieldIds =>
				{
					foreach (string id in fieldIds.Split('|'))
						BXCustomField.GetById(int.Parse(id)).Delete();
					return null;
				}, parts[0] + "|" + parts[1]);
				// The value row inserted with SQL is removed with SQL after the fields are
				// deleted.
				site.Scalar("DELETE FROM b_cts_User WHERE ValueId = 1");
			}

			// Deleting a field drops its column, its enum values and its localisation.
			Assert.Equal(DBNull.Value, site.Scalar("SELECT COL_LENGTH('b_cts_User', 'C10_COLOUR')"));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Custom_Field_Enum WHERE FieldID = " + parts[0]));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Custom_Field_Localization WHERE FieldID = " + parts[0]));
		}

		[Fact]
		public void CustomFieldNamesAreCorrectedAndReservedOrRepeatedNamesAreRefused()
		{
			// 'c10 x-y' becomes C10_X_Y, so spaces and hyphens both turn into underscores; 'value
			// ' is refused as a reserved name, and 'C10_x_y' as a repeat of C10_X_Y.
			Assert.Equal("C10_X_Y|A custom field may not be named VALUE, VALUEID, VALUEINT, VALUEDOUBLE, VALUEDATE.|The field C10_X_Y already exists for User.", site.Run(_ =>
			{
				BXCustomField field = new BXCustomField("User", "c10 x-y", "c10.text");
				field.Create();
				List<string> results = new List<string>();
				results.Add(field.Name);
				foreach (string name in new string[] { "value ", "C10_x_y" })
				{
					try
					{
						new BXCustomField("User", name, "c10.text").Create();
						results.Add("created " + name);
					}
					catch (Exception e)
					{
						results.Add(e.Message);
					}
				}
				field.Delete();
				return string.Join("|", results.ToArray());
			}));
			// In LIKE, '[_]' matches only a literal underscore; neither the corrected field nor a
			// VALUE field may remain.
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Custom_Field WHERE FieldName LIKE 'C10[_]X[_]Y' OR FieldName = 'VALUE'"));
		}

		#endregion
	}
}
