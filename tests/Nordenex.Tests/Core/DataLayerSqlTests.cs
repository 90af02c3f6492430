/*
 * Checks the SQL the data layer builds from entity schemes: filter text with its parameters, the
 * ranking common table expression used for discrete paging, and the select list and LEFT JOIN of a
 * field reached through a joined entity. The nested TestItem and TestOwner classes declare two
 * tables linked by OwnerId. Each test sets RootScheme and calls Prepare before reading
 * FilterString, FilterParameter or FilterTables.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Nordenex.DataLayer;
using Xunit;

namespace Nordenex.Tests.Core
{
	public class DataLayerSqlTests
	{
		[Fact]
		public void FilterJoinsAndOrAndNotInNestedParentheses()
		{
			// Items given together to BXFilter are joined with AND, and every group is wrapped in
			// parentheses.
			BXFilter filter = new BXFilter(
				new BXFilterItem(TestItem.Fields.Sort, BXSqlFilterOperators.Greater, 5),
				new BXFilterOr(
					new BXFilterItem(TestItem.Fields.Name, BXSqlFilterOperators.StartsLike, "ab"),
					new BXFilterNot(new BXFilterItem(TestItem.Fields.OwnerId, BXSqlFilterOperators.Equal, null))));
			filter.RootScheme = TestItem.Fields;
			filter.Prepare();

			SqlParameter[] parameters = filter.FilterParameter;
			// The null comparison becomes IS NULL with no parameter, so only the 5 and the pattern
			// are bound.
			Assert.Equal(2, parameters.Length);
			// Parameter names are built from the table alias, the field name and a number.
			Assert.Matches(@"^@ti_Sort_\d+$", parameters[0].ParameterName);
			Assert.Equal(5, parameters[0].Value);
			// StartsLike appends % to the value; the Like check further down puts % on both sides.
			Assert.Equal("ab%", parameters[1].Value);
			Assert.Equal(
				"(ti.Sort > " + parameters[0].ParameterName
					+ " AND (ti.Name LIKE " + parameters[1].ParameterName
					+ " OR (NOT(ti.OwnerId IS NULL))))",
				filter.FilterString[string.Empty]);
			// No table other than the root one is needed, so FilterTables is empty.
			Assert.Empty(filter.FilterTables);
		}

		[Fact]
		public void SecondDiscretePageRanksTheOrderedRecordsInACommonTableExpression()
		{
			BXOrderBy orderBy = new BXOrderBy(
				new BXOrderByPair(TestItem.Fields.Sort, BXOrderByDirection.Desc),
				new BXOrderByPair(TestItem.Fields.Name, BXOrderByDirection.Asc));
			Assert.Equal("ti.Sort DESC, ti.Name ASC", orderBy.OrderByString);

			// Paging options of 10 and 10 select the second page of ten here, so the ranks 11 to
			// 20 are picked.
			BXQueryParams queryParams = new BXQueryParams(new BXPagingOptions(10, 10));
			queryParams.PagingType = BXPagingType.Discrete;
			BXFilter filter = new BXFilter(new BXFilterItem(TestItem.Fields.Sort, BXSqlFilterOperators.GreaterOrEqual, 0));
			filter.RootScheme = TestItem.Fields;
			filter.OrderBy = orderBy;
			filter.QueryParams = queryParams;
			filter.Prepare();

			Assert.Equal(
				"ti.ID IN (SELECT [ID] FROM _BXFLTRCTE_0 WHERE _BXFLTRCTE_0_RNK BETWEEN 11 AND 20)",
				filter.FilterString[string.Empty]);
			// GetCommonTableExpressions is not public and is reached by reflection, so renaming it
			// breaks this test at run time.
			string[] cte = (string[])typeof(BXFilterBase)
				.GetMethod("GetCommonTableExpressions", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(filter, null);
			Assert.Equal(
				new[]
				{
					"_BXFLTRCTE_0 AS (SELECT ti.ID [ID], DENSE_RANK() OVER (ORDER BY ti.Sort DESC, ti.Name ASC, ti.ID ASC) _BXFLTRCTE_0_RNK"
						+ " FROM t_Item ti WHERE (ti.Sort >= " + filter.FilterParameter[0].ParameterName + "))"
				},
				cte);

			// Under the default paging the filter stays plain: TOP and skipping while reading pick the page.
			BXFilter plain = new BXFilter(new BXFilterItem(TestItem.Fields.Sort, BXSqlFilterOperators.GreaterOrEqual, 0));
			plain.RootScheme = TestItem.Fields;
			plain.OrderBy = orderBy;
			plain.QueryParams = new BXQueryParams(new BXPagingOptions(10, 10));
			plain.Prepare();
			Assert.Equal("(ti.Sort >= " + plain.FilterParameter[0].ParameterName + ")", plain.FilterString[string.Empty]);
		}

		[Fact]
		public void JoinedFieldIsSelectedThroughItsJoinAndReadBackAsTheJoinedEntity()
		{
			// Owner returns the joined TestOwner scheme, so this is the Name column of t_Owner.
			BXSchemeFieldBase ownerName = TestItem.Fields.Owner.Name;
			BXSelect select = new BXSelect(BXSelectFieldPreparationMode.Add, ownerName);
			select.RootScheme = TestItem.Fields;
			BXFilter filter = new BXFilter(new BXFilterItem(ownerName, BXSqlFilterOperators.Like, "x"));
			filter.RootScheme = TestItem.Fields;
			filter.Prepare();

			// Add mode keeps all root fields and adds the joined one, aliased with the join prefix
			// ow_ so it cannot clash with the item's own Name.
			Assert.Equal("ti.ID AS [ID], ti.Name AS [Name], ti.Sort AS [Sort], ti.OwnerId AS [OwnerId], ow_tow.Name AS [ow_Name]", select.SelectString);
			Assert.Equal(
				"FROM t_Item ti" + Environment.NewLine
					+ " LEFT JOIN t_Owner ow_tow ON (ti.OwnerId = ow_tow.ID)" + Environment.NewLine,
				TestItem.BuildFrom(filter, select));
			Assert.Equal("(ow_tow.Name LIKE " + filter.FilterParameter[0].ParameterName + ")", filter.FilterString[string.Empty]);
			Assert.Equal("%x%", filter.FilterParameter[0].Value);

			// The loaded row carries the joined columns, so the owner comes from it without a query;
			// an outer join that found nothing gives no owner.
			TestOwner owner = TestItem.Loaded(select.JoinedEntityMap, 7, "Bob").Owner;
			Assert.Equal(7, owner.GetValue<int>("ID"));
			Assert.Equal("Bob", owner.GetValue<string>("Name"));
			Assert.False(owner.IsNew);
			Assert.Null(TestItem.Loaded(select.JoinedEntityMap, null, null).Owner);
		}

		public class TestOwner : BXEntity<TestOwner, TestOwnerCollection, TestOwner.Scheme>
		{
			public class Scheme : BXScheme<Scheme>
			{
				static Scheme()
				{
					SetTable("t_Owner", "tow");
					AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
					AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 50, false));
				}

				public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			}

			public override string ModuleId { get { return "test"; } }

			public override string EntityId { get { return "owner"; } }
		}

		public class TestOwnerCollection : BXEntityCollection<TestOwner, TestOwnerCollection, TestOwner.Scheme>
		{
		}

		public class TestItemCollection : BXEntityCollection<TestItem, TestItemCollection, TestItem.Scheme>
		{
		}

		public class TestItem : BXEntity<TestItem, TestItemCollection, TestItem.Scheme>
		{
			public class Scheme : BXScheme<Scheme>
			{
				static Scheme()
				{
					SetTable("t_Item", "ti");
					AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
					AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 100, false));
					AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false));
					AddField("OwnerId", new BXTableField("OwnerId", SqlDbType.Int, true));
					// Owner links the item's OwnerId to the owner's ID under the prefix ow with a
					// left join; this declaration gives the ow_tow alias and the ow_ column names
					// checked above.
					AddField("Owner", new BXSchemeField("Owner", typeof(TestOwner),
						new BXSchemeFieldBase.BXAssignField(SelectField("OwnerId"), "ID", "ow", false, BXSchemeJoinType.Left)));
				}

				public BXSchemeFieldBase Name { get { return GetField("Name"); } }

				public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }

				public BXSchemeFieldBase OwnerId { get { return GetField("OwnerId"); } }

				public TestOwner.Scheme Owner { get { return (TestOwner.Scheme)((BXSchemeField)GetField("Owner")).Scheme; } }
			}

			public override string ModuleId { get { return "test"; } }

			public override string EntityId { get { return "item"; } }

			public TestOwner Owner
			{
				get { return GetJoinedEntity<TestOwner, TestOwnerCollection, TestOwner.Scheme>("Owner", "Owner", "OwnerId"); }
			}

			/// <summary>The FROM part a list query writes for the filter and the select.</summary>
			public static string BuildFrom(BXFilter filter, BXSelect select)
			{
				// Exposes PrepareFromForGetList on the entity singleton so the test can read the
				// FROM text.
				return EntitySingleton.PrepareFromForGetList(string.Empty, Fields, filter, null, select);
			}

			/// <summary>An item as a list query loads it: its row's columns and the select's joined entity map.</summary>
			public static TestItem Loaded(IBXJoinedEntityMap map, object ownerId, string ownerName)
			{
				TestItem item = new TestItem();
				item.Values["ID"] = 1;
				item.Values["Name"] = "item";
				item.Values["Sort"] = 10;
				item.Values["OwnerId"] = ownerId;
				// The joined column is stored under the select's alias ow_Name, which is where the
				// owner's Name is read from.
				item.Values["ow_Name"] = ownerName;
				item.IsNew = false;
				item.JoinedEntityMap = map;
				return item;
			}
		}
	}
}
