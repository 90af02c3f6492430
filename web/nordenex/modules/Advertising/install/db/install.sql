-- Advertising module schema: spaces, banners with their site, role, URL and week schedule limits,
-- and the procedures that pick the banners to show and count their shows and clicks.
-- Run by BXModuleInstaller.InstallDB in one transaction; batches are separated by GO lines.

CREATE TABLE [dbo].[b_AdvSpace] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Description] nvarchar(2048) NULL,
	[Code] nvarchar(256) NOT NULL DEFAULT (N''),
	[Active] bit NOT NULL DEFAULT (1),
	[DateCreated] datetime NOT NULL DEFAULT (GETDATE()),
	[DateLastModified] datetime NOT NULL DEFAULT (GETDATE()),
	[AuthorId] int NOT NULL,
	[LastModificationAuthorId] int NOT NULL,
	[Sort] int NOT NULL DEFAULT (10),
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_AdvSpace] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvSpace_Code] ON [dbo].[b_AdvSpace] ([Code])
GO

CREATE TABLE [dbo].[b_AdvBanner] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Description] nvarchar(2048) NULL,
	[Code] nvarchar(256) NOT NULL DEFAULT (N''),
	[Active] bit NOT NULL DEFAULT (1),
	[DateCreated] datetime NOT NULL DEFAULT (GETDATE()),
	[DateLastModified] datetime NOT NULL DEFAULT (GETDATE()),
	[AuthorId] int NOT NULL,
	[LastModificationAuthorId] int NOT NULL,
	[DateOfRotationStart] datetime NULL,
	[DateOfRotationFinish] datetime NULL,
	[SpaceId] int NOT NULL,
	[Weight] int NOT NULL,
	[ContentType] tinyint NOT NULL,
	[ContentFileId] int NULL,
	[LinkUrl] nvarchar(2048) NULL,
	[LinkTarget] nvarchar(64) NULL,
	[ToolTip] nvarchar(512) NULL,
	[FlashWMode] nvarchar(128) NULL,
	[FlashDynamicCreation] bit NULL,
	[FlashVersion] nvarchar(128) NULL,
	[FlashAltImageFileId] int NULL,
	[FlashUseCustomUrl] bit NULL,
	[TextContentType] tinyint NULL,
	[TextContent] nvarchar(4000) NULL,
	[Status] tinyint NOT NULL DEFAULT (2),
	[NotifyStatusChange] bit NOT NULL DEFAULT (0),
	[EnableFixedRotation] bit NOT NULL DEFAULT (0),
	[EnableUniformRotationVelocity] bit NOT NULL DEFAULT (0),
	[MaxVisitorCount] int NOT NULL DEFAULT (0),
	[MaxDisplayCount] int NOT NULL DEFAULT (0),
	[MaxDisplayCountPerVisitor] int NOT NULL DEFAULT (0),
	[EnableRedirectionCount] bit NOT NULL DEFAULT (0),
	[MaxRedirectionCount] int NOT NULL DEFAULT (0),
	[EnableRotationForVisitorRoles] bit NOT NULL DEFAULT (0),
	[DisplayCount] int NOT NULL DEFAULT (0),
	[VisitorCount] int NOT NULL DEFAULT (0),
	[RedirectionCount] int NOT NULL DEFAULT (0),
	[DateOfFirstDisplay] datetime NULL,
	[DateOfLastDisplay] datetime NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_AdvBanner] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvBanner_Space] ON [dbo].[b_AdvBanner] ([SpaceId])
GO

CREATE TABLE [dbo].[b_AdvBannerInSite] (
	[BannerId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvBannerInSite_Banner] ON [dbo].[b_AdvBannerInSite] ([BannerId])
GO

CREATE TABLE [dbo].[b_AdvBannerInRole] (
	[BannerId] int NOT NULL,
	[RoleId] int NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvBannerInRole_Banner] ON [dbo].[b_AdvBannerInRole] ([BannerId])
GO

CREATE TABLE [dbo].[b_AdvBannerUrlTemplate] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BannerId] int NOT NULL,
	[IsPermitted] bit NOT NULL DEFAULT (1),
	[UrlTemplate] nvarchar(2048) NOT NULL,
	CONSTRAINT [PK_b_AdvBannerUrlTemplate] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvBannerUrlTemplate_Banner] ON [dbo].[b_AdvBannerUrlTemplate] ([BannerId])
GO

CREATE TABLE [dbo].[b_AdvBannerWeekScheduleHourSpan] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BannerId] int NOT NULL,
	[FromHourOfWeek] tinyint NOT NULL,
	[TillHourOfWeek] tinyint NOT NULL,
	CONSTRAINT [PK_b_AdvBannerWeekScheduleHourSpan] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_AdvBannerWeekScheduleHourSpan_Banner] ON [dbo].[b_AdvBannerWeekScheduleHourSpan] ([BannerId])
