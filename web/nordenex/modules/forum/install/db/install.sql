-- Forum module schema: categories, forums and their sites, topics, posts, forum users, and the
-- procedures that keep their counters in step. Run by BXModuleInstaller.InstallDB; batches are
-- separated by GO lines.

CREATE TABLE [dbo].[b_ForumCategory] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Sort] int NOT NULL DEFAULT (10),
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumCategory] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_Forum] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Active] bit NOT NULL DEFAULT (1),
	[DateCreate] datetime NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Description] nvarchar(255) NULL,
	[CategoryId] int NOT NULL DEFAULT (0),
	[Sort] int NOT NULL DEFAULT (10),
	[Topics] int NOT NULL DEFAULT (0),
	[QueuedTopics] int NOT NULL DEFAULT (0),
	[Replies] int NOT NULL DEFAULT (0),
	[QueuedReplies] int NOT NULL DEFAULT (0),
	[Code] nvarchar(255) NULL,
	[XmlId] varchar(255) NULL,
	[AllowBBCode] bit NOT NULL DEFAULT (1),
	[AllowSmiles] bit NOT NULL DEFAULT (1),
	[LastPostId] bigint NOT NULL DEFAULT (0),
	[LastPostDate] datetime NULL,
	[LastPosterId] int NOT NULL DEFAULT (0),
	[LastPosterName] nvarchar(256) NULL,
	[IndexContent] bit NOT NULL DEFAULT (1),
	CONSTRAINT [PK_b_Forum] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Forum_Category] ON [dbo].[b_Forum] ([CategoryId])
GO

CREATE TABLE [dbo].[b_ForumInSite] (
	[ForumId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	CONSTRAINT [PK_b_ForumInSite] PRIMARY KEY CLUSTERED ([ForumId], [SiteId])
)
GO

CREATE TABLE [dbo].[b_ForumTopic] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ForumId] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Description] nvarchar(255) NULL,
	[Replies] int NOT NULL DEFAULT (0),
	[QueuedReplies] int NOT NULL DEFAULT (0),
	[Views] bigint NOT NULL DEFAULT (0),
	[DateCreate] datetime NOT NULL,
	[AuthorId] int NOT NULL DEFAULT (0),
	[AuthorName] nvarchar(256) NOT NULL,
	[Closed] bit NOT NULL DEFAULT (0),
	[Approved] bit NOT NULL DEFAULT (1),
	[StickyIndex] int NOT NULL DEFAULT (0),
	[MovedTo] int NOT NULL DEFAULT (0),
	[FirstPostId] bigint NOT NULL DEFAULT (0),
	[LastPostId] bigint NOT NULL DEFAULT (0),
	[LastPostDate] datetime NULL,
	[LastPosterId] int NOT NULL DEFAULT (0),
	[LastPosterName] nvarchar(255) NULL,
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumTopic] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_ForumTopic_Forum] ON [dbo].[b_ForumTopic] ([ForumId])
GO

CREATE NONCLUSTERED INDEX [IX_b_ForumTopic_MovedTo] ON [dbo].[b_ForumTopic] ([MovedTo])
GO

CREATE TABLE [dbo].[b_ForumPost] (
	[ID] bigint IDENTITY(1,1) NOT NULL,
	[TopicId] int NOT NULL,
	[ForumId] int NOT NULL,
	[AuthorId] int NOT NULL DEFAULT (0),
	[ParentPostId] bigint NOT NULL DEFAULT (0),
	[AuthorName] nvarchar(256) NOT NULL,
	[AuthorEmail] nvarchar(256) NULL,
	[AuthorIp] varchar(255) NULL,
	[Post] nvarchar(max) NOT NULL,
	[Approved] bit NOT NULL DEFAULT (1),
	[DateCreate] datetime NOT NULL,
	[AllowSmiles] bit NOT NULL DEFAULT (1),
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumPost] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_ForumPost_Topic] ON [dbo].[b_ForumPost] ([TopicId])
GO

CREATE NONCLUSTERED INDEX [IX_b_ForumPost_Forum] ON [dbo].[b_ForumPost] ([ForumId])
GO

CREATE NONCLUSTERED INDEX [IX_b_ForumPost_Author] ON [dbo].[b_ForumPost] ([AuthorId])
GO

CREATE TABLE [dbo].[b_ForumUser] (
	[ID] int NOT NULL,
	[Posts] int NOT NULL DEFAULT (0),
	[Signature] nvarchar(400) NULL,
	CONSTRAINT [PK_b_ForumUser] PRIMARY KEY CLUSTERED ([ID])
)
GO

