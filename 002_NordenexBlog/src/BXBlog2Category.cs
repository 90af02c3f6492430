/*
 * Maps one row of BlogInCategory, pairing a blog id with a category id, with a join from
 * CategoryId to the category entity's ID. BXBlog creates these link rows in SetCategoryIds and
 * reads them back through its CategoryLinks and Categories properties. A blog's category
 * membership is therefore a collection of these objects rather than a column on the blog.
 */
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Blog {
	public class BXBlog2Category : BXLinkedEntity<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme> {
		#region Class constructors

		public class Scheme : BXScheme<Scheme> {
			static Scheme() {
				SetTable("b_BlogInCategory", "BlogInCategory");

				AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, false));
				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, false));
				// Joins the category entity on CategoryId = ID; unlike the joins in BXBlog, the
				// final argument here is true.
				AddField(
					"Category",
					new BXSchemeField("Category", typeof(BXBlogCategory),
						new BXSchemeFieldBase.BXAssignField(SelectField("CategoryId"), "ID", "BlogInCategory_Category", true)));
			}

			public BXSchemeFieldBase CategoryId { get { return GetField("CategoryId"); } }

			public BXSchemeFieldBase BlogId { get { return GetField("BlogId"); } }
			
			public BXBlogCategory.Scheme Category
			{
				get { return (BXBlogCategory.Scheme)((BXSchemeField)this.GetField("Category")).Scheme; }
			}
		}

		public override string ModuleId { get { return BXBlogModuleConfiguration.Id; } }
		public override string EntityId { get { return "BXBlog2Category"; } }
		#endregion

		public BXBlog2Category() { }

		/// <summary>
		/// Leaves BlogId unset; only the two-argument constructor fills both ids.
		/// </summary>
		public BXBlog2Category(int categoryId) {
			CategoryId = categoryId;
		}

		public BXBlog2Category(int blogId, int categoryId) {
			BlogId = blogId;
			CategoryId = categoryId;
		}

		#region Field accessors (property wrappers around field values)
		public int BlogId {
			get { return this.GetValue<int>("BlogId"); }
			// The protected setter means code outside the class hierarchy can fix BlogId only
			// through the two-argument constructor.
			protected set { SetValue("BlogId", value); }
		}

		public int CategoryId {
			get { return this.GetValue<int>("CategoryId"); }
			set { SetValue("CategoryId", value); }
		}
		#endregion
	}

	public class BXBlog2CategoryCollection : BXEntityCollection<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme> { }
}
