/*
 * Drives one site that a class fixture prepares once for every test of the class. The fixture
 * first checks that the blog module is refused while CommunicationUtility is missing, then
 * installs both and writes a probe page that prints eleven BXBlogAuthorization rights as a string
 * of 0s and 1s. Tests work through SiteHost in three ways: Run calls a lambda with one string
 * argument and returns its string, Scalar reads one database value, and Request and SignIn go over
 * HTTP with cookies. Helpers create users, blogs with a post, and comments under Guid-based names,
 * so the tests can share the site without clashing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Security;
using Nordenex.Blog;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The Blog module on a site of its own where an administrator installed it through a
	/// page: its schema, operations, tasks, role and mail templates; blogs, categories and blog
	/// users; posts rendered with the cut tag; the nested set of comments; the counters the module's
	/// procedures keep; the rights of BXBlogAuthorization asked by a page of the site.
	/// </summary>
	[Collection("Site")]
	public class BlogTests : IClassFixture<BlogTests.BlogSite>
	{
		/// <summary>
		/// Path of the page the fixture writes into the site root. The Permissions test requests it
		/// with blog, post and comment ids in the query string and reads back the bracketed string
		/// of rights.
		/// </summary>
		private const string Probe = "/blog-probe.aspx";
		private readonly BlogSite blog;
		private readonly SiteHost site;

		/// <summary>
		/// xUnit passes the same BlogSite to every test of the class, so the module is installed
		/// only once. Its host is kept in site as a shortcut.
		/// </summary>
		public BlogTests(BlogSite blog)
		{
			this.blog = blog;
			site = blog.Site;
		}

		/// <summary>
		/// A site where the administrator installed CommunicationUtility, which the blog's messages
		/// need, and then the blog, from a page of the site.
		/// </summary>
		public sealed class BlogSite : IDisposable
		{
			/// <summary>
			/// One host serves the whole class and is released in Dispose after the last test.
			/// </summary>
			public readonly SiteHost Site = new SiteHost();
			/// <summary>
			/// Holds the answer LoadModule gave for the blog while its dependency was still
			/// missing; the Install test expects "refused".
			/// </summary>
			public readonly string BeforeCommunicationUtility;

			public BlogSite()
			{
				// The home page must answer 200 before any module work, so a site that does not
				// come up fails here rather than inside the install calls.
				Assert.Equal(200, Site.Request("GET", "/Default.aspx").Status);
				// The blog is tried first, before CommunicationUtility is installed, to record the
				// refusal.
				BeforeCommunicationUtility = Site.LoadModule("Blog");
				// The blog depends on CommunicationUtility, so CommunicationUtility has to be
				// installed first for the next install to succeed.
				Site.InstallModule("CommunicationUtility");
				Site.InstallModule("Blog");
				// What the visitor of the request may do in a blog, for a post and a comment of it.
				File.WriteAllText(Path.Combine(Site.PhysicalPath, Probe.TrimStart('/')),
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Blog\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tBXBlogAuthorization a = new BXBlogAuthorization(BXBlog.GetById(int.Parse(Request[\"blog\"])), BXBlogPost.GetById(int.Parse(Request[\"post\"])), BXBlogComment.GetById(int.Parse(Request[\"comment\"])));\n"
					+ "\tbool[] rights = { a.CanReadThisBlog, a.CanCreateBlog, a.CanEditThisBlogSettings, a.CanReadThisPost, a.CanEditThisPost, a.CanCreatePost, a.CanDeleteThisPost, a.CanCommentThisPost, a.CanDeleteComments, a.CanDeleteThisComment, a.CanViewIP };\n"
					+ "\twriter.Write(\"[\");\n"
					+ "\tforeach (bool right in rights)\n"
					+ "\t\twriter.Write(right ? \"1\" : \"0\");\n"
					+ "\twriter.Write(\"]\");\n"
					+ "}\n"
					+ "</script>\n");
			}

			/// <summary>
			/// xUnit calls this once the last test of the class has run, and it passes disposal on
			/// to the host.
			/// </summary>
			public void Dispose()
			{
				Site.Dispose();
			}
		}

		/// <summary>
		/// Appends the first eight hex digits of a new Guid, for example "bl" plus "1a2b3c4d", so
		/// names from different tests and runs do not collide on the shared site.
		/// </summary>
		private static string Unique(string prefix)
		{
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// Creates a user of the site (password Secret!1) and answers his id.
		/// </summary>
		private int CreateUser(string name)
		{
			// Run passes the name into the lambda and returns a string, so the id travels back as
			// text and is parsed here.
			return int.Parse(site.Run(n =>
			{
				MembershipCreateStatus status;
				// The first name is always "Ann" and the last name is the login, which is why
				// later tests expect author names such as "Ann " plus the login. The email is the
				// login at a fixed test domain. The create status is not checked.
				BXUser user = BXUserManager.Create(n, "self", "Secret!1", n + "@example.org", null, null, true, "Ann", null, n, "en", new DateTime(1990, 5, 17), null, out status);
				return user.UserId.ToString();
			}, name));
		}

		/// <summary>
		/// Creates a blog of the owner (its slug the given name) with one post, and answers the
		/// ids "blog|post".
		/// </summary>
		private string CreateBlogWithPost(string slug, int ownerId, bool published)
		{
			// Run takes a single string, so slug, owner and flag are joined with '|' and split
			// again inside. The flag arrives as the text of a bool, which is why it is compared
			// with "True".
			return site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlog created = new BXBlog();
				created.Name = "Blog " + parts[0];
				created.Slug = parts[0];
				created.OwnerId = int.Parse(parts[1]);
				// The blog is saved first so that its Id exists when the post refers to it.
				created.Save();
				BXBlogPost post = new BXBlogPost();
				post.BlogId = created.Id;
				// The post's author is the blog owner, so the owner's post count and the blog's
				// counters move together in later tests.
				post.AuthorId = created.OwnerId;
				post.Title = "First";
				post.Content = "Hello";
				post.IsPublished = parts[2] == "True";
				post.Save();
				return created.Id + "|" + post.Id;
			}, slug + "|" + ownerId + "|" + published);
		}

		#region Install

		[Fact]
		public void BlogInstallsItsSchemaOperationsTasksRolesAndMailTemplatesAfterCommunicationUtility()
		{
			Assert.Equal("refused", blog.BeforeCommunicationUtility);
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "bin/Blog.dll")));
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "nordenex/lang/en/modules/blog.lang")));
			// Exactly one module row is expected, and the schema is expected to start with no
			// comments.
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Modules WHERE ID = 'blog'"));
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_BlogComment"));
			// Eleven operations, the same number the admin task holds below and the probe page
			// reports.
			Assert.Equal(11, site.Scalar("SELECT COUNT(*) FROM b_RolesOperations WHERE ModuleId = 'Blog'"));
			// Reads the module name and renders a [quote] through the post chain, which shows that
			// the installed assembly can be called and its BB code rendered.
			Assert.Equal("Blogs|<table class=\"blog-quote\"><tr><th>Quote</th></tr><tr><td>q</td></tr></table>", site.Run(_ =>
				BXModuleManager.GetModule("Blog").Name + "|" + new BXBlogPostChain().Process("[quote]q[/quote]")));
			// Admins hold every operation, moderators all but the administration, members read,
			// blog, comment and delete their own comments and those in their blogs; guests read.
			Assert.Equal("BXBlogAdmin:Blog administration:11,BXBlogGuest:Reading blogs:1,BXBlogMember:Blogging and commenting:5,BXBlogModerator:Blog moderation:10", site.Run(_ =>
			{
				List<string> tasks = new List<string>();
				// The names are in a fixed order. Each entry is name:title:operation count, and
				// the expected string is joined with commas in that same order.
				foreach (string name in new[] { "BXBlogAdmin", "BXBlogGuest", "BXBlogMember", "BXBlogModerator" })
				{
					BXRoleTask task = BXRoleTaskManager.GetByName(name);
					tasks.Add(name + ":" + task.Title + ":" + task.GetOperations().Count);
				}
				return string.Join(",", tasks);
			}));
			// The system role of the admin task with the administrator who installed the module in
			// it; guests and users get the guest and member tasks.
			Assert.Equal(true, site.Scalar("SELECT IsSystem FROM b_Roles WHERE RoleName = 'BXBlogAdmin'"));
			// The admin role's first task must be the admin task. Find then picks the first BXBlog
			// task held by the Guest and User roles. The last part checks that the installing
			// administrator was put in the admin role.
			Assert.Equal("Blog administrators|BXBlogAdmin|BXBlogGuest|BXBlogMember|True", site.Run(_ =>
			{
				BXRole role = BXRoleManager.GetByName("BXBlogAdmin");
				return role.Title + "|" + role.GetTasks()[0].TaskName
					+ "|" + BXRoleManager.GetByName("Guest").GetTasks().Find(task => task.TaskName.StartsWith("BXBlog")).TaskName
					+ "|" + BXRoleManager.GetByName("User").GetTasks().Find(task => task.TaskName.StartsWith("BXBlog")).TaskName
					+ "|" + BXUserManager.GetByName("admin", null, false).GetRoles().Exists(r => r.RoleName == "BXBlogAdmin");
			}));
			// One mail template per event type (kept under its lower-cased name) for the sites of
			// each language, in that language.
			Assert.Equal("blognewcomment:#SITE_NAME#: a new comment to your post:en;blognewcomment2comment:#SITE_NAME#: a new reply to your comment:en;", site.Scalar(
				"SELECT t.name + ':' + t.subject + ':' + s.siteId + ';' AS [text()] FROM b_MailerTemplates t INNER JOIN b_MailerTemplates_Sites s ON s.templateId = t.id WHERE t.name LIKE 'Blog%' ORDER BY t.name FOR XML PATH('')"));
		}

		#endregion

		#region Blogs, categories and blog users

		[Fact]
		public void BlogsWithTheirCategoriesSitesAndOwnersAreSavedReadAndDeleted()
		{
			// Each name is used as a slug, a login and a category prefix at once, so it must be
			// unique per run.
			string name = Unique("bl");
			int owner = CreateUser(name);
			// A new user of the site gets his blog user row at once.
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_BlogUser WHERE ID = " + owner));

			// Builds two categories, the first bound to site en and the second given Sort 20,
			// links both to a new blog and reads the blog back by slug. Category names carry the
			// unique prefix, so the prefix and its space are cut off before comparing.
			Assert.Equal("2|first,second|en|Blog|" + name + "|" + name + "|second", site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogCategory first = new BXBlogCategory();
				first.Name = parts[0] + " first";
				first.SetSiteIds(new[] { "en" });
				first.Save();
				BXBlogCategory second = new BXBlogCategory();
				second.Name = parts[0] + " second";
				second.Sort = 20;
				second.Save();

				BXBlog created = new BXBlog();
				created.Name = "Blog";
				created.Slug = parts[0];
				created.OwnerId = int.Parse(parts[1]);
				created.SetCategoryIds(new[] { first.Id, second.Id });
				created.Save();

				BXBlog read = BXBlog.GetBySlug(parts[0]);
				List<string> categories = new List<string>();
				foreach (BXBlogCategory category in read.Categories)
					categories.Add(category.Name.Substring(parts[0].Length + 1));
				// Sorting ordinally makes the result independent of the order in which Categories
				// returns them.
				categories.Sort(StringComparer.Ordinal);
				// The result collects the number of linked ids, the category names, the first
				// category's sites, and the blog's name, code and owner.
				string result = read.GetCategoryIds().Length + "|" + string.Join(",", categories) + "|" + string.Join(",", BXBlogCategory.GetById(first.Id).GetSiteIds())
					+ "|" + read.Name + "|" + read.Code + "|" + read.Owner.GetUserName();

				// Deleting a category unlinks it from its blogs.
				first.Delete();
				BXBlog again = BXBlog.GetById(created.Id);
				// Only the second category is left, so index 0 must be it.
				return result + "|" + again.Categories[0].Name.Substring(parts[0].Length + 1);
			}, name + "|" + owner));

			// A slug of other than letters, digits and hyphens is refused, and so is a blog without
			// an owner or a name.
			Assert.Equal("ArgumentException|The blog has no owner.|The blog name is required.|False", site.Run(n =>
			{
				BXBlog refused = new BXBlog();
				refused.Name = "Refused";
				string slug;
				try
				{
					// The space makes the slug invalid. The setter throws an ArgumentException,
					// and only the exception's type name is recorded.
					refused.Slug = n + " blog";
					slug = "accepted";
				}
				catch (ArgumentException e)
				{
					slug = e.GetType().Name;
				}
				// A valid hyphenated slug, so that the next failure comes from Save and not from
				// the setter.
				refused.Slug = n + "-2";
				string saved;
				try
				{
					// OwnerId was never set, so Save is expected to fail with "The blog has no
					// owner."
					refused.Save();
					saved = "saved";
				}
				catch (Exception e)
				{
					saved = e.Message;
				}
				refused.OwnerId = 1;
				// The blog now has an owner but no name. Only the first trimmed line of the
				// message is kept, because the message can span several lines.
				refused.Name = null;
				try
				{
					refused.Save();
				}
				catch (Exception e)
				{
					saved += "|" + e.Message.Split('\n')[0].Trim();
				}
				// False confirms that neither failed Save wrote the blog.
				return slug + "|" + saved + "|" + (BXBlog.GetBySlug(n + "-2") != null);
			}, name));
		}

		[Fact]
		public void DeletingASiteUnlinksItsCategoriesAndDeletingAUserRemovesHisBlogsPostsCommentsAndBlogUser()
		{
			string name = Unique("bd");
			// The site id is "b" followed by the first six characters of the unique suffix; for
			// example "bd1a2b3c4d" gives "b1a2b3c".
			string siteId = "b" + name.Substring(2, 6);
			Assert.Equal(siteId + ",en|en", site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				// Creates a second site whose id is also used as its name and folder, so the
				// category can be bound to two sites.
				new BXSite(parts[1], 200, false, true, parts[1], "/" + parts[1] + "/", "en-US", "en", null, false, null, parts[1], null).Create();
				BXBlogCategory category = new BXBlogCategory();
				category.Name = parts[0];
				category.SetSiteIds(new[] { "en", parts[1] });
				category.Save();
				// Site ids are copied and sorted before the site is deleted. Ordinal order puts
				// the "b..." id before "en", which matches the expected string.
				List<string> before = new List<string>(BXBlogCategory.GetById(category.Id).GetSiteIds());
				before.Sort(StringComparer.Ordinal);
				// After this delete the category must still exist but be bound to en alone.
				BXSite.GetById(parts[1]).Delete();
				return string.Join(",", before) + "|" + string.Join(",", BXBlogCategory.GetById(category.Id).GetSiteIds());
			}, name + "|" + siteId));

			int owner = CreateUser(name);
			int commenter = CreateUser(name + "c");
			string[] ids = CreateBlogWithPost(name, owner, true).Split('|');
			// The commenter gets a blog and post of his own, which receives the owner's comment.
			string otherPost = CreateBlogWithPost(name + "-other", commenter, true).Split('|')[1];
			// The owner's comment to another's post, and another's comment to the owner's post.
			site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				// Each pair is post:author. The owner comments on the commenter's post, and the
				// commenter comments on the owner's post.
				foreach (string pair in new[] { parts[0] + ":" + parts[2], parts[1] + ":" + parts[3] })
				{
					BXBlogComment comment = new BXBlogComment();
					comment.Post = BXBlogPost.GetById(int.Parse(pair.Split(':')[0]));
					comment.AuthorId = int.Parse(pair.Split(':')[1]);
					comment.Content = "Hi";
					comment.Save();
				}
				return null;
			}, otherPost + "|" + ids[1] + "|" + owner + "|" + commenter);
			Assert.Equal(2, site.Scalar("SELECT COUNT(*) FROM b_BlogComment WHERE PostId IN (" + otherPost + ", " + ids[1] + ")"));

			// Deleting the owner must take with it his blog, his posts, his comments, the
			// commenter's comment on his post and his blog user row. The commenter's blog user row
			// must stay.
			Assert.Equal("True", site.Run(id => BXUserManager.Delete(int.Parse(id)).ToString(), owner.ToString()));
			Assert.Equal("0|0|0|0|0|1", site.Scalar("SELECT CAST((SELECT COUNT(*) FROM b_Blog WHERE OwnerId = " + owner + ") AS varchar(10))"
				+ " + '|' + CAST((SELECT COUNT(*) FROM b_BlogPost WHERE AuthorId = " + owner + ") AS varchar(10))"
				+ " + '|' + CAST((SELECT COUNT(*) FROM b_BlogComment WHERE AuthorId = " + owner + ") AS varchar(10))"
				+ " + '|' + CAST((SELECT COUNT(*) FROM b_BlogComment WHERE PostId = " + ids[1] + ") AS varchar(10))"
				+ " + '|' + CAST((SELECT COUNT(*) FROM b_BlogUser WHERE ID = " + owner + ") AS varchar(10))"
				+ " + '|' + CAST((SELECT COUNT(*) FROM b_BlogUser WHERE ID = " + commenter + ") AS varchar(10))"));
			// The commenter's post had counted the owner's comment, and once that comment is gone
			// its counter is back to 0.
			Assert.Equal(0, site.Scalar("SELECT CommentCount FROM b_BlogPost WHERE ID = " + otherPost));
		}

		#endregion

		#region Posts and the cut

		[Fact]
		public void PostsTakeTheirAuthorAndKeepTheCountersOfTheirBlogAndAuthor()
		{
			string name = Unique("bp");
			int owner = CreateUser(name);
			// The blog starts with one published post by its owner.
			string[] ids = CreateBlogWithPost(name, owner, true).Split('|');

			// The author's name and email come from his account; the blog counts its published
			// posts and takes the date of the latest, the author all his posts.
			Assert.Equal("Ann " + name + "|" + name + "@example.org|1|True|1", site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogPost post = BXBlogPost.GetById(int.Parse(parts[1]));
				BXBlog read = BXBlog.GetById(int.Parse(parts[0]));
				// DateLastPosted is compared with DatePublished to within a second rather than for
				// exact equality.
				return post.AuthorName + "|" + post.AuthorEmail + "|" + read.PostCount + "|" + (Math.Abs((read.DateLastPosted - post.DatePublished).TotalSeconds) < 1)
					+ "|" + BXBlogUser.GetById(post.AuthorId).PostCount;
			}, ids[0] + "|" + ids[1]));

			// A draft saved unpublished leaves the blog's count at 1 but raises the author's count
			// to 2. Publishing the draft raises the blog's count to 2. Deleting both posts brings
			// the count to 0 and resets DateLastPosted to DateCreated.
			Assert.Equal("1|2|2|0|True", site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogPost draft = new BXBlogPost();
				draft.BlogId = int.Parse(parts[0]);
				draft.AuthorId = int.Parse(parts[2]);
				draft.Title = "Draft";
				draft.Content = "Later";
				draft.Save();
				string result = BXBlog.GetById(draft.BlogId).PostCount + "|" + BXBlogUser.GetById(draft.AuthorId).PostCount;

				draft.IsPublished = true;
				draft.Save();
				result += "|" + BXBlog.GetById(draft.BlogId).PostCount;

				// Deleting the posts leaves the blog with none, last posted when it was created.
				BXBlogPost.GetById(int.Parse(parts[1])).Delete();
				draft.Delete();
				BXBlog read = BXBlog.GetById(draft.BlogId);
				return result + "|" + read.PostCount + "|" + (read.DateLastPosted == read.DateCreated);
			}, ids[0] + "|" + ids[1] + "|" + owner));

			// A post needs an existing author.
			Assert.Equal("The post has no author.|0", site.Run(blogId =>
			{
				BXBlogPost post = new BXBlogPost();
				post.BlogId = int.Parse(blogId);
				// No user has this id, so Save has to refuse the post.
				post.AuthorId = int.MaxValue;
				post.Content = "Nobody";
				try
				{
					post.Save();
					return "saved";
				}
				catch (Exception e)
				{
					// The catch returns the message together with the blog's post count. The count
					// is 0 because the earlier posts were deleted, which shows the refused post
					// was not written.
					return e.Message + "|" + BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, int.Parse(blogId)))).Count;
				}
			}, ids[0]));
		}

		[Fact]
		public void ThePostChainRendersTheCutShowsOrHidesItAndCanLeaveItAsTextWhileTheCommentChainKnowsNoCut()
		{
			Assert.Equal(
				"Intro text<Begin:More>Hidden part <b>bold</b> [cut]inner<End:More> tail"
				+ "|Intro text<Hidden:More> tail"
				+ "|Intro text<Hidden:> tail of a verylongwordlon<wbr/>&shy;gword"
				+ "|[cut]a &lt;b&gt;html&lt;/b&gt; &amp; &quot;q&quot;<br />\nline[/cut]"
				+ "|x t q a c"
				+ "|<b>bold</b> <img src=\"http://e.com/a.png\" alt=\"\" style=\"border: none;\"/> [cut]c[/cut]"
				+ "|[img]<a href=\"http://e.com/a.png\" rel=\"nofollow\">http://e.com/a.png</a>[/img]", site.Run(_ =>
			{
				// Each handler writes a marker carrying the cut's option, so the output shows
				// where the chain began, ended or hid a cut.
				BXBlogPostChain chain = new BXBlogPostChain();
				chain.RenderBeginCut += (sender, e) => e.Writer.Write("<Begin:" + e.Option + ">");
				chain.RenderEndCut += (sender, e) => e.Writer.Write("<End:" + e.Option + ">");
				chain.RenderHideCut += (sender, e) => e.Writer.Write("<Hidden:" + e.Option + ">");
				// The cut body is rendered with its BB code turned into HTML. The nested [cut]
				// stays as text, and the outer [/cut] closes at the End marker.
				string shown = chain.Process("Intro text[cut=More]Hidden part [b]bold[/b] [cut]inner[/cut] tail");
				// With HideCut set, the whole cut body is replaced by the hide handler's output.
				chain.HideCut = true;
				string hidden = chain.Process("Intro text[cut=More]Hidden part [b]bold[/b][/cut] tail");
				// An unclosed [cut] hides the rest of the text, and its option is empty, giving
				// <Hidden:>. The second call shows that a long word gets a break of <wbr/>&shy;
				// inserted.
				string unclosed = chain.Process("Intro text[cut]Hidden part") + chain.Process(" tail of a verylongwordlongword");
				// With EnableCut off, the cut tags stay as literal text while HTML is still
				// escaped and the newline becomes <br />.
				chain.EnableCut = false;
				string text = chain.Process("[cut]a <b>html</b> & \"q\"\nline[/cut]");
				// StripBBCode keeps only the inner text of each tag, dropping the url target, the
				// quote author and the cut option, which gives "x t q a c".
				string stripped = chain.StripBBCode("[b]x[/b] [url=http://a]t[/url] [quote=Ann]q[/quote] [list][*]a[/list] [cut=More]c[/cut]");
				BXBlogCommentChain comments = new BXBlogCommentChain();
				// The comment chain renders bold and images but has no cut, so [cut] stays as
				// text.
				string comment = comments.Process("[b]bold[/b] [img]http://e.com/a.png[/img] [cut]c[/cut]");
				// With images off, [img] becomes a nofollow link to the same address.
				comments.EnableImages = false;
				return shown + "|" + hidden + "|" + unclosed + "|" + text + "|" + stripped + "|" + comment + "|" + comments.Process("[img]http://e.com/a.png[/img]");
			}));
		}

		#endregion

		#region Comments

		/// <summary>
		/// The comments of a post in the order of their tree: content:left-right:depth:root:live.
		/// </summary>
		private string Tree(string postId)
		{
			// Ordering by LeftMargin lists the nested set in pre-order. The post's and the blog's
			// CommentCount are appended after a '|', so a single string checks both the nesting
			// and the counters.
			return site.Run(id =>
			{
				BXBlogCommentCollection comments = BXBlogComment.GetList(
					new BXFilter(new BXFilterItem(BXBlogComment.Fields.Post.Id, BXSqlFilterOperators.Equal, int.Parse(id))),
					new BXOrderBy(new BXOrderByPair(BXBlogComment.Fields.LeftMargin, BXOrderByDirection.Asc)));
				List<string> nodes = new List<string>();
				foreach (BXBlogComment comment in comments)
					nodes.Add(comment.Content + ":" + comment.LeftMargin + "-" + comment.RightMargin + ":" + comment.DepthLevel + ":" + comment.RootNodeIndex + ":" + comment.LiveRootNodeIndex);
				BXBlogPost post = BXBlogPost.GetById(int.Parse(id));
				return string.Join(" ", nodes) + "|" + post.CommentCount + "|" + post.Blog.CommentCount;
			}, postId);
		}

		/// <summary>
		/// Adds a comment to the post (parent 0) or as a reply, and answers its id.
		/// </summary>
		private string Comment(string postId, string parentId, string content, int authorId)
		{
			// A parent id of "0" attaches the comment to the post itself. Any other id hangs it
			// under that comment, and the comment takes its post from the parent, as the test
			// later reads back through PostId.
			return site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogComment comment = new BXBlogComment();
				if (parts[1] == "0")
					comment.Post = BXBlogPost.GetById(int.Parse(parts[0]));
				else
					comment.Parent = BXBlogComment.GetById(int.Parse(parts[1]));
				comment.AuthorId = int.Parse(parts[3]);
				// Author id 0 is a guest, who has no account to take a name and email from, so
				// both are given here.
				if (comment.AuthorId == 0)
				{
					comment.AuthorName = "Guest";
					comment.AuthorEmail = "guest@example.org";
				}
				comment.Content = parts[2];
				comment.Save();
				return comment.Id.ToString();
			}, postId + "|" + parentId + "|" + content + "|" + authorId);
		}

		[Fact]
		public void CommentsFormANestedSetThatFollowsRepliesSoftAndHardDeletes()
		{
			string name = Unique("bc");
			int owner = CreateUser(name);
			string post = CreateBlogWithPost(name, owner, true).Split('|')[1];

			string a = Comment(post, "0", "A", owner);
			string a1 = Comment(post, a, "A1", 0);
			Comment(post, a, "A2", owner);
			Comment(post, a1, "A1a", owner);
			string b = Comment(post, "0", "B", 0);
			Comment(post, "0", "C", owner);
			// A holds A1, which holds A1a, and A2, so A spans 1-8 with A1 at 2-5, A1a at 3-4 and
			// A2 at 6-7. B and C follow at 9-10 and 11-12. Roots and live roots number the
			// top-level comments 1, 2 and 3, and all six comments count.
			Assert.Equal("A:1-8:1:1:1 A1:2-5:2:1:1 A1a:3-4:3:1:1 A2:6-7:2:1:1 B:9-10:1:2:2 C:11-12:1:3:3|6|6", Tree(post));
			// A member's name and email come from his account, a guest's stay as given.
			Assert.Equal("Ann " + name + "|" + name + "@example.org|Guest|guest@example.org|" + a + "|" + post, site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogComment member = BXBlogComment.GetById(int.Parse(parts[0]));
				BXBlogComment guest = BXBlogComment.GetById(int.Parse(parts[1]));
				return member.AuthorName + "|" + member.AuthorEmail + "|" + guest.AuthorName + "|" + guest.AuthorEmail + "|" + guest.Parent.Id + "|" + guest.PostId;
			}, a + "|" + a1));

			// Marking a first-level comment for deletion takes it out of the live numbering and
			// the counters.
			site.Run(id =>
			{
				BXBlogComment comment = BXBlogComment.GetById(int.Parse(id));
				comment.MarkedForDelete = true;
				comment.Save();
				return null;
			}, b);
			// B keeps its margins and root index, but its live index becomes 0 and C's live index
			// drops to 2. Both counters go from 6 to 5.
			Assert.Equal("A:1-8:1:1:1 A1:2-5:2:1:1 A1a:3-4:3:1:1 A2:6-7:2:1:1 B:9-10:1:2:0 C:11-12:1:3:2|5|5", Tree(post));

			// Deleting a comment takes its replies with it and closes the gap.
			site.Run(id =>
			{
				BXBlogComment.GetById(int.Parse(id)).Delete();
				return null;
			}, a1);
			// A1 and A1a go together, so every margin above them shifts down by 4: A becomes 1-4,
			// A2 2-3, B 5-6 and C 7-8. Both counters drop by 2 to 3.
			Assert.Equal("A:1-4:1:1:1 A2:2-3:2:1:1 B:5-6:1:2:0 C:7-8:1:3:2|3|3", Tree(post));
			site.Run(id =>
			{
				BXBlogComment.GetById(int.Parse(id)).Delete();
				return null;
			}, a);
			// Deleting A also removes A2. B and C become roots 1 and 2 with C as live root 1, and
			// only C is still counted.
			Assert.Equal("B:1-2:1:1:0 C:3-4:1:2:1|1|1", Tree(post));
		}

		#endregion

		#region Permissions

		[Fact]
		public void RightsInABlogFollowTheTasksTheInstallerGaveToGuestsUsersAndBlogAdministrators()
		{
			string name = Unique("ba");
			int owner = CreateUser(name);
			int reader = CreateUser(name + "r");
			string[] published = CreateBlogWithPost(name, owner, true).Split('|');
			// This post never sets IsPublished, so it stays unpublished and serves as a draft in
			// the same blog.
			string draft = site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXBlogPost post = new BXBlogPost();
				post.BlogId = int.Parse(parts[0]);
				post.AuthorId = int.Parse(parts[1]);
				post.Content = "Draft";
				post.Save();
				return post.Id.ToString();
			}, published[0] + "|" + owner);
			string readers = Comment(published[1], "0", "Mine", reader);
			string owners = Comment(published[1], "0", "Owner's", owner);
			string ownerCookie = site.SignIn(name, "Secret!1");
			string readerCookie = site.SignIn(name + "r", "Secret!1");
			string adminCookie = site.SignIn("admin", "Nordenex!1");
			// Requests the probe with the blog fixed and the post, comment and cookie varying. A
			// null cookie requests the page as a guest. The body is cut from its first '[' so that
			// only the rights string is compared.
			Func<string, string, string, string> ask = (post, comment, cookie) =>
			{
				SiteResponse response = site.Request("GET", Probe + "?blog=" + published[0] + "&post=" + post + "&comment=" + comment, null, cookie);
				Assert.Equal(200, response.Status);
				return response.Body.Substring(response.Body.IndexOf('['));
			};

			// Rights: read blog, create blog, blog settings, read post, edit, create post, delete
			// post, comment, delete comments, delete this comment, see the IP.
			Assert.Equal("[10010000000]", ask(published[1], readers, null));
			// A guest cannot read the unpublished post.
			Assert.Equal("[10000000000]", ask(draft, readers, null));
			// A signed-in user may also create a blog, comment the post and delete his own
			// comment.
			Assert.Equal("[11010001010]", ask(published[1], readers, readerCookie));
			// On the owner's draft and the owner's comment, the user keeps blog creation and
			// CanCommentThisPost but may neither read the draft nor delete the comment.
			Assert.Equal("[11000001000]", ask(draft, owners, readerCookie));
			// The owner has every right in his blog except seeing the IP.
			Assert.Equal("[11111111110]", ask(draft, readers, ownerCookie));
			// The administrator has every right except creating a post in someone else's blog.
			Assert.Equal("[11111011111]", ask(draft, readers, adminCookie));

			// Nobody but whom may approve reads an inactive blog.
			site.Run(id =>
			{
				BXBlog inactive = BXBlog.GetById(int.Parse(id));
				inactive.Active = false;
				inactive.Save();
				return null;
			}, published[0]);
			// Once the blog is inactive, a guest has no right at all.
			Assert.Equal("[00000000000]", ask(published[1], owners, null));
			// The owner may still create a blog, comment and delete his own comment, but can no
			// longer read or manage the blog.
			Assert.Equal("[01000001010]", ask(published[1], owners, ownerCookie));
			// The administrator's rights are unchanged by the blog being inactive.
			Assert.Equal("[11111011111]", ask(published[1], owners, adminCookie));
		}

		#endregion

		#region Mail

		[Fact]
		public void ABlogMailEventReachesTheSmtpServerThroughTheTemplateTheInstallerMade()
		{
			string name = Unique("bm");
			using (SmtpServer smtp = new SmtpServer(site))
			{
				File.WriteAllText(Path.Combine(site.PhysicalPath, "blog-mail.aspx"),
					"<%@ Page Language=\"C#\" %><%@ Import Namespace=\"Nordenex.Modules\" %><%\n"
					+ "BXCommand command = new BXCommand(\"Nordenex.Blog.BlogNewComment\");\n"
					+ "command.Parameters[\"EmailTo\"] = Request.QueryString[\"to\"];\n"
					+ "command.Send();\n"
					+ "%>");
				// The page sends the blog's command with EmailTo alone, and the installed template
				// supplies the subject and body for the site.
				Assert.Equal(200, site.Request("GET", "/blog-mail.aspx?to=" + name + "%40example.org").Status);
				// The test server is expected to have received exactly one mail.
				string mail = smtp.Single();
				Assert.Contains("To: " + name + "@example.org", mail);
				Assert.Contains("Subject: Nordenex: a new comment to your post", mail);
				Assert.Contains("A new comment was added to your post on Nordenex.", mail);
			}
		}

		#endregion
	}
}