-- Recounts a topic from its posts: the approved replies (every approved post but the first), the
-- replies waiting for approval, and the last approved post.
CREATE PROCEDURE [dbo].[Forum_SynchronizeTopic]
	@TopicId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @LastPostId bigint
	DECLARE @LastPostDate datetime
	DECLARE @LastPosterId int
	DECLARE @LastPosterName nvarchar(256)

	SELECT TOP 1 @LastPostId = ID, @LastPostDate = DateCreate, @LastPosterId = AuthorId, @LastPosterName = AuthorName
	FROM b_ForumPost
	WHERE TopicId = @TopicId AND Approved = 1
	ORDER BY ID DESC

	UPDATE b_ForumTopic SET
		Replies = (SELECT COUNT(*) FROM b_ForumPost P WHERE P.TopicId = @TopicId AND P.Approved = 1 AND P.ID <> b_ForumTopic.FirstPostId),
		QueuedReplies = (SELECT COUNT(*) FROM b_ForumPost P WHERE P.TopicId = @TopicId AND P.Approved = 0 AND P.ID <> b_ForumTopic.FirstPostId),
		LastPostId = ISNULL(@LastPostId, 0),
		LastPostDate = @LastPostDate,
		LastPosterId = ISNULL(@LastPosterId, 0),
		LastPosterName = @LastPosterName
	WHERE ID = @TopicId
END
GO

-- Recounts a forum from its topics and posts: the approved topics and those waiting for approval,
-- the approved replies in approved topics and the replies waiting for approval, and the last
-- approved post in an approved topic.
CREATE PROCEDURE [dbo].[Forum_SynchronizeForum]
	@ForumId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @LastPostId bigint
	DECLARE @LastPostDate datetime
	DECLARE @LastPosterId int
	DECLARE @LastPosterName nvarchar(256)

	SELECT TOP 1 @LastPostId = P.ID, @LastPostDate = P.DateCreate, @LastPosterId = P.AuthorId, @LastPosterName = P.AuthorName
	FROM b_ForumPost P
		INNER JOIN b_ForumTopic T ON T.ID = P.TopicId
	WHERE P.ForumId = @ForumId AND P.Approved = 1 AND T.Approved = 1
	ORDER BY P.ID DESC

	UPDATE b_Forum SET
		Topics = (SELECT COUNT(*) FROM b_ForumTopic T WHERE T.ForumId = @ForumId AND T.Approved = 1),
		QueuedTopics = (SELECT COUNT(*) FROM b_ForumTopic T WHERE T.ForumId = @ForumId AND T.Approved = 0),
		Replies = (SELECT COUNT(*) FROM b_ForumPost P INNER JOIN b_ForumTopic T ON T.ID = P.TopicId
			WHERE P.ForumId = @ForumId AND P.Approved = 1 AND T.Approved = 1 AND P.ID <> T.FirstPostId),
		QueuedReplies = (SELECT COUNT(*) FROM b_ForumPost P INNER JOIN b_ForumTopic T ON T.ID = P.TopicId
			WHERE P.ForumId = @ForumId AND P.Approved = 0 AND P.ID <> T.FirstPostId),
		LastPostId = ISNULL(@LastPostId, 0),
		LastPostDate = @LastPostDate,
		LastPosterId = ISNULL(@LastPosterId, 0),
		LastPosterName = @LastPosterName
	WHERE ID = @ForumId
END
GO

-- Recounts the posts of the users of @UsersId (a comma list of user ids): their approved posts in
-- active forums. A user of b_Users without a forum profile gets one.
CREATE PROCEDURE [dbo].[Forum_SynchronizeUser]
	@UsersId varchar(max)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @List varchar(max)
	DECLARE @Pos int
	DECLARE @Item varchar(20)
	DECLARE @Users TABLE (UserId int NOT NULL)

	SET @List = @UsersId + ','
	SET @Pos = CHARINDEX(',', @List)
	WHILE @Pos > 0
	BEGIN
		SET @Item = LTRIM(RTRIM(SUBSTRING(@List, 1, @Pos - 1)))
		IF @Item <> ''
			INSERT INTO @Users (UserId) VALUES (CAST(@Item AS int))
		SET @List = SUBSTRING(@List, @Pos + 1, LEN(@List))
		SET @Pos = CHARINDEX(',', @List)
	END

	INSERT INTO b_ForumUser (ID, Posts)
		SELECT DISTINCT U.ID, 0
		FROM @Users L
			INNER JOIN b_Users U ON U.ID = L.UserId
		WHERE NOT EXISTS (SELECT ID FROM b_ForumUser WHERE ID = L.UserId)

	UPDATE b_ForumUser SET
		Posts = (SELECT COUNT(*) FROM b_ForumPost P INNER JOIN b_Forum F ON F.ID = P.ForumId
			WHERE P.AuthorId = b_ForumUser.ID AND P.Approved = 1 AND F.Active = 1)
	WHERE ID IN (SELECT UserId FROM @Users)
END
GO
