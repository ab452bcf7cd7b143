INSERT [dbo].[Sites] ([nID], [tName], [tCity]) VALUES (1, N'North Campus', N'Springfield')
INSERT [dbo].[Sites] ([nID], [tName], [tCity]) VALUES (2, N'South Campus', N'Springfield')
INSERT [dbo].[Sites] ([nID], [tName], [tCity]) VALUES (3, N'Lab', N'Shelbyville')
