/*
 * Answers permission questions for one blog, and optionally one post and comment, on behalf of the
 * current user. The principal, the user id and two shared checks are computed on first use and
 * cached in nullable fields. The two checks are public viewing of an active blog, and management
 * of one's own active blog with the Blogging right. One instance therefore reflects the user and
 * blog state at the time of first read. The public properties combine these cached checks with
 * direct operation checks.
 */
using System;
using Nordenex.Security;
using Nordenex.IO;

namespace Nordenex.Blog {
	public class BXBlogAuthorization {
		BXBlog blog;
		BXBlogPost post;
		BXBlogComment comment;

		int? userId;
		BXPrincipal user;

		bool? canPublicView;
		bool? canOwnManage;

		public BXBlogAuthorization(BXBlog blog) : this(blog, null, null) { }
		public BXBlogAuthorization(BXBlog blog, BXBlogPost post) : this(blog, post, null) { }
		public BXBlogAuthorization(BXBlog blog, BXBlogPost post, BXBlogComment comment) {
			this.blog = blog;
			this.post = post;
			this.comment = comment;
		}

		private bool CanPublicView {
			get {
				// The ?? assignment stores the result on first read; a null blog or an inactive
				// blog gives false without asking the principal.
				return (bool)(canPublicView ?? (canPublicView = (blog != null && blog.Active && User.IsCanOperate(BXBlog.Operations.BlogPublicView))));
			}
		}

		private bool CanOwnManage {
			get {
				// Requiring OwnerId != 0 keeps a user id of 0 from matching a blog with no owner.
				return (bool)(canOwnManage ?? (canOwnManage = (blog != null && blog.Active && blog.OwnerId != 0 && blog.OwnerId == UserId && User.IsCanOperate(BXBlog.Operations.Blogging))));
			}
		}

		private BXPrincipal User { get { return user ?? (user = BXPrincipal.Current); } }

		public int UserId {
			get { return (int)(userId ?? (userId = BXIdentity.Current.Id)); }
		}

		public bool CanReadThisBlog {
			get {
				return CanPublicView || CanOwnManage || User.IsCanOperate(BXBlog.Operations.BlogApprove);
			}
		}

		public bool CanCreateBlog {
			get {
				// UserId > 0 excludes an identity with id 0 even if it holds the Blogging right.
				return UserId > 0 && User.IsCanOperate(BXBlog.Operations.Blogging);
			}
		}

		public bool CanEditThisBlogSettings {
			get {
				return CanOwnManage || User.IsCanOperate(BXBlog.Operations.BlogApprove);
			}
		}

		public bool CanReadThisPost {
			get {
				// Public readers see a post only when it is published and its publish date has
				// passed: a post dated tomorrow stays hidden unless the user manages the blog or
				// holds BlogApprove.
				return
					(CanPublicView && post != null && post.IsPublished && DateTime.Now >= post.DatePublished) ||
					CanOwnManage ||
					User.IsCanOperate(BXBlog.Operations.BlogApprove);
			}
		}

		public bool CanEditThisPost {
			get { return CanOwnManage || User.IsCanOperate(BXBlog.Operations.PostEdit); }
		}

		public bool CanCreatePost {
			get { return CanOwnManage; }
		}

		public bool CanDeleteThisPost {
			get { return CanOwnManage || User.IsCanOperate(BXBlog.Operations.PostDelete); }
		}

		public bool CanCommentThisPost {
			get { return User.IsCanOperate(BXBlog.Operations.PostComment) || CanOwnManage; }
		}

		public bool CanDeleteComments {
			get {
				// Since && binds tighter than ||, holding CommentDelete alone is enough; the owner
				// clause applies only to OwnBlogCommentDelete.
				return
					blog != null && blog.Active && blog.OwnerId != 0 && blog.OwnerId == UserId &&
					User.IsCanOperate(BXBlog.Operations.OwnBlogCommentDelete) ||
					User.IsCanOperate(BXBlog.Operations.CommentDelete);
			}
		}

		public bool CanDeleteThisComment {
			get {
				return
					(blog != null && blog.Active && blog.OwnerId != 0 && blog.OwnerId == UserId &&
						User.IsCanOperate(BXBlog.Operations.OwnBlogCommentDelete)) || (
								comment != null && UserId != 0 && comment.AuthorId == UserId &&
								User.IsCanOperate(BXBlog.Operations.OwnCommentDelete)) ||
								User.IsCanOperate(BXBlog.Operations.CommentDelete);
			}
		}

		public bool CanViewIP {
			get { return User.IsCanOperate(BXBlog.Operations.UserIPView); }
		}
	}
}
