/*
 * Turns blog post visibility, comment permission and comment approval enum values into localized
 * display names. Each name is a module message keyed by the enum type name plus the member name.
 * Each method handles a fixed set of members and throws NotSupportedException for any other value,
 * including a number cast to the enum that matches no member.
 */
using System;

namespace Nordenex.Blog
{
	/// <summary>
	/// Localized names of blog enumeration values.
	/// </summary>
	public static class BXBlogEnumHelper
    {
        /// <summary>
        /// Maps each post visibility mode to its message; for example, Friends reads the
        /// "BlogPostVisibilityMode.Friends" message.
        /// </summary>
        public static string GetPostVisibilityModeName(BXBlogPostVisibilityMode item)
        {
            switch (item)
            {
                case BXBlogPostVisibilityMode.Everyone:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Everyone");
                case BXBlogPostVisibilityMode.Registered:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Registered");
                case BXBlogPostVisibilityMode.Friends:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Friends");
                case BXBlogPostVisibilityMode.Author:
                    return BXBlogModule.GetMessage("BlogPostVisibilityMode.Author");
                default:
                    // The "G" format names the value that was passed, so the exception shows
                    // exactly which value had no case.
                    throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", item.ToString("G")));
            }
        }

        /// <summary>
        /// Permission to add comments.
        /// </summary>
        public static string GetAddCommentPermissionName(BXBlogAddCommentPermission item)
        {
            switch (item)
            {
                case BXBlogAddCommentPermission.Everyone:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Everyone");
                case BXBlogAddCommentPermission.Registered:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Registered");
                case BXBlogAddCommentPermission.Friends:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.Friends");
                case BXBlogAddCommentPermission.NoOne:
                    return BXBlogModule.GetMessage("BlogAddCommentPermission.NoOne");
                default:
                    // A member added to BXBlogAddCommentPermission without its own case here
                    // reaches this exception instead of getting a name.
                    throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", item.ToString("G")));
            }
        }

        /// <summary>
        /// Blog comment moderation.
        /// </summary>
        public static string GetCommentApprovalName(BXBlogCommentApproval item)
        {
            // Each approval level returns the module message whose key ends in the member's name.
            switch (item)
            {
                case BXBlogCommentApproval.None:
                    return BXBlogModule.GetMessage("BlogCommentApproval.None");
                case BXBlogCommentApproval.Anonymous:
                    return BXBlogModule.GetMessage("BlogCommentApproval.Anonymous");
                case BXBlogCommentApproval.NotFriends:
                    return BXBlogModule.GetMessage("BlogCommentApproval.NotFriends");
                case BXBlogCommentApproval.Everything:
                    return BXBlogModule.GetMessage("BlogCommentApproval.Everything");
                default:
                    throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", item.ToString("G")));
            }
        }
	}
}
