/*
 * Creates, reads, alters and drops PostgreSQL tables through the database connection of an Entity
 * Framework context, using hand-built DDL and catalog queries. The constructor fixes one schema
 * name that the catalog lookups filter on. The public methods hand off to private PostgreSQL
 * routines that share three helpers: BuildPgSqlColumnType maps a column's type name to a
 * PostgreSQL type, FormatDefaultForPgSql turns a default into a DEFAULT clause, and
 * EscapeIdentifier doubles quotes inside quoted names. GetTableInfoPgSqlAsync reads columns back
 * with normalized defaults. UpdateTablePgSqlAsync diffs that result against the requested columns
 * and issues renames, additions, changes, drops and a primary key rebuild, in that order.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Data;
using System.Text.RegularExpressions;
using TorveLix.Builder.IServices;
using TorveLix.Core.EFDbContext;

namespace TorveLix.Builder.Services
{
    /// <summary>
    /// Implements ITableDatabaseProvider for PostgreSQL; besides the context and the resolved
    /// schema it keeps no state, so calls share only the context's connection.
    /// </summary>
    public class PgSqlTableProvider : ITableDatabaseProvider
    {
        /// <summary>
        /// Supplies the one DbConnection every method reuses; whether that connection is already
        /// open decides if a method must open it and close it again.
        /// </summary>
        private readonly BaseDbContext _context;
        /// <summary>
        /// Schema used to filter the information_schema and pg_catalog lookups; set once in the
        /// constructor and readonly afterwards.
        /// </summary>
        private readonly string _schema;

        /// <summary>
        /// Resolves the schema once from the connection string, falling back to public whenever
        /// nothing usable is found.
        /// </summary>
        public PgSqlTableProvider(BaseDbContext context)
        {
            _context = context;
            // PostgreSQL: 使用连接字符串 search_path 中的第一个 schema
            string connStr = _context.Database.GetConnectionString();
            // Kept when the connection string is blank, has neither a search path nor a schema
            // key, or fails to parse.
            string schema = "public";
            if (!string.IsNullOrWhiteSpace(connStr))
            {
                try
                {
                    // The builder throws on an unknown key or a malformed string, and the catch
                    // below turns that into the public default.
                    var builder = new NpgsqlConnectionStringBuilder(connStr);
                    if (!string.IsNullOrWhiteSpace(builder.SearchPath))
                    {
                        // Only the first search_path entry counts, e.g. "app, public" gives app.
                        schema = builder.SearchPath.Split(',')[0].Trim();
                    }
                    else if (builder.TryGetValue("schema", out var sch) && sch is string s && !string.IsNullOrWhiteSpace(s))
                    {
                        // Reached only when no search path is set and the builder holds a
                        // non-blank string under a schema key.
                        schema = s.Trim();
                    }
                }
                catch
                {
                    // 忽略解析异常，保持默认 public
                    schema = "public";
                }
            }
            _schema = schema;
        }

        /// <summary>
        /// Counts information_schema.tables rows with this schema and this table name. Both values
        /// are bound as parameters, so the name is matched exactly, case included: a table created
        /// as "Orders" does not match orders.
        /// </summary>
        public async Task<bool> TableExistsAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            // Records whether this call opened the connection, so a connection the caller already
            // opened is left open by the finally block.
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT COUNT(*) as value
                FROM information_schema.tables
                WHERE table_schema = @schemaName AND table_name = @tableName;";
                var p1 = cmd.CreateParameter();
                p1.ParameterName = "@schemaName";
                p1.Value = _schema;
                cmd.Parameters.Add(p1);

                var p2 = cmd.CreateParameter();
                p2.ParameterName = "@tableName";
                p2.Value = tableName;
                cmd.Parameters.Add(p2);

                var val = await cmd.ExecuteScalarAsync();
                // COUNT yields a bigint, which Convert.ToInt32 unboxes; any count above zero means
                // the table exists.
                return Convert.ToInt32(val) > 0;
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Runs the PostgreSQL routine, which creates the table and then issues one COMMENT ON
        /// statement per commented column.
        /// </summary>
        public async Task CreateTableAsync(CreateTableRequest request)
        {
          await CreateTablePgSqlAsync(request);
        }


        /// <summary>
        /// Returns the name of every information_schema.tables row in the schema, views included,
        /// sorted by name; an empty schema gives an empty list.
        /// </summary>
        public async Task<List<string>> GetAllTablesAsync()
        {
            var result = new List<string>();
            var conn = _context.Database.GetDbConnection();
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                SELECT table_name as value
                FROM information_schema.tables
                WHERE table_schema = @schemaName
                ORDER BY table_name;";
                var p = cmd.CreateParameter();
                p.ParameterName = "@schemaName";
                p.Value = _schema;
                cmd.Parameters.Add(p);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    result.Add(reader.GetString(0));

                return result;
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Reads the column list through the PostgreSQL routine; UpdateTableAsync relies on the
        /// same routine as its starting point.
        /// </summary>
        public async Task<TableInfoDto> GetTableInfoAsync(string tableName)
        {
            return await GetTableInfoPgSqlAsync(tableName);
        }

        /// <summary>
        /// Diffs the requested columns against the live table and applies the difference as a
        /// series of ALTER statements.
        /// </summary>
        public async Task UpdateTableAsync(UpdateTableRequest request)
        {
            await UpdateTablePgSqlAsync(request);
        }

        /// <summary>
        /// Drops the table by its quoted name with no schema prefix, so PostgreSQL resolves it
        /// through the connection's search_path; a table that does not exist makes DROP TABLE
        /// throw.
        /// </summary>
        public async Task DeleteTableAsync(string tableName)
        {
            var conn = _context.Database.GetDbConnection();
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                // Doubles embedded double quotes the same way EscapeIdentifier does, e.g. a"b is
                // written as "a""b" in the SQL.
                var safeName = tableName.Replace("\"", "\"\"");
                var sql = $"DROP TABLE \"{safeName}\";";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        // 转义带引号标识符中的双引号
        private static string EscapeIdentifier(string name)
        {
            // A null name becomes empty; callers wrap the result in double quotes themselves, so
            // a"b ends up as "a""b".
            return (name ?? string.Empty).Replace("\"", "\"\"");
        }

        // 将 PostgreSQL 的 column_default 转换为 FormatDefaultForPgSql 可用的简单形式
        private static string? NormalizePgSqlDefault(string? raw)
        {
            // A null or blank column_default means the column has no default, reported as null.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var d = raw.Trim();

            // 典型形式：'value'::type 或 'value'::character varying
            if (d.StartsWith("'") && d.Contains("'::"))
            {
                // Example: for 'O''Brien'::character varying, idx points at the quote before ::,
                // Substring(1, idx - 1) gives O''Brien, and Replace restores O'Brien; ''::text
                // gives an empty string.
                var idx = d.IndexOf("'::", StringComparison.Ordinal);
                if (idx > 0)
                {
                    // 去掉首尾引号，并还原转义的单引号
                    return d.Substring(1, idx - 1).Replace("''", "'");
                }
            }

            // 序列默认值 / 自动编号等情况：nextval('xxx'::regclass)，统一视为“无需设置默认值”
            if (d.StartsWith("nextval("))
                return null;

            // 其它情况（current_timestamp / now() / 数字 / 布尔 等简单字面量）直接返回
            return d;
        }

        /// <summary>
        /// Returns the clause with a leading space, or an empty string when there is no default, so
        /// callers can append it straight after the NULL or NOT NULL part. type is the PostgreSQL
        /// type already built for the column.
        /// </summary>
        private static string FormatDefaultForPgSql(string? value, string type)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var v = value.Trim();
            // Only lower is used for matching; v keeps its original casing in the output, e.g.
            // CURRENT_TIMESTAMP stays upper case.
            var lower = v.ToLower();

            // current_timestamp / localtimestamp / now() 这类不能带引号
            if (lower == "current_timestamp" || lower == "now()" || lower == "localtimestamp")
                return " DEFAULT " + v;

            // 数字：INT / BIGINT / DECIMAL 等，直接输出不加引号
            if (long.TryParse(v, out _) || decimal.TryParse(v, out _))
                return " DEFAULT " + v;

            // BIT -> true/false：PostgreSQL 下通常是布尔类型；BIT 建为 SMALLINT 时写成 1 / 0
            var isSmallInt = string.Equals(type, "SMALLINT", StringComparison.OrdinalIgnoreCase);
            // On a SMALLINT column, such as one built from bit or tinyint, true is written as
            // DEFAULT 1. On any other type, such as BOOLEAN, it stays DEFAULT true.
            if (lower == "true" || lower == "1")
                return isSmallInt ? " DEFAULT 1" : " DEFAULT true";
            // false maps the same way. Anything left after this, such as a date or plain text, is
            // quoted with its single quotes doubled, e.g. it's becomes DEFAULT 'it''s'.
            if (lower == "false" || lower == "0")
                return isSmallInt ? " DEFAULT 0" : " DEFAULT false";

            // 其它情况当字符串处理（主要用于字符串/日期时间类型）
            return " DEFAULT '" + v.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Maps a type name to a PostgreSQL type, case-insensitively, using Length and Scale where
        /// the type takes them. Create and update both call it, and update also runs it on the
        /// existing column so that both sides can be compared in the same form.
        /// </summary>
        private static string BuildPgSqlColumnType(TableColumnDto column)
        {
            // A null DataType becomes empty, which falls through to the default branch, fails the
            // pattern and throws ArgumentException.
            var dataType = (column.DataType ?? string.Empty).Trim();
            var lower = dataType.ToLower();

            string type;
            switch (lower)
            {
                // 常见字符类型
                case "nvarchar":
                case "varchar":
                case "character varying":
                    // A null or non-positive Length falls back to 255, e.g. Length 50 gives
                    // VARCHAR(50) and null gives VARCHAR(255).
                    type = column.Length is > 0 ? $"VARCHAR({column.Length})" : "VARCHAR(255)";
                    break;

                case "char":
                case "nchar":
                    // Without a positive Length the type becomes CHAR(1).
                    type = column.Length is > 0 ? $"CHAR({column.Length})" : "CHAR(1)";
                    break;

                case "text":
                case "ntext":
                // Only these exact strings match; varchar(100) is not one of them, so it reaches
                // the default branch and is kept as written.
                case "nvarchar(max)":
                case "varchar(max)":
                    type = "TEXT";
                    break;

                // 整数类型 -> INTEGER / BIGINT / SMALLINT
                case "integer":
                case "int":
                    type = "INTEGER";
                    break;

                case "bigint":
                    type = "BIGINT";
                    break;

                case "tinyint":
                case "bit":
                    // Both become SMALLINT, which is why FormatDefaultForPgSql writes boolean
                    // defaults as 1 or 0 for that type.
                    type = "SMALLINT";
                    break;

                // 数值类型
                case "decimal":
                case "numeric":
                    // Length acts as the precision here; missing values give NUMERIC(18,0), and
                    // Length 10 with Scale 2 gives NUMERIC(10,2). GetTableInfo fills Length from
                    // numeric_precision, so the pair survives a read and write round trip.
                    type = $"NUMERIC({column.Length ?? 18},{column.Scale ?? 0})";
                    break;

                case "float":
                case "double":
                    // PostgreSQL 推荐使用 DOUBLE PRECISION
                    type = "DOUBLE PRECISION";
                    break;

                // 日期时间
                case "datetime":
                    // datetime becomes TIMESTAMP, which PostgreSQL stores as timestamp without
                    // time zone.
                    type = "TIMESTAMP";
                    break;

                case "date":
                    type = "DATE";
                    break;

                case "uuid":
                case "uniqueidentifier":
                    type = "UUID";
                    break;

                // Any other name passes only if it looks like a type: words joined by spaces, dots
                // or hyphens, an optional (n) or (n,m), optional trailing words and optional array
                // brackets. For example, timestamp with time zone, numeric(10, 2) and int[] pass,
                // while text with quotes or semicolons throws.
                default:
                    // 保留前端传入的原始类型（如 CHAR/JSONB/BYTEA 等 PostgreSQL 类型）
                    if (!Regex.IsMatch(dataType,
                            @"^[A-Za-z_][A-Za-z0-9_$]*(?:(?:\s+|[.\-])[A-Za-z_][A-Za-z0-9_$]*)*(?:\s*\(\s*\d+\s*(?:,\s*\d+\s*)?\))?(?:\s+[A-Za-z_][A-Za-z0-9_$]*)*(?:\s*\[\s*\d*\s*\])*$",
                            RegexOptions.CultureInvariant))
                        throw new ArgumentException($"Invalid column data type: {dataType}");
                    // The caller's text is spliced into the DDL verbatim, casing included.
                    type = dataType;
                    break;
            }

            return type;
        }

        // ===== PostgreSQL 专用实现 =====================================

        private async Task CreateTablePgSqlAsync(CreateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                var columnDefs = new List<string>();

                // Columns are emitted in Order; a column whose type fails BuildPgSqlColumnType
                // throws here, before any SQL has been sent.
                foreach (var column in request.Columns.OrderBy(c => c.Order))
                {
                    var typeStr = BuildPgSqlColumnType(column);

                    // IDENTITY：仅对主键列生成，PostgreSQL 要求 GENERATED ... AS IDENTITY
                    bool isIntLike =
                        typeStr.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase) ||
                        typeStr.StartsWith("INT4", StringComparison.OrdinalIgnoreCase) ||
                        typeStr.StartsWith("INT8", StringComparison.OrdinalIgnoreCase) ||
                        typeStr.StartsWith("INT2", StringComparison.OrdinalIgnoreCase) ||
                        typeStr.StartsWith("BIGINT", StringComparison.OrdinalIgnoreCase);
                    // Identity needs all three conditions: the IsIdentity flag, primary key
                    // membership and an integer type. The INT2, INT4 and INT8 prefixes catch raw
                    // names passed through the default branch, such as int8.
                    var identityClause = (column.IsIdentity && column.IsPrimaryKey && isIntLike)
                        ? " GENERATED ALWAYS AS IDENTITY "
                        : string.Empty;

                    // 主键列必须 NOT NULL
                    var nullable = column.IsNullable && !column.IsPrimaryKey ? "NULL" : "NOT NULL";
                    // Without a default nothing is appended. For example, an identity Id key gives
                    // "Id" INTEGER GENERATED ALWAYS AS IDENTITY  NOT NULL, and a primary key
                    // column is NOT NULL even when IsNullable is set.
                    var defaultClause = FormatDefaultForPgSql(column.DefaultValue, typeStr);

                    columnDefs.Add(
                        $"\"{EscapeIdentifier(column.ColumnName)}\" {typeStr}{identityClause} {nullable}{defaultClause}");
                }

                // 主键约束（表级）
                var pkCols = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => $"\"{EscapeIdentifier(c.ColumnName)}\"");

                // All key columns go into one table-level constraint named PK_ plus the table
                // name, in Order; with no key columns the clause is left out.
                var pkConstraint = pkCols.Any()
                    ? $", CONSTRAINT \"PK_{EscapeIdentifier(request.TableName)}\" PRIMARY KEY ({string.Join(", ", pkCols)})"
                    : string.Empty;

                // Example: table Orders with an Id key and a nullable Name of unknown length gives
                // CREATE TABLE "Orders" ( "Id" ..., "Name" VARCHAR(255) NULL, CONSTRAINT
                // "PK_Orders" PRIMARY KEY ("Id") );
                var sql = $"CREATE TABLE \"{EscapeIdentifier(request.TableName)}\" (\n  {string.Join(",\n  ", columnDefs)}{pkConstraint}\n);";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Comments are written only after this succeeds, because COMMENT ON COLUMN
                    // needs the column to exist; if CREATE TABLE throws, no comment is attempted.
                    await cmd.ExecuteNonQueryAsync();
                }

                // 列注释：PostgreSQL 使用 COMMENT ON COLUMN
                foreach (var c in request.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
                {
                    // Comment text goes in as a string literal with its single quotes doubled;
                    // columns are taken in request order, not by Order.
                    var commentSql = $"COMMENT ON COLUMN \"{EscapeIdentifier(request.TableName)}\".\"{EscapeIdentifier(c.ColumnName)}\" IS '{c.Comment.Replace("'", "''")}';";
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = commentSql;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                if (shouldClose && conn.State == ConnectionState.Open)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Reads one row per column of the table in this schema, ordered by ordinal_position, and
        /// converts each row into a TableColumnDto.
        /// </summary>
        private async Task<TableInfoDto> GetTableInfoPgSqlAsync(string tableName)
        {
            var columns = new List<TableColumnDto>();

            var conn = _context.Database.GetDbConnection();
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                if (shouldClose)
                    await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                // Primary key membership comes from a left join to the columns of PRIMARY KEY
                // constraints. A column counts as identity when its default is a nextval call or
                // is_identity is YES. The comment comes from col_description on pg_attribute,
                // where format('%I.%I') quotes mixed-case names for the regclass cast.
                cmd.CommandText = @"
            SELECT 
                c.column_name,
                c.data_type,
                c.character_maximum_length,
                c.is_nullable,
                c.ordinal_position,
                c.numeric_scale,
                c.numeric_precision,
                CASE WHEN pk.column_name IS NOT NULL THEN 1 ELSE 0 END AS is_primary_key,
                CASE WHEN c.column_default LIKE 'nextval(%' OR c.is_identity = 'YES' THEN 1 ELSE 0 END AS is_identity,
                col_description(format('%I.%I', c.table_schema, c.table_name)::regclass::oid, a.attnum) AS comment,
                c.column_default
            FROM information_schema.columns c
            LEFT JOIN (
                SELECT kcu.table_schema, kcu.table_name, kcu.column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu
                  ON tc.constraint_name = kcu.constraint_name
                 AND tc.table_schema = kcu.table_schema
               WHERE tc.constraint_type = 'PRIMARY KEY'
            ) pk
              ON pk.table_schema = c.table_schema
             AND pk.table_name = c.table_name
             AND pk.column_name = c.column_name
            JOIN pg_attribute a
              ON a.attname = c.column_name
             AND a.attrelid = format('%I.%I', c.table_schema, c.table_name)::regclass
           WHERE c.table_schema = @schemaName AND c.table_name = @tableName
           ORDER BY c.ordinal_position;";

                var p1 = cmd.CreateParameter();
                p1.ParameterName = "@schemaName";
                p1.Value = _schema;
                cmd.Parameters.Add(p1);

                var p2 = cmd.CreateParameter();
                p2.ParameterName = "@tableName";
                p2.Value = tableName;
                cmd.Parameters.Add(p2);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // data_type holds the information_schema spelling, e.g. character varying,
                    // integer or numeric, and that text is what later goes back through
                    // BuildPgSqlColumnType during updates.
                    var dataType = reader.GetString(1);
                    var isNumeric =
                        dataType.Equals("numeric", StringComparison.OrdinalIgnoreCase) ||
                        dataType.Equals("decimal", StringComparison.OrdinalIgnoreCase);

                    int? length = null;
                    if (!reader.IsDBNull(2))
                    {
                        // character_maximum_length is kept only when it lies between 1 and
                        // int.MaxValue; otherwise Length stays null.
                        var len = Convert.ToInt64(reader.GetValue(2));
                        if (len > 0 && len <= int.MaxValue)
                            length = (int)len;
                    }

                    int? scale = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5));
                    // For numeric columns, precision and scale become Length and Scale, e.g.
                    // numeric(10,2) gives Length 10 and Scale 2. Integer types also report a
                    // numeric_precision, but it is ignored because isNumeric is false.
                    int? precision = reader.IsDBNull(6) ? null : Convert.ToInt32(reader.GetValue(6));

                    var defaultRaw = reader.IsDBNull(10) ? null : reader.GetString(10);
                    // Defaults are normalized, so 'abc'::character varying becomes abc, and a
                    // nextval default becomes null, which is stored below as an empty string.
                    var defaultForColumn = defaultRaw == null ? null : NormalizePgSqlDefault(defaultRaw);

                    columns.Add(new TableColumnDto
                    {
                        ColumnName = reader.GetString(0),
                        DataType = dataType,
                        // 数值列的列表/查询长度按 precision 取，其余类型按 character_maximum_length
                        Length = isNumeric ? precision : length,
                        Scale = isNumeric ? scale : null,
                        IsNullable = string.Equals(reader.GetString(3), "YES", StringComparison.OrdinalIgnoreCase),
                        Order = Convert.ToInt32(reader.GetValue(4)),
                        IsPrimaryKey = !reader.IsDBNull(7) && Convert.ToInt32(reader.GetValue(7)) == 1,
                        IsIdentity = !reader.IsDBNull(8) && Convert.ToInt32(reader.GetValue(8)) == 1,
                        Comment = reader.IsDBNull(9) ? null : reader.GetString(9),
                        DefaultValue = defaultForColumn ?? string.Empty
                    });
                }

                // TableName echoes the argument rather than a catalog value.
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
        /// Brings the table in line with request.Columns by diffing them against the live
        /// definition. The order of steps matters: renames come first so later steps see the new
        /// names, drops come near the end, and the primary key is rebuilt last.
        /// </summary>
        private async Task UpdateTablePgSqlAsync(UpdateTableRequest request)
        {
            var conn = _context.Database.GetDbConnection();
            var shouldClose = conn.State != ConnectionState.Open;
            try
            {
                // Opening the connection before GetTableInfoPgSqlAsync means that call finds it
                // open and leaves it open, so it remains usable for the ALTER statements that
                // follow.
                if (shouldClose)
                    await conn.OpenAsync();

                var existing = await GetTableInfoPgSqlAsync(request.TableName)
                               ?? throw new InvalidOperationException("Table not found.");

                // Keyed with ordinal comparison, so Name and name are separate keys; this map is
                // updated as renames are applied.
                var existingByName = existing.Columns.ToDictionary(
                    c => c.ColumnName,
                    c => c,
                    StringComparer.Ordinal);
                // The requested names, also compared ordinally; any existing column whose name is
                // missing from this set will be dropped.
                var newNames = request.Columns.Select(c => c.ColumnName).ToHashSet(StringComparer.Ordinal);

                // 1）重命名：OriginalColumnName 用于表示旧列名
                var renames = request.Columns
                    .Where(c => c.IsDbField
                                && !string.IsNullOrWhiteSpace(c.OriginalColumnName)
                                && c.OriginalColumnName != c.ColumnName
                                && existingByName.Keys.Any(k => string.Equals(k, c.OriginalColumnName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // A rename needs IsDbField, a non-blank OriginalColumnName that differs from
                // ColumnName, and an existing column that matches it ignoring case. For example,
                // OriginalColumnName UserName with ColumnName user_name renames an existing
                // username column.
                foreach (var c in renames)
                {
                    // 实际列名可能与 OriginalColumnName 大小写不同（PG 会小写存储）
                    var actualKey = existingByName.Keys.FirstOrDefault(k =>
                        string.Equals(k, c.OriginalColumnName, StringComparison.OrdinalIgnoreCase));
                    if (actualKey == null) continue;
                    // The old name uses the catalog's spelling from the map, so the quoted
                    // identifier matches the actual column.
                    var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" RENAME COLUMN \"{actualKey.Replace("\"", "\"\"")}\" TO \"{c.ColumnName.Replace("\"", "\"\"")}\";";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // 本地模型同步，避免后续“新增列”误判
                    if (existingByName.TryGetValue(actualKey, out var old))
                    {
                        existingByName.Remove(actualKey);
                        // Re-keys a copy under the new name with the old attributes, so the drop,
                        // add and modify steps treat it as existing and neither drop nor re-add
                        // it.
                        existingByName[c.ColumnName] = new TableColumnDto
                        {
                            ColumnName = c.ColumnName,
                            DataType = old.DataType,
                            Length = old.Length,
                            Scale = old.Scale,
                            IsNullable = old.IsNullable,
                            IsPrimaryKey = old.IsPrimaryKey,
                            IsIdentity = old.IsIdentity,
                            Comment = old.Comment,
                            DefaultValue = old.DefaultValue ?? "",
                            Order = old.Order
                        };
                    }
                }

                // 2）删除：当前存在但在新定义里没出现
                var columnsToDrop = existingByName.Keys.Except(newNames, StringComparer.Ordinal).ToList();

                // 3）新增列
                var addedColumns = request.Columns
                    .Where(c => !existingByName.ContainsKey(c.ColumnName))
                    .OrderBy(c => c.Order)
                    .ToList();

                // Each new column gets its own ADD COLUMN, followed right away by its comment.
                // Here identity needs only IsIdentity and an INTEGER or BIGINT type, not primary
                // key membership.
                foreach (var column in addedColumns)
                {
                    var typeStr = BuildPgSqlColumnType(column);
                    var identity = column.IsIdentity && (typeStr.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase) || typeStr.StartsWith("BIGINT", StringComparison.OrdinalIgnoreCase))
                        ? " GENERATED ALWAYS AS IDENTITY"
                        : string.Empty;
                    // A primary key column is NOT NULL even if IsNullable is set; adding a NOT
                    // NULL column with no default fails when the table already has rows.
                    var nullable = column.IsNullable && !column.IsPrimaryKey ? "NULL" : "NOT NULL";
                    var defaultClause = FormatDefaultForPgSql(column.DefaultValue, typeStr);
                    var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ADD COLUMN \"{EscapeIdentifier(column.ColumnName)}\" {typeStr}{identity} {nullable}{defaultClause};";

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                        if (!string.IsNullOrWhiteSpace(column.Comment))
                        {
                            var commentSql = $"COMMENT ON COLUMN \"{EscapeIdentifier(request.TableName)}\".\"{EscapeIdentifier(column.ColumnName)}\" IS '{column.Comment.Replace("'", "''")}';";
                            using var cmdComment = conn.CreateCommand();
                            cmdComment.CommandText = commentSql;
                            await cmdComment.ExecuteNonQueryAsync();
                        }
                    }
                }

                // 4）修改已有列（类型 / Nullable / Default / Identity / 注释）
                var modifiedColumns = request.Columns.Where(c => existingByName.ContainsKey(c.ColumnName)).ToList();
                // Candidates are the requested columns whose names are in the map. That includes
                // renamed columns and excludes the ones just added, because adding does not touch
                // the map.
                foreach (var column in modifiedColumns)
                {
                    var typeStr = BuildPgSqlColumnType(column);
                    var old = existingByName[column.ColumnName];
                    // Both sides go through the same mapping, e.g. an existing character varying
                    // with Length 50 and a requested varchar with Length 50 both give VARCHAR(50),
                    // so no ALTER is sent.
                    var typeChanged = !string.Equals(
                        BuildPgSqlColumnType(old),
                        typeStr,
                        StringComparison.OrdinalIgnoreCase);
                    var nullableChanged = old.IsNullable != column.IsNullable;
                    // Compares the normalized stored default with the requested text after
                    // trimming, e.g. a stored 'abc'::character varying, read back as abc, equals a
                    // request of abc.
                    var defaultChanged = (old.DefaultValue ?? "").Trim() != (column.DefaultValue ?? "").Trim();
                    var isIntLike = typeStr.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase) || typeStr.StartsWith("BIGINT", StringComparison.OrdinalIgnoreCase);
                    var wantIdentity = column.IsIdentity && column.IsPrimaryKey && isIntLike;
                    // Identity is compared only for INTEGER or BIGINT types; for any other type a
                    // differing IsIdentity flag is ignored.
                    var identityChanged = isIntLike && old.IsIdentity != wantIdentity;
                    var commentChanged = (old.Comment ?? "").Trim() != (column.Comment ?? "").Trim();

                    // Unchanged columns are skipped; otherwise each changed aspect gets its own
                    // statement, in the order below.
                    if (!(typeChanged || nullableChanged || defaultChanged || identityChanged || commentChanged))
                        continue;

                    if (typeChanged)
                    {
                        // No USING clause is given, so PostgreSQL must be able to convert the
                        // existing values to the new type implicitly, or the statement throws.
                        var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" TYPE {typeStr};";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    if (nullableChanged)
                    {
                        // The statement follows the requested state rather than the flag
                        // difference alone, so a primary key column is set NOT NULL even when its
                        // request says nullable.
                        var part = column.IsNullable && !column.IsPrimaryKey
                            ? "DROP NOT NULL"
                            : "SET NOT NULL";
                        var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" {part};";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    if (defaultChanged)
                    {
                        var defPart = FormatDefaultForPgSql(column.DefaultValue, typeStr);
                        // A blank requested default produces an empty clause, which leads to DROP
                        // DEFAULT instead.
                        if (!string.IsNullOrWhiteSpace(defPart))
                        {
                            // Trim removes the clause's leading space, so the statement reads SET
                            // DEFAULT followed by the value.
                            var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" SET {defPart.Trim()};";
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = sql;
                            await cmd.ExecuteNonQueryAsync();
                        }
                        else
                        {
                            var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" DROP DEFAULT;";
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = sql;
                            // Any error from DROP DEFAULT is swallowed, and the update carries on
                            // with the next aspect.
                            try { await cmd.ExecuteNonQueryAsync(); } catch { }
                        }
                    }

                    if (identityChanged)
                    {
                        // Adding identity uses BY DEFAULT, so explicit values can still be
                        // inserted. IF EXISTS below makes the drop a no-op when the column has no
                        // identity, e.g. when old.IsIdentity came from a nextval default.
                        if (wantIdentity && !old.IsIdentity)
                        {
                            var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" ADD GENERATED BY DEFAULT AS IDENTITY;";
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = sql;
                            await cmd.ExecuteNonQueryAsync();
                        }
                        else if (!wantIdentity && old.IsIdentity)
                        {
                            var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" ALTER COLUMN \"{EscapeIdentifier(column.ColumnName)}\" DROP IDENTITY IF EXISTS;";
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = sql;
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }

                    if (commentChanged)
                    {
                        // A blank comment becomes IS NULL, which removes any existing comment.
                        var commentPart = string.IsNullOrWhiteSpace(column.Comment)
                            ? "NULL"
                            : "'" + column.Comment.Replace("'", "''") + "'";
                        var sql = $"COMMENT ON COLUMN \"{EscapeIdentifier(request.TableName)}\".\"{EscapeIdentifier(column.ColumnName)}\" IS {commentPart};";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // 5）删列（放在最后）
                foreach (var colName in columnsToDrop)
                {
                    // Drops run after the adds and changes, using the names left in the map after
                    // renames.
                    var sql = $"ALTER TABLE \"{EscapeIdentifier(request.TableName)}\" DROP COLUMN \"{EscapeIdentifier(colName)}\";";
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // 6）主键（PostgreSQL 主键是约束，直接 DROP/ADD）
                var newPkCols = request.Columns
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                // Old key columns come from the map after renames, so a renamed key column is
                // compared under its new name. Both lists follow Order, and SequenceEqual is order
                // sensitive, so a reordered key also triggers a rebuild.
                var oldPkCols = existingByName.Values
                    .Where(c => c.IsPrimaryKey)
                    .OrderBy(c => c.Order)
                    .Select(c => c.ColumnName)
                    .ToList();

                if (!newPkCols.SequenceEqual(oldPkCols))
                {
                    // 查找当前主键约束名
                    var existingPkNames = new List<string>();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Reads the live primary key constraint names from pg_constraint, because
                        // they need not match the PK_ name this code creates.
                        cmd.CommandText = @"
                SELECT c.conname
                FROM pg_constraint c
                JOIN pg_class t ON c.conrelid = t.oid
                JOIN pg_namespace n ON n.oid = t.relnamespace
                WHERE c.contype = 'p'
                  AND n.nspname = @schemaName
                  AND t.relname = @tableName;";
                        var p1 = cmd.CreateParameter();
                        p1.ParameterName = "@schemaName";
                        p1.Value = _schema;
                        cmd.Parameters.Add(p1);

                        var p2 = cmd.CreateParameter();
                        p2.ParameterName = "@tableName";
                        p2.Value = request.TableName;
                        cmd.Parameters.Add(p2);

                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                            existingPkNames.Add(reader.GetString(0));
                    }

                    foreach (var pkName in existingPkNames)
                    {
                        // Unlike the other ALTER statements, this one names the table together
                        // with the schema.
                        var sql = $"ALTER TABLE \"{EscapeIdentifier(_schema)}\".\"{EscapeIdentifier(request.TableName)}\" DROP CONSTRAINT \"{EscapeIdentifier(pkName)}\";";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // With no requested key columns the old key is only dropped; otherwise a new
                    // constraint named PK_ plus the table name is added over the columns in Order.
                    if (newPkCols.Any())
                    {
                        var colList = string.Join(", ", newPkCols.Select(c => "\"" + EscapeIdentifier(c) + "\""));
                        var sql = $"ALTER TABLE \"{EscapeIdentifier(_schema)}\".\"{EscapeIdentifier(request.TableName)}\" ADD CONSTRAINT \"PK_{EscapeIdentifier(request.TableName)}\" PRIMARY KEY ({colList});";
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = sql;
                        await cmd.ExecuteNonQueryAsync();
                    }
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
