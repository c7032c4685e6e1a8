/*
 * Creates, reads, alters and drops SQL Server tables in the connection's default schema
 * (SCHEMA_NAME()), sending hand-built DDL and catalog queries straight over the context's
 * DbConnection. Every public method opens the connection only when it finds it closed, and closes
 * it only in that case, so the update path can call the structure reader on a connection it
 * already opened. Identifiers are spliced in through QuoteName, and values go in as command
 * parameters. The structure reader normalizes lengths, defaults and key flags into the shape the
 * type and default builders take, so updates can compare each requested column with its stored one
 * and apply only the differences.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using TorveLix.Builder.IServices;
using TorveLix.Core.EFDbContext;

namespace TorveLix.Builder.Services
{
    /// <summary>
    /// SQL Server 表管理实现。
    /// 负责 SQL Server 当前架构（SCHEMA_NAME()）中的表存在性检查、建表、读取结构、改表与删表。
    /// 列注释保存为扩展属性 MS_Description。
    /// </summary>
    public class SqlServerTableProvider : ITableDatabaseProvider
    {
        /// <summary>
        /// The context whose DbConnection carries every command here; EF change tracking is not
        /// involved, and each method leaves the connection state as it found it.
        /// </summary>
        private readonly BaseDbContext _context;

        /// <summary>
        /// 构造函数，注入数据库上下文。
        /// </summary>
        public SqlServerTableProvider(BaseDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// 检查 SQL Server 表是否存在（当前架构中的基表）。
        /// </summary>
        public async Task<bool> TableExistsAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            // Records whether this call opened the connection; the finally block closes it only in
            // that case, so a connection the caller already holds open stays open.
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // Counts base tables only, so a view of the same name does not count; the name is
                // a parameter and is compared under the database collation.
                using var cmd = CreateCommand(conn, @"SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = SCHEMA_NAME() AND TABLE_TYPE = 'BASE TABLE' AND TABLE_NAME = @tableName;",
                    ("@tableName", tableName));
                var count = await cmd.ExecuteScalarAsync();
                // COUNT(*) comes back as a boxed int; any count above zero means the table exists.
                return Convert.ToInt32(count) > 0;
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// 根据字段定义在 SQL Server 中创建表。
        /// </summary>
        public async Task CreateTableAsync(CreateTableRequest request)
        {
            await CreateTableSqlServerAsync(request);
        }

        /// <summary>
        /// 获取当前架构中的所有表名。
        /// </summary>
        public async Task<List<string>> GetAllTablesAsync()
        {
            var tables = new List<string>();
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = CreateCommand(conn, @"
                SELECT TABLE_NAME
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = SCHEMA_NAME() AND TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_NAME;");
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    tables.Add(reader.GetString(0));

                return tables;
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// 获取 SQL Server 表结构信息。
        /// </summary>
        public async Task<TableInfoDto> GetTableInfoAsync(string tableName)
        {
            return await GetTableInfoSqlServerAsync(tableName);
        }

        /// <summary>
        /// 更新 SQL Server 表结构。
        /// </summary>
        public async Task UpdateTableAsync(UpdateTableRequest request)
        {
            await UpdateTableSqlServerAsync(request);
        }

        /// <summary>
        /// 删除 SQL Server 表。
        /// </summary>
        public async Task DeleteTableAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // The name is bracket-quoted and left unqualified, so it resolves in the default
                // schema; if the table does not exist, SQL Server raises an error and it
                // propagates to the caller.
                await ExecuteAsync(conn, $"DROP TABLE {QuoteName(tableName)};");
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        // 方括号标识符，右方括号写两次
        private static string QuoteName(string name)
        {
            // Example: a]b becomes [a]]b], so a bracket inside the name cannot end the identifier;
            // a null name is treated as empty.
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Builds a command that has not been run, with named parameters; the caller owns it and
        /// must dispose it, as the using statements here do.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection conn, string sql, params (string Name, object? Value)[] parameters)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }

        private static async Task ExecuteAsync(DbConnection conn, string sql, params (string Name, object? Value)[] parameters)
        {
            using var cmd = CreateCommand(conn, sql, parameters);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 判断默认值是否整体被一对括号包住，如 ((0))、('a)b')，而 (1)+(2) 不算。
        /// </summary>
        private static bool IsWrappedInParentheses(string value)
        {
            if (value.Length < 2 || value[0] != '(' || value[^1] != ')')
                return false;

            var depth = 0;
            var inQuote = false;
            // The scan stops before the last ')' because that one is the candidate outer close;
            // reaching depth zero earlier means the first '(' closed before the end. Trace: for
            // (1)+(2), the ')' at index 2 returns false; for ((0)), depth goes 1, 2, 1 and the
            // loop ends, giving true.
            for (var i = 0; i < value.Length - 1; i++)
            {
                var ch = value[i];
                // Quotes toggle a flag so that parentheses inside string literals are ignored; a
                // doubled quote '' toggles twice and leaves the flag unchanged.
                if (ch == '\'')
                    inQuote = !inQuote;
                else if (!inQuote && ch == '(')
                    depth++;
                else if (!inQuote && ch == ')' && --depth == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 去掉 SQL Server 默认值外层的括号与引号：((0)) -> 0，('abc') -> abc，(getdate()) -> getdate()。
        /// </summary>
        private static string? NormalizeSqlServerDefault(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var d = raw.Trim();
            // Peels every outer layer: ((0)) becomes (0) and then 0, while getdate() stays as it
            // is because it does not start with '('.
            while (IsWrappedInParentheses(d))
                d = d.Substring(1, d.Length - 2).Trim();

            // Drops the Unicode prefix in either case, so N'abc' is handled like 'abc'.
            if (d.StartsWith("N'", StringComparison.OrdinalIgnoreCase))
                d = d.Substring(1);

            // Unquotes a literal and turns each doubled quote back into one: ('it''s') yields
            // it's.
            if (d.Length >= 2 && d.StartsWith("'") && d.EndsWith("'"))
                return d.Substring(1, d.Length - 2).Replace("''", "'");

            return d;
        }

        /// <summary>
        /// 根据字段默认值类型生成 SQL Server DDL 片段。
        /// </summary>
        private static string FormatDefaultForSqlServer(string? value)
        {
            // A blank value gives an empty fragment, which callers treat as no DEFAULT clause at
            // all.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            var lower = trimmed.ToLower();

            if (lower == "current_timestamp" || lower == "getdate()" || lower == "newid()")
                return $" DEFAULT {trimmed}";

            // Numbers pass unquoted; since 1 and 0 already parse here, the two branches below only
            // add something for true and false.
            if (long.TryParse(trimmed, out _) || decimal.TryParse(trimmed, out _))
                return $" DEFAULT {trimmed}";

            // BIT 列使用 1 / 0
            if (lower == "true" || lower == "1")
                return " DEFAULT 1";

            if (lower == "false" || lower == "0")
                return " DEFAULT 0";

            // Anything else becomes a Unicode literal with its quotes doubled: it's gives DEFAULT
            // N'it''s'. With NormalizeSqlServerDefault this round-trips: a stored ('abc') reads
            // back as abc and is written again as N'abc'.
            return $" DEFAULT N'{trimmed.Replace("'", "''")}'";
        }

        /// <summary>
        /// 将蓝图字段定义映射为 SQL Server 列类型。
        /// </summary>
        private static string BuildSqlServerColumnType(TableColumnDto column)
        {
            // The switch matches the lower-cased, trimmed name, so NVARCHAR and nvarchar map
            // alike; a null DataType becomes empty and falls to the default branch, where the
            // pattern rejects it.
            var type = (column.DataType ?? string.Empty).Trim();
            var lower = type.ToLower();

            switch (lower)
            {
                case "nvarchar":
                    // A length outside 1..4000 falls back to 255, so Length 5000 or null gives
                    // NVARCHAR(255); the other sized types follow the same rule with their own
                    // limits and fallbacks.
                    return $"NVARCHAR({(column.Length is > 0 and <= 4000 ? column.Length.Value : 255)})";
                case "varchar":
                case "character varying":
                    return $"VARCHAR({(column.Length is > 0 and <= 8000 ? column.Length.Value : 255)})";
                case "nchar":
                    return $"NCHAR({(column.Length is > 0 and <= 4000 ? column.Length.Value : 1)})";
                case "char":
                    return $"CHAR({(column.Length is > 0 and <= 8000 ? column.Length.Value : 1)})";
                case "varchar(max)":
                    return "VARCHAR(MAX)";
                case "nvarchar(max)":
                    return "NVARCHAR(MAX)";
                case "int":
                case "integer":
                    return "INT";
                case "bigint":
                    return "BIGINT";
                case "tinyint":
                    return "TINYINT";
                case "bit":
                    return "BIT";
                case "decimal":
                case "numeric":
                    // Length serves as the precision here, matching how GetTableInfoSqlServerAsync
                    // fills it for decimal columns; with neither value set, the result is
                    // DECIMAL(18,0).
                    return $"DECIMAL({(column.Length ?? 18)},{(column.Scale ?? 0)})";
                case "float":
                case "double":
                    return "FLOAT";
                case "datetime":
                    return "DATETIME";
                case "date":
                    return "DATE";
                case "text":
                    return "TEXT";
                case "ntext":
                    return "NTEXT";
                case "uniqueidentifier":
                case "uuid":
                    return "UNIQUEIDENTIFIER";
                default:
                    // Other names pass through unchanged only if they are words with an optional
                    // (n), (max) or (n,m) suffix, such as datetime2(7) or money. The \z anchor,
                    // unlike $, also refuses a trailing newline, and any text containing ';' or
                    // quotes throws.
                    if (!Regex.IsMatch(type, @"^[A-Za-z][A-Za-z0-9_ ]*(\(\s*(\d+|max)\s*(,\s*\d+\s*)?\))?\z", RegexOptions.IgnoreCase))
                        throw new ArgumentException($"Unsupported column data type for column '{column.ColumnName}'.");
                    return type;
            }
        }

        // 主键列与自增列必须 NOT NULL
        private static bool IsNullableColumn(TableColumnDto column)
        {
            // This also feeds the nullability comparison during updates, so a key column marked
            // nullable in a request is compared as NOT NULL.
            return column.IsNullable && !column.IsPrimaryKey && !column.IsIdentity;
        }

        /// <summary>
        /// 建表与新增列共用的列定义：名称、类型、自增、可空与默认值。
        /// </summary>
        private static string BuildSqlServerColumnDefinition(TableColumnDto column)
        {
            var identityPart = column.IsIdentity ? " IDENTITY(1,1)" : string.Empty;
            var nullable = IsNullableColumn(column) ? "NULL" : "NOT NULL";
            // Example: column Id of type int with IsIdentity and IsPrimaryKey gives [Id] INT
            // IDENTITY(1,1) NOT NULL, and a nullable varchar Code with default x gives [Code]
            // VARCHAR(255) NULL DEFAULT N'x'. The default constraint has no name here, so SQL
            // Server names it, which is why DropDefaultConstraintAsync looks it up by column.
            return $"{QuoteName(column.ColumnName)} {BuildSqlServerColumnType(column)}{identityPart} {nullable}{FormatDefaultForSqlServer(column.DefaultValue)}";
        }

        /// <summary>
        /// 写入、修改或删除列的 MS_Description 扩展属性。
        /// </summary>
        private static async Task SetColumnCommentAsync(DbConnection conn, string tableName, string columnName, string? oldComment, string? newComment)
        {
            // Comparing trimmed text makes null, empty and blank equal, so a column with no
            // comment before or after costs no call; this is why the add-column step can call it
            // with a blank comment.
            if ((oldComment ?? "").Trim() == (newComment ?? "").Trim())
                return;

            var drop = string.IsNullOrWhiteSpace(newComment);
            // A blank new comment drops the property, a blank old one adds it, and otherwise the
            // property is updated; for example, old null with new Name calls
            // sp_addextendedproperty. The old comment must reflect what is stored, because add
            // fails on an existing property and update or drop fails on a missing one.
            var procedure = drop ? "sp_dropextendedproperty"
                : string.IsNullOrWhiteSpace(oldComment) ? "sp_addextendedproperty" : "sp_updateextendedproperty";
            var valuePart = drop ? string.Empty : ", @value = @comment";
            await ExecuteAsync(conn, $@"DECLARE @schema sysname = SCHEMA_NAME();
EXEC sys.{procedure} @name = N'MS_Description'{valuePart}, @level0type = N'SCHEMA', @level0name = @schema,
    @level1type = N'TABLE', @level1name = @tableName, @level2type = N'COLUMN', @level2name = @columnName;",
                ("@comment", newComment), ("@tableName", tableName), ("@columnName", columnName));
        }

        /// <summary>
        /// 删除列上的默认值约束（如果有）。
        /// </summary>
        private static async Task DropDefaultConstraintAsync(DbConnection conn, string tableName, string columnName)
        {
            // Finds the column's default constraint in sys.default_constraints and drops it with
            // dynamic SQL, since a constraint name cannot be a parameter in ALTER TABLE; when
            // there is no constraint or no such table, nothing runs.
            await ExecuteAsync(conn, @"DECLARE @table nvarchar(300) = QUOTENAME(SCHEMA_NAME()) + N'.' + QUOTENAME(@tableName);
DECLARE @name nvarchar(300) = (SELECT QUOTENAME(dc.name) FROM sys.default_constraints dc
    JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
    WHERE dc.parent_object_id = OBJECT_ID(@table) AND c.name = @columnName);
IF @name IS NOT NULL
    EXEC(N'ALTER TABLE ' + @table + N' DROP CONSTRAINT ' + @name);",
                ("@tableName", tableName), ("@columnName", columnName));
        }

        /// <summary>
        /// SQL Server 建表实现。
        /// </summary>
        private async Task CreateTableSqlServerAsync(CreateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                var columnDefs = new List<string>();
                // Columns are emitted in Order, which sets their position in the new table.
                foreach (var column in request.Columns.OrderBy(c => c.Order))
                    columnDefs.Add(BuildSqlServerColumnDefinition(column));

                var primaryKeys = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => QuoteName(c.ColumnName));
                // Key columns also follow Order. Example: table Orders with key Id gives
                // CONSTRAINT [PK_Orders] PRIMARY KEY ([Id]); with no key columns the clause is
                // left out and the table has no primary key.
                var primaryKeyPart = primaryKeys.Any()
                    ? $", CONSTRAINT {QuoteName("PK_" + request.TableName)} PRIMARY KEY ({string.Join(", ", primaryKeys)})"
                    : string.Empty;

                await ExecuteAsync(conn, $"CREATE TABLE {QuoteName(request.TableName)} (\n  {string.Join(",\n  ", columnDefs)}{primaryKeyPart}\n);");

                // Comments are written after CREATE TABLE because an extended property needs the
                // column to exist; passing a null old comment selects the add procedure.
                foreach (var column in request.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
                    await SetColumnCommentAsync(conn, request.TableName, column.ColumnName, null, column.Comment);
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// SQL Server 获取表结构实现。
        /// </summary>
        private async Task<TableInfoDto> GetTableInfoSqlServerAsync(string tableName)
        {
            var columns = new List<TableColumnDto>();
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // Returns one row per column of the named table in the default schema, in ordinal
                // order, with key membership, identity flag, MS_Description comment and raw
                // default text such as ((0)). An unknown table yields no rows, so the result has
                // an empty column list rather than raising an error.
                using var cmd = CreateCommand(conn, @"
            SELECT
                c.COLUMN_NAME,
                c.DATA_TYPE,
                c.CHARACTER_MAXIMUM_LENGTH,
                c.IS_NULLABLE,
                c.ORDINAL_POSITION,
                c.NUMERIC_SCALE,
                c.NUMERIC_PRECISION,
                CASE WHEN pk.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END AS IS_PRIMARY_KEY,
                COLUMNPROPERTY(OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA) + '.' + QUOTENAME(c.TABLE_NAME)), c.COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY,
                CAST(ep.value AS nvarchar(4000)) AS COLUMN_COMMENT,
                c.COLUMN_DEFAULT
            FROM INFORMATION_SCHEMA.COLUMNS c
            LEFT JOIN (
                SELECT kcu.TABLE_SCHEMA, kcu.TABLE_NAME, kcu.COLUMN_NAME
                FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                  ON kcu.CONSTRAINT_NAME = tc.CONSTRAINT_NAME
                 AND kcu.TABLE_SCHEMA = tc.TABLE_SCHEMA
                WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
            ) pk
              ON pk.TABLE_SCHEMA = c.TABLE_SCHEMA
             AND pk.TABLE_NAME = c.TABLE_NAME
             AND pk.COLUMN_NAME = c.COLUMN_NAME
            LEFT JOIN sys.extended_properties ep
              ON ep.class = 1
             AND ep.name = 'MS_Description'
             AND ep.major_id = OBJECT_ID(QUOTENAME(c.TABLE_SCHEMA) + '.' + QUOTENAME(c.TABLE_NAME))
             AND ep.minor_id = COLUMNPROPERTY(ep.major_id, c.COLUMN_NAME, 'ColumnId')
            WHERE c.TABLE_SCHEMA = SCHEMA_NAME() AND c.TABLE_NAME = @tableName
            ORDER BY c.ORDINAL_POSITION;", ("@tableName", tableName));

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var dataType = reader.GetString(1);
                    var isNumeric = dataType.Equals("decimal", StringComparison.OrdinalIgnoreCase)
                                    || dataType.Equals("numeric", StringComparison.OrdinalIgnoreCase);

                    // CHARACTER_MAXIMUM_LENGTH 为 -1 表示 (max)
                    int? length = null;
                    // CHARACTER_MAXIMUM_LENGTH is null for types that are not character types. For
                    // varchar and nvarchar, -1 means (max), and the name gains (max) so
                    // BuildSqlServerColumnType maps it back; any other -1 leaves Length null.
                    if (!reader.IsDBNull(2))
                    {
                        var parsedLength = Convert.ToInt64(reader.GetValue(2));
                        if (parsedLength == -1 && (dataType == "varchar" || dataType == "nvarchar"))
                            dataType += "(max)";
                        else if (parsedLength > 0 && parsedLength <= int.MaxValue)
                            length = (int)parsedLength;
                    }

                    int? scale = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5));
                    int? precision = reader.IsDBNull(6) ? null : Convert.ToInt32(reader.GetValue(6));

                    columns.Add(new TableColumnDto
                    {
                        ColumnName = reader.GetString(0),
                        DataType = dataType,
                        Length = isNumeric ? precision : length,
                        Scale = isNumeric ? scale : null,
                        IsNullable = string.Equals(reader.GetString(3), "YES", StringComparison.OrdinalIgnoreCase),
                        Order = Convert.ToInt32(reader.GetValue(4)),
                        IsPrimaryKey = !reader.IsDBNull(7) && Convert.ToInt32(reader.GetValue(7)) == 1,
                        IsIdentity = !reader.IsDBNull(8) && Convert.ToInt32(reader.GetValue(8)) == 1,
                        Comment = reader.IsDBNull(9) ? null : reader.GetString(9),
                        DefaultValue = (reader.IsDBNull(10) ? null : NormalizeSqlServerDefault(reader.GetString(10))) ?? string.Empty
                    });
                }

                return new TableInfoDto
                {
                    TableName = tableName,
                    Columns = columns
                };
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// SQL Server 改表实现：重命名、新增、修改、删除列，最后是主键。
        /// 主键列不能修改或删除，所以主键列变化时先删除旧主键。
        /// </summary>
        private async Task UpdateTableSqlServerAsync(UpdateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // The connection is open by now, so the structure reader leaves it open for the
                // steps below. Names are matched case-sensitively from here on, except when
                // finding a rename's source.
                var existingTable = await GetTableInfoSqlServerAsync(request.TableName);
                var existingByName = existingTable.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.Ordinal);
                var newNames = request.Columns.Select(c => c.ColumnName).ToHashSet(StringComparer.Ordinal);
                var table = QuoteName(request.TableName);

                // 1）重命名
                var renames = request.Columns
                    .Where(c => c.IsDbField
                                && !string.IsNullOrWhiteSpace(c.OriginalColumnName)
                                && c.OriginalColumnName != c.ColumnName
                                && existingByName.Keys.Any(k => string.Equals(k, c.OriginalColumnName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var r in renames)
                {
                    // Looks up the stored casing for sp_rename. If two request columns name the
                    // same original, the first renames it and the second finds nothing and is
                    // skipped.
                    var actualKey = existingByName.Keys.FirstOrDefault(k => string.Equals(k, r.OriginalColumnName, StringComparison.OrdinalIgnoreCase));
                    if (actualKey == null)
                        continue;

                    // sp_rename takes the old column as a quoted schema.table.column path and the
                    // new name unquoted.
                    await ExecuteAsync(conn, @"DECLARE @objname nvarchar(1000) = QUOTENAME(SCHEMA_NAME()) + N'.' + QUOTENAME(@tableName) + N'.' + QUOTENAME(@oldName);
EXEC sp_rename @objname, @newName, N'COLUMN';",
                        ("@tableName", request.TableName), ("@oldName", actualKey), ("@newName", r.ColumnName));

                    // Re-keys the stored description under the new name by copying rather than
                    // editing the old object, so later steps treat the renamed column as existing:
                    // it is compared and altered, never dropped and re-added.
                    var oldCol = existingByName[actualKey];
                    existingByName.Remove(actualKey);
                    existingByName[r.ColumnName] = new TableColumnDto
                    {
                        ColumnName = r.ColumnName,
                        DataType = oldCol.DataType,
                        Length = oldCol.Length,
                        Scale = oldCol.Scale,
                        IsNullable = oldCol.IsNullable,
                        IsPrimaryKey = oldCol.IsPrimaryKey,
                        IsIdentity = oldCol.IsIdentity,
                        Comment = oldCol.Comment,
                        DefaultValue = oldCol.DefaultValue ?? "",
                        Order = oldCol.Order
                    };
                }

                // This is computed after the renames, so a renamed column's old name is not
                // dropped; every other stored column missing from the request is dropped in step
                // 4.
                var columnsToDrop = existingByName.Keys.Except(newNames, StringComparer.Ordinal).ToList();

                var newPkCols = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                var existingPkCols = existingByName.Values
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                // The key lists are compared in order, so reordering key columns counts as a
                // change. Example: stored key [Id] and requested [Id, Code] is a change, so the
                // old key is dropped now and PK_<table> is added at the end. A dropped key column
                // always makes this true, so its key is already gone before step 4.
                var primaryKeyChanged = !newPkCols.SequenceEqual(existingPkCols);
                if (primaryKeyChanged)
                {
                    // Drops whatever primary key exists, found by type rather than by name, using
                    // dynamic SQL for the quoted constraint name.
                    await ExecuteAsync(conn, @"DECLARE @table nvarchar(300) = QUOTENAME(SCHEMA_NAME()) + N'.' + QUOTENAME(@tableName);
DECLARE @name nvarchar(300) = (SELECT QUOTENAME(name) FROM sys.key_constraints WHERE type = 'PK' AND parent_object_id = OBJECT_ID(@table));
IF @name IS NOT NULL
    EXEC(N'ALTER TABLE ' + @table + N' DROP CONSTRAINT ' + @name);",
                        ("@tableName", request.TableName));
                }

                // 2）新增列
                foreach (var column in request.Columns.Where(c => !existingByName.ContainsKey(c.ColumnName)).OrderBy(c => c.Order))
                {
                    await ExecuteAsync(conn, $"ALTER TABLE {table} ADD {BuildSqlServerColumnDefinition(column)};");
                    await SetColumnCommentAsync(conn, request.TableName, column.ColumnName, null, column.Comment);
                }

                // 3）修改已有列（类型 / Nullable / Default / 注释）
                foreach (var column in request.Columns.Where(c => existingByName.ContainsKey(c.ColumnName)))
                {
                    var old = existingByName[column.ColumnName];
                    var sqlType = BuildSqlServerColumnType(column);
                    // Both sides go through the same builder, so a stored nvarchar of length 50
                    // gives NVARCHAR(50) and a request for 100 gives NVARCHAR(100), which is a
                    // change; equal output means no ALTER COLUMN.
                    var typeChanged = !string.Equals(BuildSqlServerColumnType(old), sqlType, StringComparison.OrdinalIgnoreCase);
                    // The stored flag is compared with the effective nullability, so a nullable
                    // column newly marked as a key is altered to NOT NULL here, before step 5 adds
                    // the key that requires it.
                    var nullableChanged = old.IsNullable != IsNullableColumn(column);
                    // Stored defaults are already normalized, so a request default of 0 against a
                    // stored ((0)) is no change.
                    var defaultChanged = (old.DefaultValue ?? "").Trim() != (column.DefaultValue ?? "").Trim();

                    // 默认值约束会阻止修改列，先删除，改完再按新定义加回
                    var alterColumn = typeChanged || nullableChanged;
                    if (alterColumn || defaultChanged)
                        await DropDefaultConstraintAsync(conn, request.TableName, column.ColumnName);

                    if (alterColumn)
                    {
                        var nullable = IsNullableColumn(column) ? "NULL" : "NOT NULL";
                        await ExecuteAsync(conn, $"ALTER TABLE {table} ALTER COLUMN {QuoteName(column.ColumnName)} {sqlType} {nullable};");
                    }

                    var defaultPart = FormatDefaultForSqlServer(column.DefaultValue);
                    // The new default is added back without a name through ADD DEFAULT ... FOR. A
                    // blank request default gives an empty fragment, so leaving the default blank
                    // removes it.
                    if ((alterColumn || defaultChanged) && defaultPart.Length > 0)
                        await ExecuteAsync(conn, $"ALTER TABLE {table} ADD{defaultPart} FOR {QuoteName(column.ColumnName)};");

                    await SetColumnCommentAsync(conn, request.TableName, column.ColumnName, old.Comment, column.Comment);
                }

                // 4）删除列（先删默认值约束）
                foreach (var dropColumn in columnsToDrop)
                {
                    // SQL Server refuses to drop a column that still has a default constraint
                    // bound to it.
                    await DropDefaultConstraintAsync(conn, request.TableName, dropColumn);
                    await ExecuteAsync(conn, $"ALTER TABLE {table} DROP COLUMN {QuoteName(dropColumn)};");
                }

                // 5）主键
                if (primaryKeyChanged && newPkCols.Any())
                {
                    // Runs only when the key changed and the request names key columns; an empty
                    // key list leaves the table without a primary key.
                    var pkList = string.Join(", ", newPkCols.Select(QuoteName));
                    await ExecuteAsync(conn, $"ALTER TABLE {table} ADD CONSTRAINT {QuoteName("PK_" + request.TableName)} PRIMARY KEY ({pkList});");
                }
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }
    }
}
