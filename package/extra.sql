CREATE TABLE [DeployLog] (
  [Step] NVARCHAR(50) NOT NULL,
  [Note] NVARCHAR(200) NULL
)
GO
INSERT INTO [DeployLog] ([Step], [Note]) VALUES ('After', 'Sample package deployed')
GO
