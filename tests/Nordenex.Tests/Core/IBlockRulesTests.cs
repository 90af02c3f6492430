using System;
using System.Data.SqlClient;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Xunit;

namespace Nordenex.Tests.Core
{
	/// <summary>
	/// Rules of the information block entities that need no database: the SQL their schemes give
	/// an element filter on sections, the captions XML of a block and the storage of activity dates.
	/// </summary>
	public class IBlockRulesTests
	{
		/// <summary>
		/// An element filter with the builder BXIBlockElement.GetList hands to it (the helper is internal).
		/// </summary>
		private static BXFilter ElementFilter(params IBXFilterItem[] items)
		{
			BXFilter filter = new BXFilter(items);
			filter.SetCustomConditionBuilder((BXFilterCustomConditionBuilder)Delegate.CreateDelegate(
				typeof(BXFilterCustomConditionBuilder),
				typeof(BXIBlockElement).Assembly.GetType("Nordenex.IBlock.BXIBlockElementDataLayerHelper").GetMethod("BuildCustomConditionsForList")));
			filter.RootScheme = BXIBlockElement.Fields;
			filter.Prepare();
			return filter;
		}

		[Fact]
		public void SectionConditionsOfAnElementFilterBecomeSubqueriesOverTheSectionLinks()
		{
			BXFilter bySection = ElementFilter(
				new BXFilterItem(BXIBlockElement.Fields.IBlockId, BXSqlFilterOperators.Equal, 3),
				new BXFilterItem(BXIBlockElement.Fields.Sections.SectionId, BXSqlFilterOperators.Equal, 7));
			SqlParameter[] parameters = bySection.FilterParameter;
			Assert.Equal(new object[] { 3, 7 }, new[] { parameters[0].Value, parameters[1].Value });
			Assert.Equal(
				"(ibe.IBlockId = " + parameters[0].ParameterName
					+ " AND (ibe.ID IN (SELECT elm_ibeis.ElementId FROM b_IBlockElementInSection elm_ibeis\r\n"
					+ " WHERE elm_ibeis.SectionId = " + parameters[1].ParameterName + ") ))",
				bySection.FilterString[string.Empty].Replace(Environment.NewLine, "\r\n"));
			// The links are never joined into the list itself.
			Assert.False(bySection.FilterTables.ContainsKey(string.Empty));

			// A column of the section itself joins the section inside the subquery.
			BXFilter bySectionCode = ElementFilter(new BXFilterItem(BXIBlockElement.Fields.Sections.Section.Code, BXSqlFilterOperators.Equal, "news"));
			Assert.Equal(
				"((ibe.ID IN (SELECT elm_ibeis.ElementId FROM b_IBlockElementInSection elm_ibeis\r\n"
					+ " INNER JOIN b_IBlockSection sec_elm_ibs ON (elm_ibeis.SectionId = sec_elm_ibs.ID)\r\n"
					+ " WHERE sec_elm_ibs.Code = " + bySectionCode.FilterParameter[0].ParameterName + ") ))",
				bySectionCode.FilterString[string.Empty].Replace(Environment.NewLine, "\r\n"));
		}

		[Fact]
		public void IncludeParentSectionsMatchesElementsOfTheSectionAndOfTheSectionsNestedInIt()
		{
			BXFilter filter = ElementFilter(
				new BXFilterItem(BXIBlockElement.Fields.Sections.SectionId, BXSqlFilterOperators.Equal, 7),
				new BXFilterItem(BXIBlockElement.Fields.IncludeParentSections, BXSqlFilterOperators.Equal, "Y"));

			// The linked section (ibs1) lies inside the requested one (ibs) by their margins.
			Assert.Equal(
				"((ibe.ID IN (SELECT elm_ibeis.ElementId FROM b_IBlockElementInSection elm_ibeis\r\n"
					+ "\tINNER JOIN b_IBlockSection ibs1 ON (elm_ibeis.SectionId = ibs1.ID)\r\n"
					+ "\tINNER JOIN b_IBlockSection ibs ON (ibs1.IBlockId = ibs.IBlockId)\r\n"
					+ " WHERE ibs1.LeftMargin >= ibs.LeftMargin AND ibs1.RightMargin <= ibs.RightMargin"
					+ " AND ibs.ID = " + filter.FilterParameter[0].ParameterName + ") ))",
				filter.FilterString[string.Empty].Replace(Environment.NewLine, "\r\n"));
			Assert.Single(filter.FilterParameter);
		}

		[Fact]
		public void CaptionsRoundTripThroughTheirXmlAndReadEncoded()
		{
			BXIBlockCaptionsInfo captions = new BXIBlockCaptionsInfo(null);
			Assert.False(captions.IsLoaded);
			captions.Load("<captions><caption name=\"ElementName\">News &amp; views</caption><other/></captions>");
			Assert.True(captions.IsLoaded);
			Assert.Equal("News &amp; views", captions["elementname"]);
			Assert.Null(captions["SectionName"]);

			captions["SectionName"] = "<Rubric>";
			captions["ElementName"] = null;
			string xml = captions.Save();
			Assert.Equal("<captions><caption name=\"SectionName\">&lt;Rubric&gt;</caption></captions>", xml);

			BXIBlockCaptionsInfo reread = new BXIBlockCaptionsInfo(Nordenex.Services.Text.BXTextEncoder.EmptyTextEncoder);
			reread.Load(xml);
			Assert.Equal("<Rubric>", reread["SectionName"]);

			// No captions are kept as no XML at all.
			reread.Load(null);
			Assert.Null(reread.Save());
		}

		[Fact]
		public void OpenActivityBoundsAreStoredAsNullAndAnOpenEndReadsAsMaxValue()
		{
			BXIBlockElement element = new BXIBlockElement();
			Assert.Equal(DateTime.MinValue, element.ActiveFromDate);
			Assert.Equal(DateTime.MaxValue, element.ActiveToDate);

			element.ActiveFromDate = DateTime.MinValue;
			element.ActiveToDate = DateTime.MaxValue;
			Assert.Null(element.GetValue("ActiveFromDate"));
			Assert.Null(element.GetValue("ActiveToDate"));

			DateTime to = new DateTime(2030, 1, 2);
			element.ActiveToDate = to;
			Assert.Equal(to, element.ActiveToDate);
		}

		[Fact]
		public void ElementsHaveTheCustomFieldsOfTheirBlock()
		{
			// The key a block removes its element fields by (BXIBlock.DeleteAdditionalEntities).
			Assert.Equal("IBlock_5", BXIBlockElement.GetCustomFieldsKey(5));
			Assert.Equal(BXIBlock.GetCustomFieldsKey(5), BXIBlockElement.GetCustomFieldsKey(5));
		}
	}
}
