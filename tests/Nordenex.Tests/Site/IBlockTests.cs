using System;
using System.Collections.Generic;
using System.IO;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Modules;
using Nordenex.Services.Text;
using Xunit;

#pragma warning disable 618

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The information blocks module, installed into a site of its own together with the
	/// Search module that its content is handed to.
	/// </summary>
	[Collection("Site")]
	public class IBlockTests : IClassFixture<IBlockTests.IBlockSite>
	{
		/// <summary>
		/// A page of the site: the names of a block's elements that the visitor may read, then the
		/// element ids that a search for ?q= finds in the block.
		/// </summary>
		private const string ProbePage = "/iblock-probe.aspx";

		/// <summary>
		/// A site copy with the IBlock and Search modules installed from a page of the site.
		/// </summary>
		public sealed class IBlockSite : IDisposable
		{
			public readonly SiteHost Host = new SiteHost();

			public IBlockSite()
			{
				Assert.Equal(200, Host.Request("GET", "/Default.aspx").Status);
				Host.InstallModule("iblock");
				Host.InstallModule("search");
				File.WriteAllText(Path.Combine(Host.PhysicalPath, ProbePage.TrimStart('/')),
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"System.Collections.Generic\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.DataLayer\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.IBlock\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Search\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tList<string> names = new List<string>();\n"
					+ "\tforeach (BXIBlockElement e in BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlockId, BXSqlFilterOperators.Equal, int.Parse(Request[\"block\"])), new BXFilterItem(BXIBlockElement.Fields.CheckPermissions, BXSqlFilterOperators.Equal, null)), new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.Name, BXOrderByDirection.Asc))))\n"
					+ "\t\tnames.Add(e.Name);\n"
					+ "\tBXSearchQuery query = new BXSearchQuery(\"en\", Request[\"q\"]);\n"
					+ "\tquery.SiteId = \"en\";\n"
					+ "\tBXSearchContentGroupFilter filter = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);\n"
					+ "\tfilter.Add(new BXSearchContentFilterItem(\"itemGroup\", BXSqlFilterOperators.Equal, Request[\"block\"]));\n"
					+ "\tquery.Filter = filter;\n"
					+ "\tList<string> found = new List<string>();\n"
					+ "\tforeach (BXSearchResult result in query.Execute(null))\n"
					+ "\t\tfound.Add(result.Content.ItemId);\n"
					+ "\twriter.Write(\"[\" + string.Join(\",\", names.ToArray()) + \"|\" + string.Join(\",\", found.ToArray()) + \"]\");\n"
					+ "}\n"
					+ "</script>\n");
			}

			public void Dispose()
			{
				Host.Dispose();
			}
		}

		private readonly SiteHost site;

		public IBlockTests(IBlockSite iblock)
		{
			site = iblock.Host;
		}

		private string Probe(string block, string query, string cookies)
		{
			SiteResponse response = site.Request("GET", ProbePage + "?block=" + block + "&q=" + query, null, cookies);
			Assert.True(response.Status == 200, response.Body);
			return response.Body.Substring(response.Body.IndexOf('['));
		}

		/// <summary>
		/// A type with its language rows and an indexed block of it on the site; run in the site.
		/// </summary>
		private static BXIBlock NewIndexedBlock(string name)
		{
			BXInfoBlockTypeOld type = BXInfoBlockTypeManagerOld.Create(name, true, 10, new[] { new BXInfoBlockTypeOld.BXIBlockTypeLang("en", "News " + name, "Section", "Article") });
			BXIBlock block = new BXIBlock(type.TypeId, "Block " + name);
			block.IndexContent = true;
			block.SetSiteIds(new[] { "en" });
			block.Save();
			return block;
		}

		/// <summary>
		/// A type with its language rows, a block of it on the site with a custom property, nested
		/// sections and elements in them, made through the new API and the old managers (the custom
		/// value stored as the core keeps it, a row of the block's values table): ids of the block,
		/// the element "Running dogs" and the type.
		/// </summary>
		private string[] MakeBlock(string name)
		{
			string[] ids = site.Run(n =>
			{
				BXIBlock block = NewIndexedBlock(n);
				new Nordenex.BXCustomField(BXIBlockElement.GetCustomFieldsKey(block.Id), "COLOUR", "i1.text").Create();

				BXIBlockSection top = new BXIBlockSection();
				top.IBlockId = block.Id;
				top.Name = "Top";
				top.Save();
				BXIBlockSection inner = new BXIBlockSection();
				inner.IBlockId = block.Id;
				inner.SectionId = top.Id;
				inner.Name = "Inner";
				inner.Save();

				DateTime now = DateTime.Now;
				BXInfoBlockElementOld dogs = BXInfoBlockElementManagerOld.Create(1, block.Id, true, now.AddDays(-1), now.AddDays(1), 10, "Running dogs", 0, "<b>Dogs</b> run", BXTextType.Html, 0, "In the gardens", BXTextType.Text, null, "dogs", new[] { inner.Id });
				BXInfoBlockElementManagerOld.Create(1, block.Id, true, now.AddDays(-10), now.AddDays(-5), 20, "Old cats", 0, "Cats sleep", BXTextType.Text, 0, null, BXTextType.Text, null, "cats", new[] { top.Id });
				BXIBlockElement fish = new BXIBlockElement();
				fish.IBlockId = block.Id;
				fish.Name = "Fresh fish";
				fish.Active = true;
				fish.ActiveFromDate = now.AddDays(-1);
				fish.ActiveToDate = now.AddDays(1);
				fish.Save();
				return block.Id + "|" + dogs.ElementId + "|" + block.TypeId + "|" + fish.Id;
			}, name).Split('|');
			site.Scalar("INSERT INTO b_cts_IBlock_" + ids[0] + " (ValueId, COLOUR) VALUES (" + ids[3] + ", N'Red')");
			return ids;
		}

		[Fact]
		public void BlocksSectionsAndElementsOfBothApisAreReadBackBySectionDateAndCustomProperty()
		{
			string[] ids = MakeBlock("i1" + Guid.NewGuid().ToString("N").Substring(0, 6));
			Assert.Equal("Top:1-4/1,Inner:2-3/2|Old cats|Old cats,Running dogs|Fresh fish,Running dogs|Fresh fish:Red|Fresh fish|The element name is required.|The type cannot be deleted while information blocks of it exist.", site.Run(text =>
			{
				string[] p = text.Split('|');
				int block = int.Parse(p[0]);
				List<string> result = new List<string>();
				List<string> tree = new List<string>();
				foreach (BXIBlockSection s in BXIBlockSection.GetTree(block, 0))
					tree.Add(s.Name + ":" + s.LeftMargin + "-" + s.RightMargin + "/" + s.DepthLevel);
				result.Add(string.Join(",", tree.ToArray()));
				int top = BXIBlockSection.GetTree(block, 0)[0].Id;

				BXOrderBy byName = new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.Name, BXOrderByDirection.Asc));
				// IncludeParentSections, with any value, takes in the elements of the sub-sections.
				foreach (bool includeSubsections in new[] { false, true })
				{
					BXFilter bySection = new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Sections.SectionId, BXSqlFilterOperators.Equal, top));
					if (includeSubsections)
						bySection.Add(new BXFilterItem(BXIBlockElement.Fields.IncludeParentSections, BXSqlFilterOperators.Equal, "Y"));
					List<string> names = new List<string>();
					foreach (BXIBlockElement e in BXIBlockElement.GetList(bySection, byName))
						names.Add(e.Name);
					result.Add(string.Join(",", names.ToArray()));
				}

				List<string> active = new List<string>();
				foreach (BXInfoBlockElementOld e in BXInfoBlockElementManagerOld.GetList(new BXFormFilter(new BXFormFilterItem("activedate", "Y", BXSqlFilterOperators.Equal), new BXFormFilterItem("iblockid", block, BXSqlFilterOperators.Equal)), new BXOrderBy_old("Name", "Asc")))
					active.Add(e.NameRaw);
				result.Add(string.Join(",", active.ToArray()));

				List<string> coloured = new List<string>();
				foreach (BXInfoBlockElementOld e in BXInfoBlockElementManagerOld.GetList(new BXFormFilter(new BXFormFilterItem("iblockid", block, BXSqlFilterOperators.Equal)), new BXOrderBy_old("Name", "Asc")))
					if (e.Properties != null && e.Properties.ContainsKey("COLOUR") && e.Properties["COLOUR"].Value != null)
						coloured.Add(e.NameRaw + ":" + e.Properties["COLOUR"].Value);
				result.Add(string.Join(",", coloured.ToArray()));

				// A condition on a custom property, with an order after it.
				List<string> red = new List<string>();
				foreach (BXInfoBlockElementOld e in BXInfoBlockElementManagerOld.GetList(new BXFormFilter(new BXFormFilterItem("iblockid", block, BXSqlFilterOperators.Equal), new BXFormFilterItem("Properties.COLOUR", "Red", BXSqlFilterOperators.Equal)), new BXOrderBy_old("Name", "Asc")))
					red.Add(e.NameRaw);
				result.Add(string.Join(",", red.ToArray()));

				BXIBlockElement nameless = new BXIBlockElement();
				nameless.IBlockId = block;
				try
				{
					nameless.Save();
					result.Add("saved");
				}
				catch (Exception e)
				{
					result.Add(e.Message.Split('\n')[0].Trim());
				}

				try
				{
					BXInfoBlockTypeManagerOld.Delete(int.Parse(p[2]));
					result.Add("deleted");
				}
				catch (Exception e)
				{
					result.Add(e.Message);
				}
				return string.Join("|", result.ToArray());
			}, string.Join("|", ids)));
		}

		[Fact]
		public void OnlyAReaderOfTheBlockSeesItsElementsAndFindsThemUntilTheyAreDeleted()
		{
			string[] ids = MakeBlock("r1" + Guid.NewGuid().ToString("N").Substring(0, 6));
			string admin = site.SignIn("admin", "Nordenex!1");
			Assert.Equal("[|]", Probe(ids[0], "dog", null));
			Assert.Equal("[Fresh fish,Old cats,Running dogs|" + ids[1] + "]", Probe(ids[0], "dog", admin));

			site.Run(id =>
			{
				BXInfoBlockElementManagerOld.Delete(int.Parse(id));
				return null;
			}, ids[1]);
			Assert.Equal("[Fresh fish,Old cats|]", Probe(ids[0], "dog", admin));

			// An element of the new API is handed to the search when it is saved, and taken out
			// when it is deleted.
			Assert.Equal("[Fresh fish,Old cats|" + ids[3] + "]", Probe(ids[0], "fish", admin));
			site.Run(id =>
			{
				BXIBlockElement fish = BXIBlockElement.GetById(int.Parse(id));
				fish.Name = "Salted herring";
				fish.Save();
				return null;
			}, ids[3]);
			Assert.Equal("[Old cats,Salted herring|]", Probe(ids[0], "fish", admin));
			Assert.Equal("[Old cats,Salted herring|" + ids[3] + "]", Probe(ids[0], "herring", admin));
			site.Run(id =>
			{
				BXIBlockElement.GetById(int.Parse(id)).Delete();
				return null;
			}, ids[3]);
			Assert.Equal("[Old cats|]", Probe(ids[0], "herring", admin));
		}

		[Fact]
		public void AFullReindexIndexesEveryElementOfTheIndexedBlocks()
		{
			// More elements than a page of the module's indexer (100), taken out of the index that
			// their saves handed them to, then back through a full reindex.
			string block = site.Run(n =>
			{
				BXIBlock items = NewIndexedBlock(n);
				for (int i = 0; i < 101; i++)
				{
					BXIBlockElement element = new BXIBlockElement();
					element.IBlockId = items.Id;
					element.Name = "Item " + i;
					element.Active = true;
					element.Save();
				}
				new BXCommand("Nordenex.Search.DeleteContent").AddP("moduleId", "iblock").AddP("itemGroup", items.Id.ToString()).Send();
				return items.Id.ToString();
			}, "x1" + Guid.NewGuid().ToString("N").Substring(0, 6));
			Func<int> count = () => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Search_Content WHERE moduleId = 'iblock' AND itemGroup = '" + block + "'"));
			Assert.Equal(0, count());

			site.Run(_ =>
			{
				new BXCommand("Nordenex.Search.FullReindex").Send();
				return null;
			});
			SiteHost.WaitFor(() => count() == 101);
		}
	}
}
