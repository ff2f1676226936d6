CREATE TABLE [Customers] (
  [Id] INTEGER NOT NULL PRIMARY KEY,
  [Name] NVARCHAR(100) NOT NULL,
  [City] NVARCHAR(50) NULL
)
GO
CREATE TABLE [Orders] (
  [Id] INTEGER NOT NULL PRIMARY KEY,
  [CustomerId] INTEGER NOT NULL REFERENCES [Customers] ([Id]),
  [Amount] DECIMAL(10, 2) NOT NULL
)
GO
CREATE INDEX [IX_Orders_CustomerId] ON [Orders] ([CustomerId])
GO
CREATE VIEW [CustomerTotals] AS
SELECT c.[Name], SUM(o.[Amount]) AS [Total]
FROM [Customers] c JOIN [Orders] o ON o.[CustomerId] = c.[Id]
GROUP BY c.[Name]
GO
