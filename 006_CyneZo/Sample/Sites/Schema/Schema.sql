CREATE TABLE [dbo].[Sites]([nID] [int] NOT NULL, [tName] [nvarchar](max) NULL, [tCity] [nvarchar](50) NULL)
