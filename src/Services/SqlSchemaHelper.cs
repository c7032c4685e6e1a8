/*
 * Checks a user-supplied SQL query against keyword and pattern blocklists and, if it passes, runs
 * it with CommandBehavior.SchemaOnly inside a transaction to learn its result columns, which
 * become SqlColumnSchemaInfo entries for entity model generation. IsValidSql and GetSchemaFromSql
 * apply the same three guards in the same order before touching the database: forbidden keywords,
 * database-specific patterns, then the sys_user password column. Both get their connection from
 * the DbContext resolved by service name through HttpContext.Current.RequestServices. Each
 * schema-table row goes through RowToColumnInfo, which reads cells with GetRowValue and picks a C#
 * type name with DbTypeToCSharpType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Utilities;

namespace TorveLix.Builder.Services
{
    /// <summary>
    /// SQL 列结构信息（用于生成实体模型）
    /// </summary>
    public class SqlColumnSchemaInfo
    {
        public string ColumnName { get; set; } = string.Empty;
        /// <summary>
        /// RowToColumnInfo always sets this to an empty string.
        /// </summary>
        public string Comment { get; set; } = string.Empty;
        /// <summary>
        /// Decimal and numeric columns get their NumericPrecision here; other columns get
        /// ColumnSize, with zero or negative sizes stored as null.
        /// </summary>
        public int? Length { get; set; }
        /// <summary>
        /// Taken from the schema row's NumericScale, and null when the provider gives none.
        /// </summary>
        public int? Scale { get; set; }
        /// <summary>C# 类型名，如 string、int、DateTime、bool</summary>
        public string DataType { get; set; } = string.Empty;
        /// <summary>
        /// Provider type name as reported by the reader, falling back to the schema row's
        /// DataTypeName, kept in its original case.
        /// </summary>
        public string DbDataType { get; set; } = string.Empty;
        /// <summary>
        /// Stays true unless the schema row has a non-null AllowDBNull cell.
        /// </summary>
        public bool IsNullable { get; set; } = true;
        /// <summary>列序号（从 0 开始，与 SQL 中该列顺序一致）</summary>
        public int Ordinal { get; set; }
    }

    /// <summary>
    /// SQL 语句执行与结果结构解析
    /// </summary>
    public static class SqlSchemaHelper
    {
        /// <summary>
        /// 校验 SQL 语句是否合法且可执行
        /// </summary>
        public static (bool Result, string ErrorMsg) IsValidSql(string sql, string dbService = "SysDbContext")
        {
            // Empty or whitespace SQL is reported valid without any check or database access.
            if (string.IsNullOrWhiteSpace(sql))
                return (true, string.Empty);//为空则忽略
            try
            {
                // The database type name, compared below against MySql, MsSql and PgSql, selects
                // which dialect-specific checks apply.
                var dbType = DbRelativeCache.GetDbType(dbService);

                if (ContainsForbiddenKeywords(sql, dbType, out var keyword))
                    return (false, $"sql包含禁止操作：{keyword}");

                if (ContainsDbSpecificForbiddenPatterns(sql, dbType, out var guardPattern))
                    return (false, $"sql包含禁止模式：{guardPattern}");

                if (ContainsSysUserUserPwdReference(sql))
                    return (false, "禁止查询 `sys_user`.`UserPwd` 字段。");
                // The guards above run first, so blocked text never reaches the server.
                var conn = GetDbConnection(dbService);
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                // The transaction is disposed without Commit, which rolls back anything the
                // statement did; SchemaOnly asks the provider for column metadata instead of rows.
                using var tx = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                // Reaching this line is the success signal: any parse or permission error from the
                // server surfaces as an exception and becomes a failure message below.
                using var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when present, otherwise the outer one.
                return (false, "sql执行未通过,请检查sql," + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        /// <summary>
        /// 检测 SQL 语句是否包含危险关键字
        /// </summary>
        private static bool ContainsForbiddenKeywords(string statement, string dbType, out string keyword)
        {
            keyword = string.Empty;
            if (string.IsNullOrWhiteSpace(statement))
                return false;

            // Each entry pairs the lowercase token to search for with the uppercase name reported
            // back; the first match in array order is the one reported.
            var forbiddenKeywords = new[]
            {
                ("delete", "DELETE"),
                ("update", "UPDATE"),
                ("insert", "INSERT"),
                ("merge", "MERGE"),
                ("drop", "DROP"),
                ("truncate", "TRUNCATE"),
                ("alter", "ALTER"),
                ("create", "CREATE"),
                ("grant", "GRANT"),
                ("revoke", "REVOKE"),
                ("call", "CALL"),
                ("exec", "EXEC"),
                ("execute", "EXECUTE"),
                ("commit", "COMMIT"),
                ("rollback", "ROLLBACK"),
                ("use", "USE"),
                ("into", "INTO")
            };

            foreach (var (token, displayName) in forbiddenKeywords)
            {
                // Word boundaries keep identifiers that merely contain a keyword from matching:
                // updated_at does not match update, and created_time does not match create.
                var pattern = @"\b" + Regex.Escape(token) + @"\b";
                if (Regex.IsMatch(statement, pattern, RegexOptions.IgnoreCase))
                {
                    keyword = displayName;
                    return true;
                }
            }

            // MySQL only: INTO OUTFILE or INTO DUMPFILE, with any whitespace between the two
            // words.
            if (string.Equals(dbType, "MySql", StringComparison.OrdinalIgnoreCase)&&
                Regex.IsMatch(statement, @"\binto\s+(?:out|dump)file\b", RegexOptions.IgnoreCase))
            {
                keyword = "INTO OUTFILE/DUMPFILE";
                return true;
            }

            return false;
        }

        /// <summary>
        /// 拦截 sys_user 表包含 UserPwd 字段的查询（含 select *、u.* 这类查询全部列的写法）
        /// </summary>
        private static bool ContainsSysUserUserPwdReference(string statement)
        {
            if (string.IsNullOrWhiteSpace(statement))
                return false;
            // A table such as sys_user_role does not trigger this check, because the underscore
            // after sys_user is a word character and leaves no boundary.
            if (!Regex.IsMatch(statement, @"\bsys_user\b", RegexOptions.IgnoreCase))
                return false;

            // Any quoted or bare spelling of UserPwd blocks the query, and so does a star
            // selection, since select * or u.* returns the column without naming it. The last
            // pattern catches a star after select, distinct, TOP n or TOP (n), a comma or a dot,
            // e.g. select u.* from sys_user u; count(*) does not match because its star follows a
            // parenthesis.
            return Regex.IsMatch(statement, @"\bUserPwd\b", RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(statement, @"\[`UserPwd`\]", RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(statement, @"\[\s*UserPwd\s*\]", RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(statement, "\"UserPwd\"", RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(statement, @"(?:\bselect|\bdistinct|\btop\s*\(?\s*\d+\s*\)?|,|\.)\s*\*", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 检测针对指定数据库的禁止模式（SELECT INTO、COPY 等）
        /// </summary>
        private static bool ContainsDbSpecificForbiddenPatterns(string statement, string dbType, out string pattern)
        {
            pattern = string.Empty;
            if (string.IsNullOrWhiteSpace(statement))
                return false;

            // SELECT ... INTO creates a new table in SQL Server and PostgreSQL, so it is refused
            // there unless the target is temporary.
            if (string.Equals(dbType, "MsSql", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dbType, "PgSql", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(dbType, "MsSql", StringComparison.OrdinalIgnoreCase))
                {
                    // The lazy [\s\S]*? spans line breaks between select and into; the (?!#)
                    // lookahead lets select a into #tmp from t through, while select a into dbo.t2
                    // from t matches.
                    if (Regex.IsMatch(statement, @"\bselect\b[\s\S]*?\binto\b\s+(?!#)[^\s]+\s+\bfrom\b", RegexOptions.IgnoreCase))
                    {
                        pattern = "SELECT ... INTO table (non-temp)";
                        return true;
                    }
                }
                else
                {
                    // select * into temp t from x does not match, because the lookahead rejects a
                    // target starting with temp or temporary followed by a word boundary.
                    if (Regex.IsMatch(statement, @"\bselect\b[\s\S]*?\binto\b\s+(?!temp(?:orary)?\b)[^\s]+\s+\bfrom\b", RegexOptions.IgnoreCase))
                    {
                        pattern = "SELECT ... INTO table";
                        return true;
                    }
                }
            }

            // PostgreSQL COPY can read or write server files, so any whole-word copy is refused.
            if (string.Equals(dbType, "PgSql", StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(statement, @"\bcopy\b", RegexOptions.IgnoreCase))
            {
                pattern = "COPY";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the DbContext type for the service name from DbRelativeCache, fetches that
        /// context from the current request's services, and returns its underlying connection;
        /// callers here open and close it but never dispose it, since it belongs to the context.
        /// </summary>
        private static DbConnection GetDbConnection(string dbService = "SysDbContext")
        {
            var contextType = DbRelativeCache.GetDbContextType(dbService);
            var dbContext = (BaseDbContext)HttpContext.Current.RequestServices.GetService(contextType)!;
            return dbContext.Database.GetDbConnection();
        }

        /// <summary>
        /// 执行 SQL 并返回结果集列结构（列名、类型、长度、是否可空）
        /// </summary>
        public static List<SqlColumnSchemaInfo> GetSchemaFromSql(string sql, string dbService = "SysDbContext")
        {
            var result = new List<SqlColumnSchemaInfo>();
            var dbType = DbRelativeCache.GetDbType(dbService);
            // Unlike IsValidSql, the guards throw here, with the same messages IsValidSql returns.
            if (ContainsForbiddenKeywords(sql, dbType, out var keyword))
                throw new Exception($"sql包含禁止操作：{keyword}");
            if (ContainsDbSpecificForbiddenPatterns(sql, dbType, out var guardPattern))
                throw new Exception($"sql包含禁止模式：{guardPattern}");
            if (ContainsSysUserUserPwdReference(sql))
                throw new Exception("禁止查询 `sys_user`.`UserPwd` 字段。");

            var conn = GetDbConnection(dbService);
            // Opened only when closed, so an already open connection of the same context is
            // reused.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }

            try
            {
                // using declarations dispose in reverse order: reader, then command, then the
                // uncommitted transaction.
                using var tx = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                using var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                if (reader == null)
                    return result;

                // GetSchemaTable yields one DataRow per result column; a missing or empty table
                // gives an empty list, not an error.
                var schemaTable = reader.GetSchemaTable();
                if (schemaTable == null || schemaTable.Rows.Count == 0)
                    return result;

                // position counts rows, so each column's Ordinal is its index in the reader, e.g.
                // the third select-list column gets 2.
                var position = 0;
                foreach (DataRow row in schemaTable.Rows)
                {
                    var info = RowToColumnInfo(row, reader, position++);
                    if (info != null)
                        result.Add(info);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Rethrows with the original message and inner exception so callers still see the
                // provider's error text.
                throw new Exception(ex.Message, ex.InnerException);
            }
            finally
            {
                // Runs after success or failure, closing the connection whenever it is open on
                // exit.
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Builds one SqlColumnSchemaInfo from a schema-table row: the reader supplies the provider
        /// type name for the same ordinal, and the row supplies name, .NET type, sizes and
        /// nullability.
        /// </summary>
        private static SqlColumnSchemaInfo? RowToColumnInfo(DataRow row, DbDataReader reader, int ordinal)
        {
            // ColumnName is the name as it appears in the result; BaseColumnName is used only when
            // ColumnName is missing or DBNull.
            var columnName = GetRowValue<string>(row, "ColumnName") ?? GetRowValue<string>(row, "BaseColumnName");
            var netType = GetRowValue<Type>(row, "DataType");
            var netTypeName = netType?.Name ?? GetRowValue<string>(row, "DataTypeName") ?? string.Empty;
            var dbDataType = string.Empty;
            if (reader != null && ordinal >= 0 && ordinal < reader.FieldCount)
            {
                // A failing GetDataTypeName is swallowed so one unusual column cannot abort the
                // schema read; the row's DataTypeName is tried next.
                try { dbDataType = reader.GetDataTypeName(ordinal) ?? string.Empty; } catch { }
            }
            if (string.IsNullOrEmpty(dbDataType))
                dbDataType = GetRowValue<string>(row, "DataTypeName") ?? string.Empty;
            var columnSize = GetRowValue<int?>(row, "ColumnSize");
            var numericPrecision = GetRowValue<int?>(row, "NumericPrecision");
            var numericScale = GetRowValue<int?>(row, "NumericScale");

            int? length = columnSize;
            int? scale = numericScale;
            // Zero or negative sizes become null, e.g. a ColumnSize of -1 gives Length null.
            if (length.HasValue && length.Value <= 0)
                length = null;

            // For decimal or numeric .NET types the length becomes the precision: NumericPrecision
            // 18 and NumericScale 2 give Length 18 and Scale 2, whatever ColumnSize says.
            if (netType != null)
            {
                if (netTypeName.Contains("Decimal", StringComparison.OrdinalIgnoreCase) || netTypeName.Contains("Numeric", StringComparison.OrdinalIgnoreCase))
                    length = numericPrecision;
            }

            var isNullable = true;
            // A missing AllowDBNull column or a DBNull cell leaves the column nullable.
            if (row.Table.Columns.Contains("AllowDBNull"))
            {
                var allowDbNull = row["AllowDBNull"];
                if (allowDbNull != null && allowDbNull != DBNull.Value)
                    isNullable = Convert.ToBoolean(allowDbNull);
            }

            // The provider type name takes priority; the .NET type and its name serve only as
            // fallbacks.
            var dataType = DbTypeToCSharpType(dbDataType, netType, netTypeName);

            return new SqlColumnSchemaInfo
            {
                ColumnName = columnName ?? string.Empty,
                Comment = string.Empty,
                Length = length,
                Scale = scale,
                DataType = dataType,
                DbDataType = dbDataType,
                IsNullable = isNullable,
                Ordinal = ordinal
            };
        }

        /// <summary>
        /// 将底层库（MySQL/.../SqlServer/PostgreSQL）类型或 .NET 类型映射为易读的 C# 类型名称：string、int、DateTime、bool 等。
        /// </summary>
        private static string DbTypeToCSharpType(string dbDataType, Type? netType, string? netTypeName)
        {
            // 1. 优先按数据库类型映射（已考虑大小写，统一小写比较）
            var dbLower = (dbDataType ?? string.Empty).Trim().ToLowerInvariant();
            // Only exact names match, so a name carrying extra text, such as varchar(50), falls
            // through to the .NET-type checks.
            if (!string.IsNullOrEmpty(dbLower))
            {
                switch (dbLower)
                {
                    case "uniqueidentifier": // SQL Server
                    case "uuid": // PostgreSQL
                        // Returned in lowercase as guid, the same spelling the fallbacks below
                        // use.
                        return "guid";

                    case "bool":
                    case "bit":
                    case "boolean":
                        return "bool";

                    case "tinyint":
                        return "byte";

                    case "int2":
                    case "smallint":
                        return "short";

                    case "int4":
                    case "year":
                    case "int":
                    case "integer":
                    case "mediumint":
                        return "int";

                    case "int8":
                    case "bigint":
                        return "long";

                    case "real":
                    case "float4":
                        return "float";

                    case "double":
                    case "float8":
                    case "float":
                        return "double";

                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                        return "decimal";

                    case "time":
                        return "TimeSpan";

                    case "timestamp": // SQL Server 的 timestamp 即 rowversion（byte[]）
                        // The reported .NET type decides: byte[] gives byte[], anything else gives
                        // DateTime.
                        return netType == typeof(byte[]) ? "byte[]" : "DateTime";

                    case "date":
                    case "datetime":
                    case "datetime2":
                    case "smalldatetime":
                        return "DateTime";

                    case "char":
                    case "text":
                    case "xml":
                    case "varchar":
                    case "nvarchar":
                    case "tinytext":
                    case "longtext":
                    case "nchar":
                    case "ntext":
                    case "mediumtext":
                        return "string";

                    case "blob":
                    case "tinyblob":
                    case "longblob":
                    case "varbinary":
                    case "image":
                    case "bytea":
                    case "mediumblob":
                        return "byte[]";
                }
            }

            // 2. 再按 .NET 类型兜底
            if (netType != null)
            {
                // Each test is an exact type equality, so nullable and plain forms are listed
                // together and their order does not matter.
                if (netType == typeof(bool) || netType == typeof(bool?)) return "bool";
                if (netType == typeof(byte) || netType == typeof(byte?)) return "byte";
                if (netType == typeof(short) || netType == typeof(short?)) return "short";
                if (netType == typeof(int) || netType == typeof(int?)) return "int";
                if (netType == typeof(long) || netType == typeof(long?)) return "long";
                if (netType == typeof(float) || netType == typeof(float?)) return "float";
                if (netType == typeof(double) || netType == typeof(double?)) return "double";
                if (netType == typeof(decimal) || netType == typeof(decimal?)) return "decimal";
                if (netType == typeof(DateTime) || netType == typeof(DateTime?)) return "DateTime";
                if (netType == typeof(TimeSpan) || netType == typeof(TimeSpan?)) return "TimeSpan";
                if (netType == typeof(Guid) || netType == typeof(Guid?)) return "guid";
                if (netType == typeof(string)) return "string";
                if (netType == typeof(byte[])) return "byte[]";
            }

            // Last resort when neither the provider name nor a Type object matched; these are
            // substring tests, so order decides, e.g. DateTimeOffset contains DateTime and yields
            // DateTime, and SByte contains Byte and yields byte.
            if (!string.IsNullOrEmpty(netTypeName))
            {
                if (netTypeName.IndexOf("Boolean", StringComparison.OrdinalIgnoreCase) >= 0) return "bool";
                if (netTypeName.IndexOf("Byte", StringComparison.OrdinalIgnoreCase) >= 0) return "byte";
                if (netTypeName.IndexOf("Int16", StringComparison.OrdinalIgnoreCase) >= 0) return "short";
                if (netTypeName.IndexOf("Int32", StringComparison.OrdinalIgnoreCase) >= 0) return "int";
                if (netTypeName.IndexOf("Int64", StringComparison.OrdinalIgnoreCase) >= 0) return "long";
                if (netTypeName.IndexOf("Single", StringComparison.OrdinalIgnoreCase) >= 0) return "float";
                if (netTypeName.IndexOf("Double", StringComparison.OrdinalIgnoreCase) >= 0) return "double";
                if (netTypeName.IndexOf("Decimal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    netTypeName.IndexOf("Numeric", StringComparison.OrdinalIgnoreCase) >= 0) return "decimal";
                if (netTypeName.IndexOf("DateTime", StringComparison.OrdinalIgnoreCase) >= 0) return "DateTime";
                if (netTypeName.IndexOf("TimeSpan", StringComparison.OrdinalIgnoreCase) >= 0) return "TimeSpan";
                if (netTypeName.IndexOf("Guid", StringComparison.OrdinalIgnoreCase) >= 0) return "guid";
                if (netTypeName.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0) return "string";
            }

            // Anything unrecognized, including an empty name with a null type, becomes string.
            return "string";
        }

        /// <summary>
        /// Reads one schema-row cell as T, returning default(T) when the column is absent, the cell
        /// is null or DBNull, or conversion fails, so callers see null for missing metadata instead
        /// of an exception.
        /// </summary>
        private static T? GetRowValue<T>(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
                return default;
            var val = row[columnName];
            if (val == null || val == DBNull.Value)
                return default;
            var type = typeof(T);
            // Strings use ToString, so a non-string cell comes back as its text form.
            if (type == typeof(string))
                return (T)(object)(val.ToString() ?? string.Empty);
            // A Type is never converted: only a cell already holding a Type object is returned.
            if (type == typeof(Type))
                return val is Type t ? (T)(object)t : default;
            if (type == typeof(int?) || type == typeof(int))
            {
                // Convert.ToInt32 accepts other numeric cells, e.g. a long 255 gives 255; values
                // outside Int32 range throw inside Convert and give default.
                try { return (T)(object)Convert.ToInt32(val); }
                catch { return default; }
            }
            try
            {
                // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used,
                // e.g. a request for bool? converts to bool.
                var nonNull = Nullable.GetUnderlyingType(type) ?? type;
                return (T)Convert.ChangeType(val, nonNull);
            }
            catch { return default; }
        }
    }
}
