INSERT INTO [Customers] ([Id], [Name], [City]) VALUES
  (1, 'Alice', 'Lisbon'),
  (2, 'Bob', 'Porto'),
  (3, 'Carol', NULL)
GO
INSERT INTO [Orders] ([Id], [CustomerId], [Amount]) VALUES
  (1, 1, 10.50),
  (2, 1, 4.25),
  (3, 2, 7.00)
GO
