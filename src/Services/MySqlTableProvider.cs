/*
 * Creates, reads, alters and drops MySQL tables over the raw connection of the injected EF Core
 * context, building DDL text from column descriptions. Every public and private worker opens the
 * connection only when it is not already open and closes only what it opened, so calls can nest on
 * one connection. Reading a table turns INFORMATION_SCHEMA rows into column objects, normalizing
 * defaults so they can be fed back into the DDL builders. Altering a table reads the current
 * structure first, then runs renames, additions, changes, drops and primary-key changes in that
 * order, one ALTER statement each.
 */
using TorveLix.Builder.IServices;
using TorveLix.Core.EFDbContext;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace TorveLix.Builder.Services
{
    /// <summary>
    /// MySQL 表管理实现。
    /// 负责 MySQL 的表存在性检查、建表、读取结构、改表与删表。
    /// </summary>
    public class MySqlTableProvider : ITableDatabaseProvider
    {
        /// <summary>
        /// Shared context whose underlying DbConnection every method borrows; this class never
        /// disposes it.
        /// </summary>
        private readonly BaseDbContext _context;

        /// <summary>
        /// 构造函数，注入数据库上下文。
        /// </summary>
        public MySqlTableProvider(BaseDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// 检查 MySQL 表是否存在。
        /// 使用 INFORMATION_SCHEMA.TABLES 查询当前数据库中是否存在指定表名。
        /// </summary>
        public async Task<bool> TableExistsAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            // Remembered up front so the finally block closes the connection only when this method
            // opened it, leaving a connection opened by a caller (or by an outer method here) as
            // it was.
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // DATABASE() limits the lookup to the schema the connection is currently using, so
                // tables of the same name in other schemas are not counted.
                cmd.CommandText = @"SELECT COUNT(*) as Value
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName;";

                var parameter = cmd.CreateParameter();
                parameter.ParameterName = "@tableName";
                parameter.Value = tableName;
                cmd.Parameters.Add(parameter);

                var count = await cmd.ExecuteScalarAsync();
                // COUNT(*) comes back as a boxed integer; any count above zero means the table
                // exists, zero means it does not.
                return Convert.ToInt32(count) > 0;
            }
            finally
            {
                // The state check avoids calling CloseAsync when the open itself failed and the
                // connection never reached Open.
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// 根据字段定义在 MySQL 中创建表。
        /// </summary>
        public async Task CreateTableAsync(CreateTableRequest request)
        {
            await CreateTableMySqlAsync(request);
        }

        /// <summary>
        /// 获取当前 MySQL 数据库中的所有表名。
        /// </summary>
        public async Task<List<string>> GetAllTablesAsync()
        {
            var tables = new List<string>();
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // Names are returned sorted; a schema with no tables yields an empty list rather
                // than null.
                cmd.CommandText = @"
                SELECT TABLE_NAME as Value
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                ORDER BY TABLE_NAME";

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    tables.Add(reader.GetString(0));
                }


                return tables;
            }
            finally
            {
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// 获取 MySQL 表结构信息。
        /// </summary>
        public async Task<TableInfoDto?> GetTableInfoAsync(string tableName)
        {
            return await GetTableInfoMySqlAsync(tableName);
        }

        /// <summary>
        /// 更新 MySQL 表结构。
        /// </summary>
        public async Task UpdateTableAsync(UpdateTableRequest request)
        {
            await UpdateTableMySqlAsync(request);
        }

        /// <summary>
        /// 删除 MySQL 表。
        /// </summary>
        public async Task DeleteTableAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // Backticks inside the name are doubled so the name stays one quoted identifier,
                // e.g. a`b becomes `a``b`.
                string safeTableName = tableName.Replace("`", "``");
                // No IF EXISTS is used, so dropping a missing table raises the server error to the
                // caller; the finally block still closes the connection.
                var dropCommand = $@"DROP TABLE `{safeTableName}`;";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = dropCommand;
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// 将数据库返回的默认值标准化为展示/编辑时可复用的纯文本。
        /// </summary>
        private static string? NormalizeMySqlDefault(string? raw)
        {
            // Null, empty and whitespace-only defaults all mean no default and come back as null.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var trimmed = raw.Trim();

            // MariaDB 把无默认值的可空列报告为 NULL，把 current_timestamp 报告为 current_timestamp()。
            if (trimmed.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return null;
            if (trimmed.Equals("current_timestamp()", StringComparison.OrdinalIgnoreCase))
                return "current_timestamp";

            // MySQL 的位字段默认值常见返回格式是 b'0' / b'1'。
            // 页面默认值输入框和重建 DDL 都应优先使用人类可读的 0 / 1。
            if (trimmed.StartsWith("b'", StringComparison.OrdinalIgnoreCase) && trimmed.EndsWith("'") && trimmed.Length >= 4)
            {
                // Strips the b' prefix and closing quote, e.g. b'1' (length 4) gives Substring(2,
                // 1) = 1; the length check keeps at least one character between the quotes.
                return trimmed.Substring(2, trimmed.Length - 3);
            }

            // 去掉 information_schema 返回的单引号包装，并还原内部 '' 转义。
            if (trimmed.Length >= 2 && trimmed.StartsWith("'") && trimmed.EndsWith("'"))
            {
                // Example: 'it''s' loses its outer quotes to give it''s, then the doubled quote is
                // collapsed to it's.
                var inner = trimmed.Substring(1, trimmed.Length - 2);
                return inner.Replace("''", "'");
            }

            // Anything else, such as a bare number or a function name, is returned trimmed but
            // otherwise unchanged.
            return trimmed;
        }

        /// <summary>
        /// 根据字段默认值类型生成 MySQL DDL 片段。
        /// </summary>
        private static string FormatDefaultForMySql(string? value)
        {
            // An empty result means the caller's DDL gets no DEFAULT clause at all.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            var lower = trimmed.ToLower();

            // These keywords are emitted unquoted with their original casing; current_timestamp
            // also covers values normalized from current_timestamp().
            if (lower == "current_timestamp" || lower == "now()" || lower == "now(6)")
                return $" DEFAULT {trimmed}";

            // Numbers go in unquoted; 1 and 0 are caught here first and give the same text the
            // boolean branch below would.
            if (long.TryParse(trimmed, out _) || decimal.TryParse(trimmed, out _))
                return $" DEFAULT {trimmed}";

            // MySQL 没有标准 boolean 字面量，统一转成 1 / 0 避免语法错误。
            if (lower == "true" || lower == "1")
                return " DEFAULT 1";

            if (lower == "false" || lower == "0")
                return " DEFAULT 0";

            // Everything else becomes a quoted string literal, e.g. abc gives  DEFAULT 'abc'.
            return $" DEFAULT '{EscapeMySqlString(trimmed)}'";
        }

        /// <summary>
        /// 转义 MySQL 字符串字面量中的反斜杠与单引号。
        /// </summary>
        private static string EscapeMySqlString(string value)
        {
            // Example: a\b's becomes a\\b''s, so both the backslash and the quote survive inside a
            // single-quoted MySQL literal.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 判断字符串是否为 MySQL 列类型表达式（类型名、可选参数列表与修饰词）。
        /// </summary>
        private static bool IsMySqlTypeExpression(string type)
        {
            // Accepts a name of letters, digits, underscores and spaces starting with a letter, an
            // optional parenthesized list of integers or single-quoted strings (quotes doubled, no
            // backslashes), and trailing words; e.g. int unsigned and enum('a','b') pass, while
            // anything containing a semicolon or backtick fails.
            return Regex.IsMatch(type,
                @"^[A-Za-z][A-Za-z0-9_ ]*(\(\s*(\d+|'(?:[^'\\]|'')*')(\s*,\s*(\d+|'(?:[^'\\]|'')*'))*\s*\))?[A-Za-z0-9_ ]*\z");
        }

        /// <summary>
        /// 将蓝图字段定义映射为 MySQL 列类型。
        /// </summary>
        private static string BuildMySqlColumnType(TableColumnDto column)
        {
            // Null types become empty and matching is case-insensitive; an empty type falls to the
            // default branch and fails the expression check.
            var type = (column.DataType ?? string.Empty).Trim();
            var lower = type.ToLower();

            switch (lower)
            {
                case "nvarchar":
                case "varchar":
                case "character varying":
                    // Lengths outside 1..65535 or missing fall back to 255, e.g. Length 70000
                    // gives VARCHAR(255).
                    return $"VARCHAR({(column.Length.HasValue && column.Length.Value > 0 && column.Length.Value <= 65535 ? column.Length.Value : 255)})";
                case "nchar":
                case "char":
                    // Lengths outside 1..255 or missing fall back to 1, e.g. Length 300 gives
                    // CHAR(1).
                    return $"CHAR({(column.Length.HasValue && column.Length.Value > 0 && column.Length.Value <= 255 ? column.Length.Value : 1)})";
                case "varchar(max)":
                case "nvarchar(max)":
                    return "LONGTEXT";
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
                    // Length serves as precision and Scale as scale, e.g. both missing gives
                    // DECIMAL(18,0) and 10 with 2 gives DECIMAL(10,2).
                    return $"DECIMAL({(column.Length ?? 18)},{(column.Scale ?? 0)})";
                case "float":
                case "double":
                    return "DOUBLE";
                case "datetime":
                    return "DATETIME";
                case "date":
                    return "DATE";
                case "text":
                case "ntext":
                    return "TEXT";
                case "longtext":
                    return "LONGTEXT";
                case "uniqueidentifier":
                case "uuid":
                    return "CHAR(36)";
                default:
                    // Unknown names pass through verbatim only when they look like a type
                    // expression; otherwise the column name is reported in the exception.
                    if (!IsMySqlTypeExpression(type))
                        throw new ArgumentException($"Unsupported column data type for column '{column.ColumnName}'.");
                    return type;
            }
        }

        /// <summary>
        /// MySQL 建表实现。
        /// </summary>
        private async Task CreateTableMySqlAsync(CreateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                var columnDefs = new List<string>();
                // Columns are emitted in their Order value, which becomes the physical column
                // order of the new table.
                foreach (var column in request.Columns.OrderBy(c => c.Order))
                {
                    var sqlType = BuildMySqlColumnType(column);
                    var isAutoIncrement = column.IsIdentity;
                    // An auto-increment column is always written NOT NULL whatever IsNullable
                    // says.
                    var nullable = isAutoIncrement ? "NOT NULL" : (column.IsNullable ? "NULL" : "NOT NULL");
                    var autoIncrementPart = isAutoIncrement ? " AUTO_INCREMENT" : string.Empty;
                    var commentPart = string.IsNullOrWhiteSpace(column.Comment)
                        ? string.Empty
                        : $" COMMENT '{EscapeMySqlString(column.Comment)}'";
                    var defaultPart = FormatDefaultForMySql(column.DefaultValue);
                    // Each definition reads like `id` INT AUTO_INCREMENT NOT NULL COMMENT 'key',
                    // with the default and comment parts present only when set.
                    columnDefs.Add($"`{column.ColumnName.Replace("`", "``")}` {sqlType}{autoIncrementPart} {nullable}{defaultPart}{commentPart}");
                }

                // Key columns are listed in Order, so a composite key's column order follows the
                // column order.
                var primaryKeys = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => $"`{c.ColumnName.Replace("`", "``")}`");
                // With no key columns the PRIMARY KEY clause is left out entirely.
                var primaryKeyPart = primaryKeys.Any() ? $", PRIMARY KEY ({string.Join(", ", primaryKeys)})" : string.Empty;

                // Column definitions and the optional key clause sit inside one CREATE TABLE, so
                // the table and its key are created by a single statement.
                var createSql = $@"CREATE TABLE `{request.TableName.Replace("`", "``")}` (
  {string.Join(",\n  ", columnDefs)}{primaryKeyPart}
) ENGINE=InnoDB DEFAULT CHARSET=utf8;";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = createSql;
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// MySQL 获取表结构实现。
        /// </summary>
        private async Task<TableInfoDto?> GetTableInfoMySqlAsync(string tableName)
        {
            var columns = new List<TableColumnDto>();
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;

            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // The LEFT JOIN keeps columns that are not in the primary key; for them k is NULL
                // and IS_PRIMARY_KEY evaluates to 0. The reader below reads these columns by
                // position, so the select list order must not change.
                cmd.CommandText = @"
            SELECT 
                c.COLUMN_NAME,
                c.DATA_TYPE,
                c.CHARACTER_MAXIMUM_LENGTH,
                c.IS_NULLABLE,
                c.ORDINAL_POSITION,
                c.NUMERIC_SCALE,
                c.NUMERIC_PRECISION,
                CASE WHEN k.CONSTRAINT_NAME = 'PRIMARY' THEN 1 ELSE 0 END AS IS_PRIMARY_KEY,
                CASE WHEN c.EXTRA LIKE '%auto_increment%' THEN 1 ELSE 0 END AS IS_IDENTITY,
                c.COLUMN_COMMENT,
                c.COLUMN_DEFAULT
            FROM INFORMATION_SCHEMA.COLUMNS c
            LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
                ON k.TABLE_SCHEMA = c.TABLE_SCHEMA
               AND k.TABLE_NAME = c.TABLE_NAME
               AND k.COLUMN_NAME = c.COLUMN_NAME
               AND k.CONSTRAINT_NAME = 'PRIMARY'
            WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = @tableName
            ORDER BY c.ORDINAL_POSITION;";

                var parameter = cmd.CreateParameter();
                parameter.ParameterName = "@tableName";
                parameter.Value = tableName;
                cmd.Parameters.Add(parameter);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var dataType = reader.GetString(1);
                    // Only decimal columns take precision and scale from the numeric columns;
                    // every other type uses the character length.
                    var isNumeric = dataType.Equals("decimal", StringComparison.OrdinalIgnoreCase);

                    int? length = null;
                    // text and longtext lengths are skipped so they do not end up as a VARCHAR
                    // length when rebuilt; any other length outside 1..int.MaxValue is also
                    // dropped.
                    if (!dataType.Equals("text", StringComparison.OrdinalIgnoreCase)
                        && !dataType.Equals("longtext", StringComparison.OrdinalIgnoreCase)
                        && !reader.IsDBNull(2))
                    {
                        var parsedLength = Convert.ToInt64(reader.GetValue(2));
                        if (parsedLength > 0 && parsedLength <= int.MaxValue)
                            length = (int)parsedLength;
                    }

                    int? scale = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5));
                    int? precision = reader.IsDBNull(6) ? null : Convert.ToInt32(reader.GetValue(6));

                    var comment = reader.IsDBNull(9) ? null : reader.GetString(9);
                    // Defaults go through normalization so quoted, bit and current_timestamp()
                    // forms come back as plain text the DDL builders accept.
                    var defaultValue = reader.IsDBNull(10) ? null : NormalizeMySqlDefault(reader.GetString(10));

                    // Length holds precision for decimals, which lets BuildMySqlColumnType rebuild
                    // the same DECIMAL(p,s); a missing default is stored as an empty string.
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
                        Comment = comment,
                        DefaultValue = defaultValue ?? string.Empty
                    });
                }

                // When no column rows match, the result still carries the table name with an empty
                // column list.
                return new TableInfoDto
                {
                    TableName = tableName,
                    Columns = columns
                };
            }
            finally
            {
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// MySQL 改表实现。
        /// </summary>
        private async Task UpdateTableMySqlAsync(UpdateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            bool shouldClose = conn.State != System.Data.ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // The connection is already open here, so the nested read leaves it open and all
                // ALTER statements below share it.
                var existingTable = await GetTableInfoMySqlAsync(request.TableName) ?? throw new InvalidOperationException("Table not found.");
                // Keyed by exact name; renames below look names up case-insensitively and then use
                // the actual stored key.
                var existingByName = existingTable.Columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.Ordinal);
                var newNames = request.Columns.Select(c => c.ColumnName).ToHashSet(StringComparer.Ordinal);
                var safeTableName = request.TableName.Replace("`", "``");

                // A column counts as renamed only when it is a database field whose
                // OriginalColumnName differs from its new name and still exists in the table.
                var renames = request.Columns
                    .Where(c => c.IsDbField
                                && !string.IsNullOrWhiteSpace(c.OriginalColumnName)
                                && c.OriginalColumnName != c.ColumnName
                                && existingByName.Keys.Any(k => string.Equals(k, c.OriginalColumnName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var r in renames)
                {
                    var actualKey = existingByName.Keys.FirstOrDefault(k => string.Equals(k, r.OriginalColumnName, StringComparison.OrdinalIgnoreCase));
                    if (actualKey == null)
                        continue;

                    var oldCol = existingByName[actualKey];

                    // The rename keeps the old definition; any new type, nullability or default is
                    // applied afterwards by the modify step, which sees the column under its new
                    // name.
                    var sqlType = BuildMySqlColumnType(oldCol);
                    var isAutoIncrement = oldCol.IsIdentity;
                    var nullable = isAutoIncrement ? "NOT NULL" : (oldCol.IsNullable ? "NULL" : "NOT NULL");
                    var autoIncrementPart = isAutoIncrement ? " AUTO_INCREMENT" : string.Empty;
                    var commentPart = string.IsNullOrWhiteSpace(oldCol.Comment)
                        ? string.Empty
                        : $" COMMENT '{EscapeMySqlString(oldCol.Comment)}'";
                    var defaultPart = FormatDefaultForMySql(oldCol.DefaultValue);

                    // CHANGE COLUMN renames in place so the column's data is kept instead of being
                    // dropped and re-added.
                    var renameSql = $@"ALTER TABLE `{safeTableName}` CHANGE COLUMN `{actualKey.Replace("`", "``")}` `{r.ColumnName.Replace("`", "``")}` {sqlType}{autoIncrementPart} {nullable}{defaultPart}{commentPart};";
                    using var cmdRename = conn.CreateCommand();
                    cmdRename.CommandText = renameSql;
                    await cmdRename.ExecuteNonQueryAsync();

                    // The map is re-keyed to the new name so the drop list no longer contains the
                    // old name and the add step does not recreate the column.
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

                var existingNames = existingByName.Keys.ToHashSet(StringComparer.Ordinal);
                // Computed after renames: any existing column whose name is absent from the
                // request (exact, case-sensitive) is dropped later.
                var columnsToDrop = existingNames.Except(newNames, StringComparer.Ordinal).ToList();

                // New columns are added in Order; each ALTER appends at the end of the table.
                var addColumns = request.Columns
                    .Where(c => !existingByName.ContainsKey(c.ColumnName))
                    .OrderBy(c => c.Order);

                foreach (var column in addColumns)
                {
                    var sqlType = BuildMySqlColumnType(column);
                    var isAutoIncrement = column.IsIdentity;
                    var nullable = isAutoIncrement ? "NOT NULL" : (column.IsNullable ? "NULL" : "NOT NULL");
                    var autoIncrementPart = isAutoIncrement ? " AUTO_INCREMENT" : string.Empty;
                    var commentPart = string.IsNullOrWhiteSpace(column.Comment)
                        ? string.Empty
                        : $" COMMENT '{EscapeMySqlString(column.Comment)}'";
                    var defaultPart = FormatDefaultForMySql(column.DefaultValue);

                    var addSql = $@"ALTER TABLE `{safeTableName}` ADD COLUMN `{column.ColumnName.Replace("`", "``")}` {sqlType}{autoIncrementPart} {nullable}{defaultPart}{commentPart};";
                    using var cmdAdd = conn.CreateCommand();
                    cmdAdd.CommandText = addSql;
                    await cmdAdd.ExecuteNonQueryAsync();
                }

                // Every requested column now present in the map, including renamed ones, is
                // compared against its recorded definition.
                var modifyColumns = request.Columns.Where(c => existingByName.ContainsKey(c.ColumnName));
                foreach (var newColumn in modifyColumns)
                {
                    var oldColumn = existingByName[newColumn.ColumnName];

                    var oldSqlType = BuildMySqlColumnType(oldColumn);
                    var newSqlType = BuildMySqlColumnType(newColumn);
                    // Types are compared as the generated DDL text, e.g. a stored varchar of
                    // length 100 gives VARCHAR(100) while a request with no length gives
                    // VARCHAR(255), which counts as changed.
                    var typeChanged = !string.Equals(oldSqlType, newSqlType, StringComparison.OrdinalIgnoreCase);
                    var nullableChanged = oldColumn.IsNullable != newColumn.IsNullable;
                    // Defaults and comments are compared after trimming, with null treated as
                    // empty.
                    var defaultChanged = (oldColumn.DefaultValue ?? "").Trim() != (newColumn.DefaultValue ?? "").Trim();
                    var identityChanged = oldColumn.IsIdentity != newColumn.IsIdentity;
                    var commentChanged = (oldColumn.Comment ?? "").Trim() != (newColumn.Comment ?? "").Trim();

                    // MODIFY rewrites the whole column definition, so it runs only when at least
                    // one compared attribute differs.
                    if (typeChanged || nullableChanged || defaultChanged || identityChanged || commentChanged)
                    {
                        var isAutoIncrement = newColumn.IsIdentity;
                        var nullable = isAutoIncrement ? "NOT NULL" : (newColumn.IsNullable ? "NULL" : "NOT NULL");
                        var autoIncrementPart = isAutoIncrement ? " AUTO_INCREMENT" : string.Empty;
                        var commentPart = string.IsNullOrWhiteSpace(newColumn.Comment)
                            ? string.Empty
                            : $" COMMENT '{EscapeMySqlString(newColumn.Comment)}'";
                        var defaultPart = FormatDefaultForMySql(newColumn.DefaultValue);

                        var modifySql = $@"ALTER TABLE `{safeTableName}` MODIFY COLUMN `{newColumn.ColumnName.Replace("`", "``")}` {newSqlType}{autoIncrementPart} {nullable}{defaultPart}{commentPart};";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = modifySql;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // Drops run after additions and modifications, so a column is never removed before
                // its replacement is in place.
                foreach (var dropColumn in columnsToDrop)
                {
                    var dropSql = $@"ALTER TABLE `{safeTableName}` DROP COLUMN `{dropColumn.Replace("`", "``")}`;";
                    using var cmdDrop = conn.CreateCommand();
                    cmdDrop.CommandText = dropSql;
                    await cmdDrop.ExecuteNonQueryAsync();
                }

                // Key lists are compared in Order; e.g. existing [id] and requested [id, tenant]
                // differ, so the key is dropped and recreated as (`id`, `tenant`).
                var newPkCols = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                // Taken from the recorded structure, with renamed columns already under their new
                // names.
                var existingPkCols = existingByName.Values
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                if (!newPkCols.SequenceEqual(existingPkCols))
                {
                    var dropPkSql = $@"ALTER TABLE `{safeTableName}` DROP PRIMARY KEY;";
                    using (var cmdDropPk = conn.CreateCommand())
                    {
                        cmdDropPk.CommandText = dropPkSql;
                        // The error for a missing key is ignored so a table without a primary key
                        // can still receive a new one; any other error propagates.
                        try
                        {
                            await cmdDropPk.ExecuteNonQueryAsync();
                        }
                        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.CannotDropFieldOrKey)
                        {
                        }
                    }

                    // An empty requested key list leaves the table with no primary key after the
                    // drop.
                    if (newPkCols.Any())
                    {
                        var pkList = string.Join(", ", newPkCols.Select(c => $"`{c.Replace("`", "``")}`"));
                        var addPkSql = $@"ALTER TABLE `{safeTableName}` ADD PRIMARY KEY ({pkList});";
                        using var cmdAddPk = conn.CreateCommand();
                        cmdAddPk.CommandText = addPkSql;
                        await cmdAddPk.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                if (shouldClose && conn.State == System.Data.ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }
    }
}