GO

-- The banners that may be shown now, one row each, read by ordinal: ID, SpaceId, the space's Code,
-- Weight, EnableUniformRotationVelocity, DateOfRotationStart, DateOfRotationFinish,
-- DateOfFirstDisplay, DisplayCount, MaxDisplayCount. A banner qualifies when it and its space are
-- active; it is in rotation on the day of @DateTime (the rule of BXAdvertisingBanner.IsInRotation);
-- the visitor has been shown it fewer than MaxDisplayCountPerVisitor times (the counts of
-- @DisplayedItemsXml, <item id="" count=""/> each); it is linked to @SiteId or to no site; to a role
-- of @UserId when EnableRotationForVisitorRoles is set; it has an hour span holding @HourOfWeek
-- (from inclusive, till exclusive) or none; and @Url matches one of its permitting URL templates, if
-- it has any, and none of its denying ones. A template matches the URL with its query string, or,
-- when it has no query string, the URL's path; * in a template stands for any text.
CREATE PROCEDURE [dbo].[Adv_GetBanners]
	@UserId int,
	@SiteId varchar(50),
	@Url nvarchar(2048),
	@DisplayedItemsXml xml = NULL,
	@DateTime datetime,
	@HourOfWeek tinyint
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Date datetime
	DECLARE @Path nvarchar(2048)
	DECLARE @Added int
	DECLARE @Displayed TABLE (BannerId int NOT NULL, DisplayCount int NOT NULL)
	DECLARE @Roles TABLE (RoleID int NOT NULL)
	DECLARE @Templates TABLE (BannerId int NOT NULL, IsPermitted bit NOT NULL, Matched bit NOT NULL)

	SET @Date = CONVERT(datetime, CONVERT(varchar(8), @DateTime, 112), 112)
	SET @Url = ISNULL(@Url, N'')
	SET @Path = @Url
	IF CHARINDEX(N'?', @Url) > 0
		SET @Path = LEFT(@Url, CHARINDEX(N'?', @Url) - 1)

	IF @DisplayedItemsXml IS NOT NULL
		INSERT INTO @Displayed (BannerId, DisplayCount)
			SELECT T.c.value('@id', 'int'), T.c.value('@count', 'int')
			FROM @DisplayedItemsXml.nodes('/item') AS T(c)

	-- The user's roles as Roles_GetUserRoles finds them: his memberships in force, role 2 (everyone)
	-- and role 3 (users signed in), and the sub-roles of all of them.
	INSERT INTO @Roles (RoleID)
		SELECT uir.RoleID FROM b_UsersInRoles uir
		WHERE uir.UserID = @UserId
			AND (uir.ActiveFrom IS NULL OR uir.ActiveFrom <= @DateTime)
			AND (uir.ActiveTo IS NULL OR uir.ActiveTo >= @DateTime)

	INSERT INTO @Roles (RoleID)
		SELECT r.ID FROM b_Roles r
		WHERE (r.ID = 2 OR (r.ID = 3 AND @UserId > 0))
			AND NOT EXISTS (SELECT 1 FROM @Roles x WHERE x.RoleID = r.ID)

	SET @Added = 1
	WHILE @Added > 0
	BEGIN
		INSERT INTO @Roles (RoleID)
			SELECT DISTINCT rir.SubRoleID
			FROM b_RolesInRoles rir
				INNER JOIN @Roles t ON t.RoleID = rir.RoleID
			WHERE NOT EXISTS (SELECT 1 FROM @Roles x WHERE x.RoleID = rir.SubRoleID)
		SET @Added = @@ROWCOUNT
	END

	-- A template becomes a LIKE pattern: its own [, % and _ are taken literally, * is any text.
	INSERT INTO @Templates (BannerId, IsPermitted, Matched)
		SELECT p.BannerId, p.IsPermitted,
			CASE WHEN @Url LIKE p.Pattern OR (CHARINDEX(N'?', p.UrlTemplate) = 0 AND @Path LIKE p.Pattern) THEN 1 ELSE 0 END
		FROM (SELECT ut.BannerId, ut.IsPermitted, ut.UrlTemplate,
				REPLACE(REPLACE(REPLACE(REPLACE(ut.UrlTemplate, N'[', N'[[]'), N'%', N'[%]'), N'_', N'[_]'), N'*', N'%') AS Pattern
			FROM b_AdvBannerUrlTemplate ut) p

	SELECT b.ID, b.SpaceId, s.Code, b.Weight, b.EnableUniformRotationVelocity, b.DateOfRotationStart,
		b.DateOfRotationFinish, b.DateOfFirstDisplay, b.DisplayCount, b.MaxDisplayCount
	FROM b_AdvBanner b
		INNER JOIN b_AdvSpace s ON s.ID = b.SpaceId
	WHERE b.Active = 1 AND s.Active = 1
		AND (b.DateOfRotationStart IS NULL OR b.DateOfRotationStart <= @Date)
		AND (b.DateOfRotationFinish IS NULL OR b.DateOfRotationFinish > @Date)
		AND (b.EnableRedirectionCount = 0 OR b.MaxRedirectionCount <= 0 OR b.MaxRedirectionCount > b.RedirectionCount)
		AND (b.EnableFixedRotation = 0
			OR ((b.MaxDisplayCount <= 0 OR b.MaxDisplayCount > b.DisplayCount) AND (b.MaxVisitorCount <= 0 OR b.MaxVisitorCount > b.VisitorCount)))
		AND (b.MaxDisplayCountPerVisitor <= 0
			OR NOT EXISTS (SELECT 1 FROM @Displayed d WHERE d.BannerId = b.ID AND d.DisplayCount >= b.MaxDisplayCountPerVisitor))
		AND (NOT EXISTS (SELECT 1 FROM b_AdvBannerInSite bs WHERE bs.BannerId = b.ID)
			OR EXISTS (SELECT 1 FROM b_AdvBannerInSite bs WHERE bs.BannerId = b.ID AND bs.SiteId = @SiteId))
		AND (b.EnableRotationForVisitorRoles = 0
			OR EXISTS (SELECT 1 FROM b_AdvBannerInRole br
					INNER JOIN @Roles ur ON ur.RoleID = br.RoleId
					INNER JOIN b_Roles r ON r.ID = br.RoleId
				WHERE br.BannerId = b.ID AND r.Active = 1))
		AND (NOT EXISTS (SELECT 1 FROM b_AdvBannerWeekScheduleHourSpan hs WHERE hs.BannerId = b.ID)
			OR EXISTS (SELECT 1 FROM b_AdvBannerWeekScheduleHourSpan hs
				WHERE hs.BannerId = b.ID AND hs.FromHourOfWeek <= @HourOfWeek AND hs.TillHourOfWeek > @HourOfWeek))
		AND (NOT EXISTS (SELECT 1 FROM @Templates t WHERE t.BannerId = b.ID AND t.IsPermitted = 1)
			OR EXISTS (SELECT 1 FROM @Templates t WHERE t.BannerId = b.ID AND t.IsPermitted = 1 AND t.Matched = 1))
		AND NOT EXISTS (SELECT 1 FROM @Templates t WHERE t.BannerId = b.ID AND t.IsPermitted = 0 AND t.Matched = 1)
	ORDER BY b.ID
END
GO

-- Counts shows: each <item id="" incrementedTotalCount="" isNew=""/> of @DisplayedItemsXml adds
-- incrementedTotalCount to the banner's DisplayCount and isNew (1 for a visitor shown it the first
-- time) to its VisitorCount; DateOfFirstDisplay is set once, DateOfLastDisplay each time.
CREATE PROCEDURE [dbo].[Adv_ProcessDisplay]
	@DisplayedItemsXml xml,
	@Datetime datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Items TABLE (BannerId int NOT NULL, IncrementedTotalCount int NOT NULL, IsNew int NOT NULL)

	INSERT INTO @Items (BannerId, IncrementedTotalCount, IsNew)
		SELECT T.c.value('@id', 'int'), T.c.value('@incrementedTotalCount', 'int'), T.c.value('@isNew', 'int')
		FROM @DisplayedItemsXml.nodes('/item') AS T(c)

	UPDATE b_AdvBanner SET
		DisplayCount = DisplayCount + (SELECT SUM(i.IncrementedTotalCount) FROM @Items i WHERE i.BannerId = b_AdvBanner.ID),
		VisitorCount = VisitorCount + (SELECT SUM(i.IsNew) FROM @Items i WHERE i.BannerId = b_AdvBanner.ID),
		DateOfFirstDisplay = ISNULL(DateOfFirstDisplay, @Datetime),
		DateOfLastDisplay = @Datetime
	WHERE ID IN (SELECT BannerId FROM @Items)
END
GO

-- Counts a click on the banner and answers the URL it leads to.
CREATE PROCEDURE [dbo].[Adv_ProcessClientRedirection]
	@BannerId int
AS
BEGIN
	SET NOCOUNT ON

	UPDATE b_AdvBanner SET RedirectionCount = RedirectionCount + 1 WHERE ID = @BannerId

	SELECT LinkUrl FROM b_AdvBanner WHERE ID = @BannerId
END
GO
