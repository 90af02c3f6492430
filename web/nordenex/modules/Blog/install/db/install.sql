-- Blog module schema: blogs, their categories and the sites of those, blog users, posts and the
-- nested comments, and the procedures that keep their counters and comment trees in step.
-- Run by BXBlogModuleInstaller.InstallDB (after it has created the module's operations); batches
-- are separated by GO lines.

CREATE TABLE [dbo].[b_Blog] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Description] nvarchar(2048) NULL,
	[OwnerId] int NOT NULL,
	[Active] bit NOT NULL DEFAULT (1),
	[DateCreated] datetime NOT NULL DEFAULT (GETDATE()),
	[DateLastPosted] datetime NOT NULL DEFAULT (GETDATE()),
	[PostCount] int NOT NULL DEFAULT (0),
	[CommentCount] int NOT NULL DEFAULT (0),
	[Slug] nvarchar(128) NOT NULL,
	[Sort] int NOT NULL DEFAULT (10),
	[XmlId] varchar(256) NULL,
	[NotifyOfComments] bit NOT NULL DEFAULT (0),
	CONSTRAINT [PK_b_Blog] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Blog_Slug] ON [dbo].[b_Blog] ([Slug])
GO

CREATE NONCLUSTERED INDEX [IX_b_Blog_OwnerId] ON [dbo].[b_Blog] ([OwnerId])
GO

CREATE TABLE [dbo].[b_BlogCategory] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Sort] int NOT NULL DEFAULT (10),
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BlogCategory] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_BlogInCategory] (
	[BlogId] int NOT NULL,
	[CategoryId] int NOT NULL,
	CONSTRAINT [PK_b_BlogInCategory] PRIMARY KEY CLUSTERED ([BlogId], [CategoryId])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogInCategory_CategoryId] ON [dbo].[b_BlogInCategory] ([CategoryId])
GO

CREATE TABLE [dbo].[b_BlogCategoryInSite] (
	[CategoryId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	CONSTRAINT [PK_b_BlogCategoryInSite] PRIMARY KEY CLUSTERED ([CategoryId], [SiteId])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogCategoryInSite_SiteId] ON [dbo].[b_BlogCategoryInSite] ([SiteId])
GO

-- One row per user of the site (the same ID as b_Users) who blogs or comments.
CREATE TABLE [dbo].[b_BlogUser] (
	[ID] int NOT NULL,
	[PostCount] int NOT NULL DEFAULT (0),
	CONSTRAINT [PK_b_BlogUser] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_BlogPost] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BlogId] int NOT NULL,
	[AuthorId] int NOT NULL,
	[AuthorName] nvarchar(256) NOT NULL,
	[AuthorEmail] nvarchar(320) NULL,
	[AuthorIP] nvarchar(64) NULL,
	[Title] nvarchar(512) NULL,
	[Contents] nvarchar(max) NULL,
	[DateCreated] datetime NOT NULL DEFAULT (GETDATE()),
	[IsPublished] bit NOT NULL DEFAULT (0),
	[DatePublished] datetime NOT NULL DEFAULT (GETDATE()),
	[CommentCount] int NOT NULL DEFAULT (0),
	[ViewCount] int NOT NULL DEFAULT (0),
	[NotifyOfComments] bit NOT NULL DEFAULT (0),
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BlogPost] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogPost_BlogId] ON [dbo].[b_BlogPost] ([BlogId], [DatePublished])
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogPost_AuthorId] ON [dbo].[b_BlogPost] ([AuthorId])
GO

-- The comments of a post form a nested set: the margins number the comments of one post in the
-- order of the tree (a reply lies inside the margins of what it answers), DepthLevel is 1 for a
-- comment to the post itself, RootNodeIndex numbers those first-level comments and is carried by
-- their replies, LiveRootNodeIndex does the same counting only the first-level comments not marked
-- for deletion (0 under one that is).
CREATE TABLE [dbo].[b_BlogComment] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ParentId] int NOT NULL DEFAULT (0),
	[BlogId] int NOT NULL,
	[PostId] int NOT NULL,
	[AuthorId] int NOT NULL,
	[AuthorName] nvarchar(256) NOT NULL,
	[AuthorEmail] nvarchar(320) NULL,
	[AuthorWebsite] nvarchar(2048) NULL,
	[AuthorBlogId] int NOT NULL DEFAULT (0),
	[AuthorIP] nvarchar(64) NULL,
	[Contents] nvarchar(max) NULL,
	[DateCreated] datetime NOT NULL DEFAULT (GETDATE()),
	[DateModified] datetime NOT NULL DEFAULT (GETDATE()),
	[IsApproved] bit NOT NULL DEFAULT (0),
	[MarkedForDelete] bit NOT NULL DEFAULT (0),
	[LeftMargin] int NOT NULL DEFAULT (0),
	[RightMargin] int NOT NULL DEFAULT (0),
	[DepthLevel] int NOT NULL DEFAULT (0),
	[RootNodeIndex] int NOT NULL DEFAULT (0),
	[LiveRootNodeIndex] int NOT NULL DEFAULT (0),
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BlogComment] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogComment_PostId] ON [dbo].[b_BlogComment] ([PostId], [LeftMargin])
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogComment_BlogId] ON [dbo].[b_BlogComment] ([BlogId])
GO

CREATE NONCLUSTERED INDEX [IX_b_BlogComment_AuthorId] ON [dbo].[b_BlogComment] ([AuthorId])
GO

-- Counters of a blog: its published posts, its comments not marked for deletion, and the date of
-- its latest published post (its creation date while it has none).
CREATE PROCEDURE [dbo].[Blog_SynchronizeBlog]
	@BlogId int
