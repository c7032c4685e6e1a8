-- System tables of captions for SQL Server.
IF OBJECT_ID(N'Sys_TableInfo', N'U') IS NULL
CREATE TABLE [Sys_TableInfo] (
  [Table_Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
  [TableName] NVARCHAR(100) NOT NULL,
  [ColumnCNName] NVARCHAR(100) NULL
);

IF OBJECT_ID(N'Sys_TableColumn', N'U') IS NULL
CREATE TABLE [Sys_TableColumn] (
  [ColumnId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
  [TableName] NVARCHAR(100) NOT NULL,
  [ColumnName] NVARCHAR(100) NOT NULL,
  [ColumnCnName] NVARCHAR(100) NULL
);
