-- Search module schema: indexed content, its sites, stems, tags and file roles, and the tag procedures.
-- Run by BXModuleInstaller.InstallDB; batches are separated by GO lines.

CREATE TABLE [dbo].[b_Search_Content] (
	[id] int IDENTITY(1,1) NOT NULL,
	[contentDate] datetime NULL,
	[moduleId] varchar(50) NOT NULL,
	[itemGroup] nvarchar(255) NOT NULL,
	[itemId] nvarchar(255) NOT NULL,
	[title] nvarchar(max) NULL,
	[body] nvarchar(max) NULL,
	[searchableContent] nvarchar(max) NULL,
	[dateFrom] datetime NULL,
	[dateTo] datetime NULL,
	[param1] nvarchar(255) NULL,
	[param2] nvarchar(255) NULL,
	[filePermission] nvarchar(450) NULL,
	[operationLoweredName] nvarchar(255) NULL,
	[operationModuleId] varchar(50) NULL,
	[operationExternalId] nvarchar(255) NULL,
	CONSTRAINT [PK_b_Search_Content] PRIMARY KEY CLUSTERED ([id])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Search_Content_Item] ON [dbo].[b_Search_Content] ([moduleId], [itemGroup], [itemId])
GO

CREATE TABLE [dbo].[b_Search_ContentSites] (
	[contentId] int NOT NULL,
	[siteId] varchar(50) NOT NULL,
	CONSTRAINT [PK_b_Search_ContentSites] PRIMARY KEY CLUSTERED ([contentId], [siteId])
)
GO

CREATE TABLE [dbo].[b_Search_ContentStemIndex] (
	[contentId] int NOT NULL,
	[languageId] char(2) NOT NULL,
	[stem] nvarchar(255) NOT NULL,
	[weight] int NOT NULL DEFAULT (1),
	CONSTRAINT [PK_b_Search_ContentStemIndex] PRIMARY KEY CLUSTERED ([contentId], [languageId], [stem])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Search_ContentStemIndex_Stem] ON [dbo].[b_Search_ContentStemIndex] ([languageId], [stem])
GO

CREATE TABLE [dbo].[b_Search_Tags] (
	[id] int IDENTITY(1,1) NOT NULL,
	[nameLower] nvarchar(64) NOT NULL,
	[status] int NOT NULL DEFAULT (0),
	CONSTRAINT [PK_b_Search_Tags] PRIMARY KEY CLUSTERED ([id])
)
GO

CREATE UNIQUE NONCLUSTERED INDEX [IX_b_Search_Tags_Name] ON [dbo].[b_Search_Tags] ([nameLower])
GO

CREATE TABLE [dbo].[b_Search_ContentTags] (
	[contentId] int NOT NULL,
	[tagId] int NOT NULL,
	CONSTRAINT [PK_b_Search_ContentTags] PRIMARY KEY CLUSTERED ([contentId], [tagId])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_Search_ContentTags_Tag] ON [dbo].[b_Search_ContentTags] ([tagId])
GO

CREATE TABLE [dbo].[b_Search_ContentFileRoles] (
	[contentId] int NOT NULL,
	[roleId] int NOT NULL,
	CONSTRAINT [PK_b_Search_ContentFileRoles] PRIMARY KEY CLUSTERED ([contentId], [roleId])
)
GO

-- The id of the tag of that name, creating it with the status given when there is none.
CREATE PROCEDURE [dbo].[Search_CreateTag]
	@nameLower nvarchar(64),
	@status int,
	@id int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @id = NULL

	SELECT @id = id FROM b_Search_Tags WHERE nameLower = @nameLower

	IF @id IS NULL
	BEGIN
		INSERT INTO b_Search_Tags (nameLower, status) VALUES (@nameLower, @status)
		SET @id = @@IDENTITY
	END
END
GO

-- The stored tags among <tags><t>name</t>...</tags> whose status is below @minStatus.
CREATE PROCEDURE [dbo].[Search_GetInvalidTags]
	@minStatus int,
	@tags xml
AS
BEGIN
	SET NOCOUNT ON

	SELECT stag.id AS Id, stag.nameLower AS Name, stag.status AS Status
	FROM b_Search_Tags stag
	WHERE stag.status < @minStatus
		AND stag.nameLower IN (SELECT t.c.value('.', 'nvarchar(64)') FROM @tags.nodes('/tags/t') AS t(c))
END
GO
