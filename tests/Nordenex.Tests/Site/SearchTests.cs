using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Search;
using Nordenex.Services.Text;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The Search module on a site of its own where it is installed through the module manager:
	/// content that a module sends with Nordenex.Search.IndexContent is indexed with English stems and
	/// stop words, found by a page of the site through a query expression, and removed with
	/// Nordenex.Search.DeleteContent; results are limited by site, dates and rights; tags.
	/// </summary>
	[Collection("Site")]
	public class SearchTests : IClassFixture<SearchTests.SearchSite>
	{
		/// <summary>
		/// A search page as a site's own page would run a query: ?q= the expression, ?group= the item
		/// group of one test's content, ?tags= the tags mode, ?order= a field to order by (descending),
		/// ?scope= the module of a search scope. Per result: item id, relevance, title and preview with
		/// their highlights in brackets, tags.
		/// </summary>
		private const string SearchPage = "/search-probe.aspx";
		private readonly SiteHost site;

		public SearchTests(SearchSite search)
		{
			site = search.Site;
		}

		/// <summary>
		/// A site with the Search module installed and the search page.
		/// </summary>
		public sealed class SearchSite : IDisposable
		{
			public readonly SiteHost Site = new SiteHost();

			public SearchSite()
			{
				Assert.Equal(200, Site.Request("GET", "/Default.aspx").Status);
				Site.InstallModule("search");

				File.WriteAllText(Path.Combine(Site.PhysicalPath, SearchPage.TrimStart('/')),
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"System.Collections.Generic\" %>\n"
					+ "<%@ Import Namespace=\"System.Text\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.DataLayer\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.DataTypes\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Search\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "static string Mark(string text, BXSegment[] segments)\n"
					+ "{\n"
					+ "\tStringBuilder s = new StringBuilder(text);\n"
					+ "\tfor (int i = segments.Length - 1; i >= 0; i--)\n"
					+ "\t\ts.Insert(segments[i].Start + segments[i].Length, ']').Insert(segments[i].Start, '[');\n"
					+ "\treturn s.ToString();\n"
					+ "}\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tBXSearchQuery query = new BXSearchQuery(BXSite.Current.LanguageId, Request.QueryString[\"q\"]);\n"
					+ "\tquery.SiteId = BXSite.Current.Id;\n"
					+ "\tquery.MaxChars = 40;\n"
					+ "\tquery.HighlightRadius = 10;\n"
					+ "\tBXSearchContentGroupFilter filter = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);\n"
					+ "\tfilter.Add(new BXSearchContentFilterItem(\"itemGroup\", BXSqlFilterOperators.Equal, Request.QueryString[\"group\"]));\n"
					+ "\tforeach (BXSearchContentFilterInfo scope in BXSearchContentFilter.GetFilters())\n"
					+ "\t\tif (scope.GetFormFilter().Exists(item => item.filterName == \"moduleId\" && (string)item.filterValue == Request.QueryString[\"scope\"]))\n"
					+ "\t\t\tfilter.Add((BXSearchContentFilter)scope.GetFormFilter());\n"
					+ "\tquery.Filter = filter;\n"
					+ "\tif (Request.QueryString[\"tags\"] != null)\n"
					+ "\t\tquery.SelectTags = (BXSearchQuerySelectTagsMode)Enum.Parse(typeof(BXSearchQuerySelectTagsMode), Request.QueryString[\"tags\"]);\n"
					+ "\tif (Request.QueryString[\"order\"] != null)\n"
					+ "\t\tquery.OrderBy.Add(new KeyValuePair<BXSearchField, BXOrderByDirection>((BXSearchField)Enum.Parse(typeof(BXSearchField), Request.QueryString[\"order\"]), BXOrderByDirection.Descending));\n"
					+ "\tList<string> found = new List<string>();\n"
					+ "\tforeach (BXSearchResult result in query.Execute(null))\n"
					+ "\t\tfound.Add(result.Content.ItemId + \"|\" + result.Relevance + \"|\" + Mark(result.Title, result.TitleHighlights) + \"|\" + Mark(result.Preview, result.PreviewHighlights) + \"|\" + string.Join(\",\", result.Tags.ToArray()));\n"
					+ "\twriter.Write(string.Join(\"\\n\", found.ToArray()));\n"
					+ "}\n"
					+ "</script>\n");
			}

			public void Dispose()
			{
				Site.Dispose();
			}
		}

		private static string Unique()
		{
			return "g" + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// What the search page finds for an expression in a group.
		/// </summary>
		private string Search(string group, string expression, string more = "", string cookies = null)
		{
			SiteResponse response = site.Request("GET", SearchPage + "?group=" + group + "&q=" + HttpUtility.UrlEncode(expression) + more, null, cookies);
			Assert.Equal(200, response.Status);
			return response.Body;
		}

		/// <summary>
		/// The item ids the search page finds, in their order.
		/// </summary>
		private string Found(string group, string expression, string more = "", string cookies = null)
		{
			List<string> ids = new List<string>();
			foreach (string line in Search(group, expression, more, cookies).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				ids.Add(line.Split('|')[0]);
			return string.Join(",", ids.ToArray());
		}

		/// <summary>
		/// Ok, Warning or Error (the result types have other names of the same values).
		/// </summary>
		private static string ResultType(BXCommandResult result)
		{
			return result.CommandResult == BXCommandResultType.Ok ? "Ok" : result.CommandResult == BXCommandResultType.Warning ? "Warning" : result.CommandResult == BXCommandResultType.Error ? "Error" : "?";
		}

		/// <summary>
		/// Sends Nordenex.Search.IndexContent as a module does; the argument holds lines "key=value":
		/// moduleId (forum when missing), itemGroup, itemId, title, body, param1, sites and tags
		/// (comma lists), contentDate, dateFrom and dateTo (days from now), operation (name,module,id),
		/// filePermission, searchableContent. Gives the result type and message.
		/// </summary>
		private string Index(params string[] lines)
		{
			return site.Run(text =>
			{
				BXParamsBag<string> a = new BXParamsBag<string>();
				foreach (string line in text.Split('\n'))
					a.Add(line.Substring(0, line.IndexOf('=')), line.Substring(line.IndexOf('=') + 1));
				BXCommand command = new BXCommand("Nordenex.Search.IndexContent");
				command.Parameters.Add("moduleId", a.GetString("moduleId", "forum"));
				foreach (string key in new[] { "itemGroup", "itemId", "title", "body", "param1", "filePermission", "searchableContent" })
					if (a.ContainsKey(key))
						command.Parameters.Add(key, a[key]);
				command.Parameters.Add("contentDate", DateTime.Now.AddDays(a.GetInt("contentDate", 0)));
				foreach (string key in new[] { "dateFrom", "dateTo" })
					if (a.ContainsKey(key))
						command.Parameters.Add(key, DateTime.Now.AddDays(a.GetInt(key)));
				command.Parameters.Add("sites", new List<string>(a.GetString("sites", "en").Split(',')));
				if (a.ContainsKey("tags"))
					command.Parameters.Add("tags", a["tags"].Split(','));
				if (a.ContainsKey("operation"))
				{
					string[] operation = a["operation"].Split(',');
					BXParamsBag<object> permission = new BXParamsBag<object>();
					permission.Add("operationName", operation[0]);
					permission.Add("moduleId", operation[1]);
					permission.Add("externalId", int.Parse(operation[2]));
					command.Parameters.Add("operationPermission", permission);
				}
				command.Send();
				BXCommandResult result = command.CommandResultDictionary["Nordenex.Search.BXSearchController"];
				return ResultType(result) + (result.ExceptionMessage != null ? ":" + result.ExceptionMessage : "");
			}, string.Join("\n", lines));
		}

		/// <summary>
		/// Sends a Nordenex.Search command with string parameters "key=value" and gives the search
		/// module's result type and value.
		/// </summary>
		private string Send(string action, params string[] parameters)
		{
			return site.Run(text =>
			{
				string[] lines = text.Split('\n');
				BXCommand command = new BXCommand(lines[0]);
				for (int i = 1; i < lines.Length; i++)
				{
					string[] pair = lines[i].Split(new[] { '=' }, 2);
					command.Parameters.Add(pair[0], pair[1]);
				}
				command.Send();
				BXCommandResult result;
				if (!command.CommandResultDictionary.TryGetValue("Nordenex.Search.BXSearchController", out result))
					return null;
				return ResultType(result) + ":" + (result.Result is bool || result.Result is int ? result.Result : null);
			}, action + (parameters.Length > 0 ? "\n" + string.Join("\n", parameters) : ""));
		}

		[Fact]
		public void ContentSentByAModuleIsFoundByItsStemsAndGoneWhenDeleted()
		{
			string group = Unique();
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=1", "title=Running dogs", "body=The dogs were running through the connected gardens of the town.", "param1=7"));
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=2", "title=Cats", "body=A cat sleeps in the sun."));

			// Word forms are found by their stems, the most relevant (more forms of the words) first.
			Assert.Equal("1|4|[Running] [dogs]|The [dogs] were [running] through the...|", Search(group, "run dog"));
			Assert.Equal("1", Found(group, "connections"));
			Assert.Equal("2,1", Found(group, "cats | gardens"));
			// Stop words are neither indexed nor searched for.
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Search_ContentStemIndex si INNER JOIN b_Search_Content c ON c.id = si.contentId WHERE c.itemGroup = '" + group + "' AND si.stem IN ('THE', 'WERE', 'A')"));
			Assert.Equal(2, site.Scalar("SELECT weight FROM b_Search_ContentStemIndex si INNER JOIN b_Search_Content c ON c.id = si.contentId WHERE c.itemGroup = '" + group + "' AND c.itemId = '1' AND si.stem = 'DOG'"));
			Assert.Equal("1", Found(group, "the dogs"));
			Assert.Equal("RUNNING DOGS THE DOGS WERE RUNNING THROUGH THE CONNECTED GARDENS OF THE TOWN.", site.Scalar("SELECT searchableContent FROM b_Search_Content WHERE itemGroup = '" + group + "' AND itemId = '1'"));

			Assert.Equal("Ok:True", Send("Nordenex.Search.HasContent", "moduleId=forum", "itemGroup=" + group, "itemId=2"));
			Assert.Equal("Ok:1", Send("Nordenex.Search.DeleteContent", "moduleId=forum", "itemGroup=" + group, "param1=7"));
			Assert.Equal("", Found(group, "run dog"));
			Assert.Equal("2", Found(group, "cat"));
			Assert.Equal("Ok:False", Send("Nordenex.Search.HasContent", "moduleId=forum", "itemGroup=" + group, "itemId=1"));
			Assert.Equal("Ok:1", Send("Nordenex.Search.DeleteContent", "moduleId=forum", "itemGroup=" + group));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Search_ContentStemIndex si WHERE NOT EXISTS (SELECT * FROM b_Search_Content c WHERE c.id = si.contentId)"));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Search_ContentSites cs WHERE NOT EXISTS (SELECT * FROM b_Search_Content c WHERE c.id = cs.contentId)"));
		}

		[Fact]
		public void QueryExpressionsCombineWordsPhrasesAndNegation()
		{
			string group = Unique();
			Index("itemGroup=" + group, "itemId=1", "title=Cats", "body=Cats and dogs live together.");
			Index("itemGroup=" + group, "itemId=2", "title=Birds", "body=A big  bird sings; 50% off today.");
			Index("itemGroup=" + group, "itemId=3", "title=Fish", "body=Cats watch the fish and a big dog.");

			Assert.Equal("1,3", Found(group, "cats dogs"));
			Assert.Equal("1", Found(group, "cats AND dogs NOT fish"));
			Assert.Equal("1,3", Found(group, "cats & (dog | \"big  bird\")"));
			Assert.Equal("1,3,2", Found(group, "cats OR \"big bird\""));
			Assert.Equal("2", Found(group, "!cats"));
			Assert.Equal("2", Found(group, "\"50% off\""));
			Assert.Equal("", Found(group, "\"50_ off\""));
			Assert.Equal("2|0|Birds|A [big  bird] sings; 50% off today.|", Search(group, "\"big bird\""));
			// The query's fields order the results instead of relevance.
			Assert.Equal("3,2,1", Found(group, "cats | bird", "&order=ItemId"));
		}

		[Fact]
		public void ResultsAreLimitedBySiteDatesAndRights()
		{
			string group = Unique();
			// Files of a folder that guests may read, and of a folder below that only administrators may.
			string folder = Path.Combine(site.PhysicalPath, group);
			Directory.CreateDirectory(Path.Combine(folder, "private"));
			File.WriteAllText(Path.Combine(folder, "authorization.config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<BXConfig><authorization><allow type=\"ReadExecutable\" roles=\"Guest\" /></authorization></BXConfig>\n");
			string privateRules = Path.Combine(folder, "private", "authorization.config");
			File.WriteAllText(privateRules, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<BXConfig><authorization><deny type=\"ReadExecutable\" roles=\"Guest\" /><allow type=\"ReadExecutable\" roles=\"Admin\" /></authorization></BXConfig>\n");

			Index("itemGroup=" + group, "itemId=1", "title=Open apples");
			Index("itemGroup=" + group, "itemId=2", "title=Other site apples", "sites=other");
			Index("itemGroup=" + group, "itemId=3", "title=Expired apples", "dateFrom=-10", "dateTo=-1");
			Index("itemGroup=" + group, "itemId=4", "title=Future apples", "dateFrom=2");
			Index("itemGroup=" + group, "itemId=5", "title=Current apples", "dateFrom=-1", "dateTo=1");
			Index("itemGroup=" + group, "itemId=6", "title=Forum apples", "operation=ForumPublicRead,forum,9");
			Index("itemGroup=" + group, "itemId=7", "title=Public page apples", "moduleId=main", "filePermission=~/" + group + "/Page.aspx");
			Index("itemGroup=" + group, "itemId=8", "title=Private page apples", "moduleId=main", "filePermission=~/" + group + "/private/page.aspx");

			Assert.Equal("1,5,7", Found(group, "apples"));
			Assert.Equal("1,5,6,7,8", Found(group, "apples", "", site.SignIn("admin", "Nordenex!1")));
			Assert.Equal("~/" + group + "/page.aspx", site.Scalar("SELECT filePermission FROM b_Search_Content WHERE itemGroup = '" + group + "' AND itemId = '7'"));

			// The roles of indexed files are found again when folder rights change.
			File.WriteAllText(privateRules, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<BXConfig><authorization><allow type=\"ReadExecutable\" roles=\"Guest\" /></authorization></BXConfig>\n");
			Assert.Equal("1,5,7", Found(group, "apples"));
			Send("Nordenex.Security.FileAuthorizationStateChanged");
			Assert.Equal("1,5,7,8", Found(group, "apples"));

			// A scope of Nordenex.Search.ProvideFilter limits the results to the module that offers it.
			Assert.Equal("7,8", Found(group, "apples", "&scope=main"));
		}

		[Fact]
		public void IndexingKeepsTheNewestContentAndRefusesIncompleteCommands()
		{
			string group = Unique();
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=1", "title=Old pears", "contentDate=-1"));
			Assert.Equal("Warning", Index("itemGroup=" + group, "itemId=1", "title=Older plums", "contentDate=-2"));
			Assert.Equal("1", Found(group, "pears"));
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=1", "title=New plums"));
			Assert.Equal("", Found(group, "pears"));
			Assert.Equal("1", Found(group, "plums"));
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Search_Content WHERE itemGroup = '" + group + "'"));

			Assert.Equal("Error:Parameters: (contentDate, moduleId, itemGroup, itemId) must be provided", Index("itemId=2", "title=No group"));

			Assert.Equal("Ok:", Send("Nordenex.Search.UpdateContentParameters", "newParam1=moved", "moduleId=forum", "itemGroup=" + group));
			Assert.Equal("moved", site.Scalar("SELECT param1 FROM b_Search_Content WHERE itemGroup = '" + group + "'"));
		}

		[Fact]
		public void TagsAreNormalizedSharedSelectedByStatusAndCounted()
		{
			string group = Unique();
			string tag = group + " tag";
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=1", "title=Lemons", "tags= " + group.ToUpperInvariant() + "   TAG ,Fruit" + group));
			Assert.Equal("Ok", Index("itemGroup=" + group, "itemId=2", "title=Limes", "tags=" + tag));

			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Search_Tags WHERE nameLower = '" + tag + "'"));
			Assert.Equal("1|1|[Lemons]||fruit" + group + "," + tag, Search(group, "lemons", "&tags=All"));
			Assert.Equal("1|1|[Lemons]||fruit" + group + "," + tag, Search(group, "lemons", "&tags=NotRejected"));
			Assert.Equal("1|1|[Lemons]||", Search(group, "lemons", "&tags=Approved"));

			// An administrator approves one tag and rejects the other through the tag entity.
			site.Run(name =>
			{
				foreach (BXContentTag t in BXContentTag.GetList(new BXFilter(new BXFilterItem(BXContentTag.Fields.Name, BXSqlFilterOperators.In, new[] { name + " tag", "fruit" + name })), null))
				{
					t.Status = t.Name == "fruit" + name ? BXContentTagStatus.Rejected : BXContentTagStatus.Approved;
					t.Save();
				}
				return null;
			}, group);
			Assert.Equal("1|1|[Lemons]||" + tag, Search(group, "lemons", "&tags=Approved"));
			Assert.Equal("1|1|[Lemons]||" + tag, Search(group, "lemons", "&tags=NotRejected"));
			Assert.Equal("1|1|[Lemons]||fruit" + group + "," + tag, Search(group, "lemons", "&tags=All"));

			// A module asks which of its tags are rejected; the tag list counts the content of each tag.
			Assert.Equal("Warning:", Send("Nordenex.Search.GetInvalidTags"));
			Assert.Equal("Fruit" + group + "|" + tag + ":2", site.Run(name =>
			{
				BXCommand command = new BXCommand("Nordenex.Search.GetInvalidTags");
				command.Parameters.Add("tags", new[] { "Fruit" + name, "  " + name.ToUpperInvariant() + " TAG", "other" + name });
				command.Send();
				List<string> invalid = (List<string>)command.CommandResultDictionary["Nordenex.Search.BXSearchController"].Result;
				List<string> counted = new List<string>();
				foreach (BXContentTag t in BXContentTag.GetListWithCount(BXContentTagStatus.Unknown, new BXContentTagOrderBy("tagcount desc"), BXTextEncoder.EmptyTextEncoder))
					if (t.Name.Contains(name))
						counted.Add(t.Name + ":" + t.TagCount);
				return string.Join(",", invalid.ToArray()) + "|" + string.Join(",", counted.ToArray());
			}, group));

			// Deleting a tag takes it off the content.
			site.Run(name =>
			{
				BXContentTag.GetList(new BXFilter(new BXFilterItem(BXContentTag.Fields.Name, BXSqlFilterOperators.Equal, name + " tag")), null)[0].Delete();
				return null;
			}, group);
			Assert.Equal("1|1|[Lemons]||fruit" + group, Search(group, "lemons", "&tags=All"));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Search_ContentTags ct WHERE NOT EXISTS (SELECT * FROM b_Search_Tags t WHERE t.id = ct.tagId)"));
		}
	}
}
