/*
 * Computes, once at construction, a fixed set of forum permission flags for one user in one forum,
 * optionally narrowed to a given topic and/or post. Each flag comes from BXForum.IsUserCanOperate
 * with a named operation, and the read-only properties only expose the stored results, so a new
 * instance is needed when the forum, user, topic or post changes. The "this post" and "this topic"
 * flags combine a forum-wide right with an own-content right that counts only when the given
 * item's AuthorId matches the user. The shorter constructors pass null for the missing topic or
 * post, which leaves those item flags equal to the forum-wide ones.
 */
using System;
using Nordenex;

namespace Nordenex.Forum
{
    #region BXForumAuthorization
    public class BXForumAuthorization
    {
        // Flags
        private int hash = 0;
        private bool canRead = false;
        private bool canApprove = false;
        private bool canViewIp = false;
        private bool canPostEdit = false;
        private bool canPostDelete = false;
        private bool canEditThisPost = false;
        private bool canDeleteThisPost = false;
        private bool canTopicCreate = false;
        private bool canTopicEdit = false;
        private bool canTopicReply = false;
        private bool canTopicDelete = false;
        private bool canTopicStick = false;
        private bool canTopicOpenClose = false;
        private bool canTopicMove = false;
        private bool canDeleteThisTopic = false;
        private bool canEditThisTopic = false;
        private bool canMoveThisTopic = false;
        private bool canOpenCloseThisTopic = false;
        private bool canAdminManage = false;

        #region public props
        public bool CanRead { get { return canRead; } }
        public bool CanApprove { get { return canApprove; } }
        public bool CanViewIP { get { return canViewIp; } }
        public bool CanPostEdit { get { return canPostEdit; } }
        public bool CanPostDelete { get { return canPostDelete; } }
        public bool CanEditThisPost { get { return canEditThisPost; } }
        public bool CanDeleteThisPost { get { return canDeleteThisPost; } }
        public bool CanTopicCreate { get { return canTopicCreate; } }
        
        public bool CanTopicEdit { get { return canTopicEdit; } }
        public bool CanTopicReply { get { return canTopicReply; } }
        public bool CanTopicDelete { get { return canTopicDelete; } }
        public bool CanTopicStick { get { return canTopicStick; } }
        public bool CanTopicOpenClose { get { return canTopicOpenClose; } }
        public bool CanTopicMove { get { return canTopicMove; } }
        
        public bool CanDeleteThisTopic { get { return canDeleteThisTopic; } }
        public bool CanEditThisTopic { get { return canEditThisTopic; } }
        public bool CanMoveThisTopic { get { return canMoveThisTopic; } }
        public bool CanOpenCloseThisTopic { get { return canOpenCloseThisTopic; } }

        public bool CanAdminManage { get { return canAdminManage; } }
        #endregion

        public BXForumAuthorization(int forumId, int currentUserId, BXForumTopic topic, BXForumPost post)
        {
            // Any id below 1 collapses to -1, so the ownership tests below compare AuthorId with
            // -1. For example, currentUserId 0 becomes -1, and a post whose AuthorId is 0 does not
            // count as the user's own.
            if (currentUserId < 1)
                currentUserId = -1;

            // This is evaluated before the read check, so the admin flag is set even for a user
            // who cannot read the forum.
            canAdminManage = BXForum.IsUserCanOperate(forumId, "ForumAdminManage");
            canRead = BXForum.IsUserCanOperate(forumId, "ForumPublicRead");
            // Without public read, every remaining flag keeps its false default and no further
            // permission lookups are made.
            if (!canRead) return;
            canApprove = BXForum.IsUserCanOperate(forumId, "ForumTopicApprove");
            canViewIp = BXForum.IsUserCanOperate(forumId, "ForumUserIpView");
            canPostEdit = BXForum.IsUserCanOperate(forumId, "ForumPostEdit");
            canPostDelete = BXForum.IsUserCanOperate(forumId, "ForumPostDelete");
            // The forum-wide edit right wins outright. Otherwise the post must be given, authored
            // by the user, and the own-post right granted. Because of short-circuiting, the
            // own-post permission is queried only when the author matches.
            canEditThisPost = canPostEdit || (post != null && (post.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnPostEdit")));
            canDeleteThisPost = canPostDelete || (post != null && (post.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnPostDelete")));
            canTopicCreate = BXForum.IsUserCanOperate(forumId, "ForumTopicCreate");
            canTopicReply = BXForum.IsUserCanOperate(forumId, "ForumTopicReply");
            canTopicEdit = BXForum.IsUserCanOperate(forumId, "ForumTopicEdit");
            canTopicStick = BXForum.IsUserCanOperate(forumId, "ForumTopicStick");
            canTopicDelete = BXForum.IsUserCanOperate(forumId, "ForumTopicDelete");
            canTopicOpenClose = BXForum.IsUserCanOperate(forumId, "ForumTopicOpenClose");
            canTopicMove = BXForum.IsUserCanOperate(forumId, "ForumTopicMove");
            // This follows the same pattern as the post flags: with a null topic or another
            // author, the result equals canTopicDelete. The three lines after it apply the same
            // logic to edit, move and open/close.
            canDeleteThisTopic = canTopicDelete || (topic != null && (topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicDelete")));
            canEditThisTopic = canTopicEdit || (topic != null && (topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicEdit")));
            canMoveThisTopic = canTopicMove || (topic != null && (topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicMove")));
            canOpenCloseThisTopic = canTopicOpenClose || (topic != null && (topic.AuthorId == currentUserId && BXForum.IsUserCanOperate(forumId, "ForumOwnTopicOpenClose")));
        }

        /// <summary>
        /// In this topic-only form the post is null, so canEditThisPost and canDeleteThisPost
        /// reduce to the forum-wide post rights.
        /// </summary>
        public BXForumAuthorization(int forumId, int currentUserId, BXForumTopic topic)
            : this(forumId, currentUserId, topic, null)
        {
        }

        public BXForumAuthorization(int forumId, int currentUserId, BXForumPost post)
            : this(forumId, currentUserId, null, post)
        {}

        public BXForumAuthorization(int forumId, int currentUserId)
            : this(forumId, currentUserId, null, null)
        {}
    }
    #endregion
}