AS
BEGIN
	SET NOCOUNT ON

	UPDATE b_Blog SET
		PostCount = (SELECT COUNT(*) FROM b_BlogPost WHERE BlogId = @BlogId AND IsPublished = 1),
		CommentCount = (SELECT COUNT(*) FROM b_BlogComment WHERE BlogId = @BlogId AND MarkedForDelete = 0),
		DateLastPosted = ISNULL((SELECT MAX(DatePublished) FROM b_BlogPost WHERE BlogId = @BlogId AND IsPublished = 1), DateCreated)
	WHERE ID = @BlogId
END
GO

-- The comments of a post not marked for deletion; @BlogId, when given, must be the post's blog.
CREATE PROCEDURE [dbo].[BlogPost_SynchronizePost]
	@PostId int,
	@BlogId int = NULL
AS
BEGIN
	SET NOCOUNT ON

	UPDATE b_BlogPost SET
		CommentCount = (SELECT COUNT(*) FROM b_BlogComment WHERE PostId = @PostId AND MarkedForDelete = 0)
	WHERE ID = @PostId AND (@BlogId IS NULL OR BlogId = @BlogId)
END
GO

-- The blog user row of a user (made when missing) with the number of posts he wrote.
CREATE PROCEDURE [dbo].[BlogUser_Synchronize]
	@UserId int,
	@BlogId int = NULL
AS
BEGIN
	SET NOCOUNT ON

	IF NOT EXISTS (SELECT ID FROM b_BlogUser WHERE ID = @UserId)
		INSERT INTO b_BlogUser (ID, PostCount) VALUES (@UserId, 0)

	UPDATE b_BlogUser SET
		PostCount = (SELECT COUNT(*) FROM b_BlogPost WHERE AuthorId = @UserId)
	WHERE ID = @UserId
END
GO

CREATE PROCEDURE [dbo].[BlogCategory_DeleteBlogInCategory]
	@CategoryId int
AS
BEGIN
	SET NOCOUNT ON

	DELETE FROM b_BlogInCategory WHERE CategoryId = @CategoryId
END
GO

-- Keeps the nested set of a post's comments after a change of comment @Id: @Mode 1 places a new
-- comment (last among the replies to its parent, or last in the post), 2 removes the replies of a
-- comment about to be deleted and closes the gap, 3 follows a change of MarkedForDelete. Each mode
-- then numbers the first-level comments again.
CREATE PROCEDURE [dbo].[BlogComment_SynchronizeNestedSets]
	@Id int,
	@Mode int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @PostId int
	DECLARE @ParentId int
	DECLARE @Left int
	DECLARE @Right int
	DECLARE @ParentRight int
	DECLARE @ParentDepth int
	DECLARE @Deleted int

	SELECT @PostId = PostId, @ParentId = ParentId, @Left = LeftMargin, @Right = RightMargin
	FROM b_BlogComment WHERE ID = @Id
	IF @PostId IS NULL
		RETURN 0

	SET @Deleted = 0

	IF @Mode = 1
	BEGIN
		IF @ParentId > 0
			SELECT @ParentRight = RightMargin, @ParentDepth = DepthLevel
			FROM b_BlogComment WHERE ID = @ParentId AND PostId = @PostId

		IF @ParentRight IS NULL
		BEGIN
			SELECT @Left = ISNULL(MAX(RightMargin), 0) + 1 FROM b_BlogComment WHERE PostId = @PostId AND ID <> @Id
			UPDATE b_BlogComment SET LeftMargin = @Left, RightMargin = @Left + 1, DepthLevel = 1 WHERE ID = @Id
		END
		ELSE
		BEGIN
			UPDATE b_BlogComment SET LeftMargin = LeftMargin + 2
			WHERE PostId = @PostId AND LeftMargin > @ParentRight AND ID <> @Id
			UPDATE b_BlogComment SET RightMargin = RightMargin + 2
			WHERE PostId = @PostId AND RightMargin >= @ParentRight AND ID <> @Id
			UPDATE b_BlogComment SET LeftMargin = @ParentRight, RightMargin = @ParentRight + 1, DepthLevel = @ParentDepth + 1
			WHERE ID = @Id
		END
	END
	ELSE IF @Mode = 2
	BEGIN
		SET @Deleted = @Id

		DELETE FROM b_BlogComment WHERE PostId = @PostId AND LeftMargin > @Left AND RightMargin < @Right
		UPDATE b_BlogComment SET LeftMargin = LeftMargin - (@Right - @Left + 1)
		WHERE PostId = @PostId AND LeftMargin > @Right
		UPDATE b_BlogComment SET RightMargin = RightMargin - (@Right - @Left + 1)
		WHERE PostId = @PostId AND RightMargin > @Right
	END

	UPDATE b_BlogComment SET
		RootNodeIndex = (SELECT COUNT(*) FROM b_BlogComment r
			WHERE r.PostId = @PostId AND r.DepthLevel = 1 AND r.ID <> @Deleted
				AND r.LeftMargin <= b_BlogComment.LeftMargin),
		LiveRootNodeIndex = CASE
			WHEN EXISTS (SELECT r.ID FROM b_BlogComment r
				WHERE r.PostId = @PostId AND r.DepthLevel = 1 AND r.ID <> @Deleted AND r.MarkedForDelete = 0
					AND r.LeftMargin <= b_BlogComment.LeftMargin AND r.RightMargin >= b_BlogComment.RightMargin)
			THEN (SELECT COUNT(*) FROM b_BlogComment r
				WHERE r.PostId = @PostId AND r.DepthLevel = 1 AND r.ID <> @Deleted AND r.MarkedForDelete = 0
					AND r.LeftMargin <= b_BlogComment.LeftMargin)
			ELSE 0 END
	WHERE PostId = @PostId

	RETURN 0
END
GO
