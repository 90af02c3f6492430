-- Information blocks module schema: types with their names per language, blocks and their sites,
-- sections (a tree by parent section and nested-set margins), elements and their links to sections,
-- and the operations the module checks. Run by BXModuleInstaller.InstallDB; batches are separated
-- by GO lines.

CREATE TABLE [dbo].[b_IBlockType] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] varchar(255) NOT NULL,
	[HaveSections] char(1) NOT NULL DEFAULT ('Y'),
	[Sort] int NOT NULL DEFAULT (50),
	CONSTRAINT [PK_b_IBlockType] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE TABLE [dbo].[b_IBlockTypeLang] (
	[TypeId] int NOT NULL,
	[LanguageId] varchar(2) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[SectionName] nvarchar(255) NULL,
	[ElementName] nvarchar(255) NULL,
	CONSTRAINT [PK_b_IBlockTypeLang] PRIMARY KEY CLUSTERED ([TypeId], [LanguageId])
)
GO

-- UpdateDate and CreateDate are not written by the old manager's INSERT: the defaults set them.
CREATE TABLE [dbo].[b_IBlock] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[TypeId] int NOT NULL,
	[UpdateDate] datetime NULL DEFAULT (GETDATE()),
	[CreateDate] datetime NULL DEFAULT (GETDATE()),
	[Code] nvarchar(128) NULL,
	[Name] nvarchar(255) NOT NULL,
	[Active] char(1) NOT NULL DEFAULT ('Y'),
	[Sort] int NOT NULL DEFAULT (50),
	[ImageId] int NULL,
	[Description] nvarchar(max) NULL,
	[DescriptionType] char(1) NOT NULL DEFAULT ('T'),
	[XmlId] varchar(255) NULL,
	[SectionsName] nvarchar(255) NULL,
	[SectionName] nvarchar(255) NULL,
	[ElementsName] nvarchar(255) NULL,
	[ElementName] nvarchar(255) NULL,
	[IndexContent] char(1) NULL,
	[XmlCaptionsInfo] xml NULL,
	CONSTRAINT [PK_b_IBlock] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlock_Type] ON [dbo].[b_IBlock] ([TypeId])
GO

CREATE TABLE [dbo].[b_IBlockInSite] (
	[IBlockId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockInSite_IBlock] ON [dbo].[b_IBlockInSite] ([IBlockId], [SiteId])
GO

-- SectionId is the parent section (NULL at the top); LeftMargin, RightMargin and DepthLevel place
-- the section in its block's tree.
CREATE TABLE [dbo].[b_IBlockSection] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[IBlockId] int NOT NULL,
	[SectionId] int NULL,
	[Active] char(1) NOT NULL DEFAULT ('Y'),
	[ActiveGlobal] char(1) NOT NULL DEFAULT ('Y'),
	[Sort] int NOT NULL DEFAULT (50),
	[Name] nvarchar(255) NOT NULL,
	[Code] varchar(255) NULL,
	[XmlId] varchar(255) NULL,
	[LeftMargin] int NULL,
	[RightMargin] int NULL,
	[DepthLevel] int NULL,
	CONSTRAINT [PK_b_IBlockSection] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockSection_Tree] ON [dbo].[b_IBlockSection] ([IBlockId], [LeftMargin], [RightMargin])
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockSection_Parent] ON [dbo].[b_IBlockSection] ([SectionId])
GO

CREATE TABLE [dbo].[b_IBlockElement] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UpdateDate] datetime NULL DEFAULT (GETDATE()),
	[CreateDate] datetime NULL DEFAULT (GETDATE()),
	[ModifiedBy] int NULL,
	[CreatedBy] int NULL,
	[IBlockId] int NOT NULL,
	[Active] char(1) NOT NULL DEFAULT ('Y'),
	[ActiveFromDate] datetime NULL,
	[ActiveToDate] datetime NULL,
	[Sort] int NOT NULL DEFAULT (50),
	[Name] nvarchar(255) NOT NULL,
	[PreviewImageId] int NULL,
	[PreviewText] nvarchar(max) NULL,
	[PreviewTextType] char(1) NOT NULL DEFAULT ('T'),
	[DetailImageId] int NULL,
	[DetailText] nvarchar(max) NULL,
	[DetailTextType] char(1) NOT NULL DEFAULT ('T'),
	[XmlId] varchar(255) NULL,
	[Code] varchar(255) NULL,
	CONSTRAINT [PK_b_IBlockElement] PRIMARY KEY CLUSTERED ([ID])
)
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockElement_IBlock] ON [dbo].[b_IBlockElement] ([IBlockId], [Active])
GO

CREATE TABLE [dbo].[b_IBlockElementInSection] (
	[SectionId] int NOT NULL,
	[ElementId] int NOT NULL
)
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockElementInSection_Element] ON [dbo].[b_IBlockElementInSection] ([ElementId], [SectionId])
GO

CREATE NONCLUSTERED INDEX [IX_b_IBlockElementInSection_Section] ON [dbo].[b_IBlockElementInSection] ([SectionId])
GO

-- Operations checked through BXPrincipal (BXIBlock.Operations); granted per block with the
-- block id as the external id.
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'IBlockRead', N'iblockread', NULL, N'iblock', N'Read information blocks on the public pages.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'IBlockView', N'iblockview', NULL, N'iblock', N'View information blocks in the control panel.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'IBlockModifyElements', N'iblockmodifyelements', NULL, N'iblock', N'Change the elements of information blocks.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'IBlockModifyStructure', N'iblockmodifystructure', NULL, N'iblock', N'Change the sections of information blocks.')
INSERT INTO [dbo].[b_RolesOperations] ([OperationName], [LoweredOperationName], [OperationType], [ModuleId], [Comment])
VALUES (N'IBlockAdmin', N'iblockadmin', NULL, N'iblock', N'Manage information blocks and their types.')
GO
