-- Removes the Blog module's procedures and tables. Run by BXBlogModuleInstaller.UninstallDB after it
-- has deleted the module's operations; batches are separated by GO lines.

DROP PROCEDURE [dbo].[BlogComment_SynchronizeNestedSets]
GO

DROP PROCEDURE [dbo].[BlogCategory_DeleteBlogInCategory]
GO

DROP PROCEDURE [dbo].[BlogUser_Synchronize]
GO

DROP PROCEDURE [dbo].[BlogPost_SynchronizePost]
GO

DROP PROCEDURE [dbo].[Blog_SynchronizeBlog]
GO

DROP TABLE [dbo].[b_BlogComment]
GO

DROP TABLE [dbo].[b_BlogPost]
GO

DROP TABLE [dbo].[b_BlogUser]
GO

DROP TABLE [dbo].[b_BlogCategoryInSite]
GO

DROP TABLE [dbo].[b_BlogInCategory]
GO

DROP TABLE [dbo].[b_BlogCategory]
GO

DROP TABLE [dbo].[b_Blog]
GO
