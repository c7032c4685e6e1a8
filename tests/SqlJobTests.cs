/*
 * The SQL check and the result columns of SqlSchemaHelper over HTTP on each engine.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TorveLix.Builder.Services;
using TorveLix.Core.Utilities;
using Xunit;
using static TorveLix.Builder.Tests.EngineHosts;

namespace TorveLix.Builder.Tests
{
    /// <summary>
    /// Shares the EngineHosts fixture, so each engine's host starts once for these tests.
    /// </summary>
    public class SqlJobTests : IClassFixture<EngineHosts>
    {
        private readonly EngineHosts _hosts;

        public SqlJobTests(EngineHosts hosts)
        {
            _hosts = hosts;
        }

        private static async Task<(bool Result, string ErrorMsg)> Check(HttpClient client, string sql)
        {
            // The SQL travels escaped in the query string; the body is read as raw JSON and the
            // camelCase properties result and errorMsg are picked out.
            var json = await client.GetFromJsonAsync<JsonElement>($"/api/sql/check?sql={Uri.EscapeDataString(sql)}");
            return (json.GetProperty("result").GetBoolean(), json.GetProperty("errorMsg").GetString()!);
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task SelectPassesTheCheckAndGivesItsColumnsWithCSharpTypes(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_sql_");
            var amount = Column("amount", "decimal", 4, length: 12, nullable: true);
            // Column has no scale parameter, so it is set afterwards, making amount decimal(12,3).
            amount.Scale = 3;
            // The binary column type differs per engine, blob on MySQL and bytea on PostgreSQL;
            // both must come back as byte[].
            await CreateTable(client, table, Column("id", "int", 1, primaryKey: true), Column("name", "varchar", 2, length: 40, nullable: true),
                Column("created", "datetime", 3, nullable: true), amount, Column("data", engine == "MySql" ? "blob" : "bytea", 5, nullable: true));
            var sql = $"select id, name, created, amount, data from {table} where id > 0";

            // A passing check answers with an empty message, not null.
            Assert.Equal((true, ""), await Check(client, sql));
            // An empty statement passes the check as well.
            Assert.Equal((true, ""), await Check(client, ""));
            // The schema endpoint names the database service and describes each column of the
            // statement's result.
            var columns = await client.GetFromJsonAsync<List<SqlColumnSchemaInfo>>($"/api/sql/schema?dbService=SysDbContext&sql={Uri.EscapeDataString(sql)}");

            Assert.Equal(new[] { "id", "name", "created", "amount", "data" }, columns!.Select(c => c.ColumnName));
            // Types come back as C# type names rather than database ones, e.g. varchar as string
            // and datetime as DateTime.
            Assert.Equal(new[] { "int", "string", "DateTime", "decimal", "byte[]" }, columns.Select(c => c.DataType));
            // Length is the declared size for text (40) and the precision for decimal (12); Scale
            // is the decimal places (3).
            Assert.Equal((40, 12, 3), (columns[1].Length, columns[3].Length, columns[3].Scale));
            // Ordinal is zero-based in the order of the select list.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, columns.Select(c => c.Ordinal));

            await client.DeleteAsync($"/api/table/SysDbContext/{table}");
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task RefusedStatementsNameTheirReason(string engine)
        {
            var client = _hosts.Client(engine);

            // A forbidden statement kind is refused before running, with the keyword named in the
            // message.
            Assert.Equal((false, "sql包含禁止操作：DELETE"), await Check(client, "delete from Sys_TableInfo"));
            // The password column is refused whether it is named through a table alias or reached
            // by *.
            Assert.Equal((false, "禁止查询 `sys_user`.`UserPwd` 字段。"), await Check(client, "select u.UserPwd from sys_user u"));
            Assert.Equal((false, "禁止查询 `sys_user`.`UserPwd` 字段。"), await Check(client, "select * from sys_user"));

            // COPY is a forbidden pattern only on PostgreSQL; on MySQL the statement gets past the
            // pattern check and fails when the database rejects it, so only the generic failure
            // prefix is checked there.
            var copy = await Check(client, "copy Sys_TableInfo to stdout");
            Assert.False(copy.Result);
            if (engine == "PgSql")
                Assert.Equal("sql包含禁止模式：COPY", copy.ErrorMsg);
            else
                Assert.StartsWith("sql执行未通过,请检查sql,", copy.ErrorMsg);

            // A statement that passes the pattern checks but fails in the database is refused with
            // the fixed prefix followed by the database's error, which names the table.
            var rejected = await Check(client, "select id from no_such_table");
            Assert.False(rejected.Result);
            Assert.StartsWith("sql执行未通过,请检查sql,", rejected.ErrorMsg);
            Assert.Contains("no_such_table", rejected.ErrorMsg);

            // Without dbService the schema endpoint still runs the SQL; a database failure there
            // answers 400 with a WebResponseContent whose Message carries the error.
            var schema = await client.GetAsync($"/api/sql/schema?sql={Uri.EscapeDataString("select id from no_such_table")}");
            Assert.Equal(HttpStatusCode.BadRequest, schema.StatusCode);
            var error = await schema.Content.ReadFromJsonAsync<WebResponseContent>();
            Assert.Contains("no_such_table", error!.Message);

            // The schema endpoint applies the same refusal as the check, with the same message;
            // only the message is compared here, not the status.
            schema = await client.GetAsync($"/api/sql/schema?sql={Uri.EscapeDataString("update Sys_TableInfo set TableName = ''")}");
            Assert.Equal("sql包含禁止操作：UPDATE", (await schema.Content.ReadFromJsonAsync<WebResponseContent>())!.Message);
        }
    }
}
