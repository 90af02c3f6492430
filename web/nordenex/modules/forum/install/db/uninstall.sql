-- Removes the Forum module schema. Run by BXModuleInstaller.UninstallDB.

DROP PROCEDURE [dbo].[Forum_SynchronizeUser]
GO

DROP PROCEDURE [dbo].[Forum_SynchronizeForum]
GO

DROP PROCEDURE [dbo].[Forum_SynchronizeTopic]
GO

DROP TABLE [dbo].[b_ForumUser]
GO

DROP TABLE [dbo].[b_ForumPost]
GO

DROP TABLE [dbo].[b_ForumTopic]
GO

DROP TABLE [dbo].[b_ForumInSite]
GO

DROP TABLE [dbo].[b_Forum]
GO

DROP TABLE [dbo].[b_ForumCategory]
GO
