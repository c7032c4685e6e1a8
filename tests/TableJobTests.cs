/*
 * The six table jobs over HTTP on each engine, as the program joins its own classes, and the
 * MySQL provider's shared connection left closed after each job.
 */
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Builder.Services;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Utilities;
using TorveLix.Entity.DomainModels;
using Xunit;
using static TorveLix.Builder.Tests.EngineHosts;

namespace TorveLix.Builder.Tests
{
    /// <summary>
    /// Each test makes tables with fresh names from NewTableName and drops them at its end, so
    /// tests on the same engine do not see each other's tables.
    /// </summary>
    public class TableJobTests : IClassFixture<EngineHosts>
    {
        /// <summary>
        /// SysDbContext in the route names the database service the jobs run against.
        /// </summary>
        private const string Api = "/api/table/SysDbContext";
        private readonly EngineHosts _hosts;

        public TableJobTests(EngineHosts hosts)
        {
            _hosts = hosts;
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task TableExists_TellsACreatedTableFromAMissingOne(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_exists_");

            // The exists route answers a bare JSON boolean.
            Assert.False(await client.GetFromJsonAsync<bool>($"{Api}/exists/{table}"));
            await CreateTable(client, table, Column("Id", "int", 1, primaryKey: true));
            Assert.True(await client.GetFromJsonAsync<bool>($"{Api}/exists/{table}"));

            await client.DeleteAsync($"{Api}/{table}");
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task CreateTable_CreatesOnceAndRefusesANameThatExists(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_create_");
            // Id is primary key and identity; Price is decimal(10,2) with default 0, Created
            // defaults to current_timestamp and Flag is a bit defaulting to true.
            var id = Column("Id", "int", 1, primaryKey: true);
            id.IsIdentity = true;
            var price = Column("Price", "decimal", 3, length: 10, nullable: true);
            price.Scale = 2;
            price.DefaultValue = "0";
            var created = Column("Created", "datetime", 4);
            created.DefaultValue = "current_timestamp";
            var flag = Column("Flag", "bit", 5);
            flag.DefaultValue = "true";

            var first = await CreateTable(client, table, id, Column("Name", "nvarchar", 2, length: 30, nullable: true), price, created, flag);
            // A second create under the same name is refused in the body, not by HTTP status,
            // since CreateTable would throw on a failure status; its column list does not matter.
            var second = await CreateTable(client, table, Column("Id", "int", 1));

            Assert.True(first.Status, first.Message);
            Assert.Equal("创建成功", first.Message);
            Assert.False(second.Status);
            Assert.Equal($"{table}表已存在", second.Message);
            // Reading the table back shows what the database actually stored for each column.
            var info = await client.GetFromJsonAsync<TableInfoDto>($"{Api}/{table}");
            Assert.Equal(new[] { "Id", "Name", "Price", "Created", "Flag" }, info!.Columns.Select(c => c.ColumnName));
            // The stored decimal default can come back in another form, e.g. 0.00; parsing and
            // formatting with "0" compares only the value, giving "0".
            Assert.Equal((10, 2, "0"), (info.Columns[2].Length, info.Columns[2].Scale, decimal.Parse(info.Columns[2].DefaultValue!).ToString("0")));
            // Lower-cased because the engine may report the keyword in capitals.
            Assert.Equal("current_timestamp", info.Columns[3].DefaultValue!.ToLower());
            // The bit default true is read back as "1".
            Assert.Equal("1", info.Columns[4].DefaultValue);

            await client.DeleteAsync($"{Api}/{table}");
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task GetAllTables_LabelsFromSysTableInfoAndPutsLettersFirst(string engine)
        {
            var client = _hosts.Client(engine);
            // The names start with a lower-case letter, an upper-case letter and an underscore;
            // ordinal order would give B, _, a (0x42, 0x5F, 0x61), so the asserted order a, B, _
            // shows letters first regardless of case.
            var lower = NewTableName("a_list_");
            var upper = NewTableName("B_list_");
            var underscore = NewTableName("_list_");
            // Creating them in the reverse of the expected order means creation order alone cannot
            // produce the asserted order.
            foreach (var table in new[] { underscore, upper, lower })
                await CreateTable(client, table, Column("Id", "int", 1, primaryKey: true));
            // Only the upper-case table gets a Sys_TableInfo row; its ColumnCNName becomes the
            // label.
            _hosts.AddCaptions(engine, new Sys_TableInfo { TableName = upper, ColumnCNName = "列表测试" });

            // Each entry is a JSON object with name and label; every other table in the database
            // is listed too, so only relative positions are checked.
            var tables = await client.GetFromJsonAsync<List<JsonElement>>(Api);

            var names = tables!.Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.True(names.IndexOf(lower) < names.IndexOf(upper) && names.IndexOf(upper) < names.IndexOf(underscore));
            string Label(string name) => tables[names.IndexOf(name)].GetProperty("label").GetString()!;
            Assert.Equal("列表测试", Label(upper));
            // A table without a Sys_TableInfo row is labeled with its own name.
            Assert.Equal(lower, Label(lower));

            foreach (var table in new[] { underscore, upper, lower })
                await client.DeleteAsync($"{Api}/{table}");
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task GetTableInfo_ReplacesCommentsByColumnCaptions(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_read_");
            var id = Column("Id", "int", 1, primaryKey: true);
            id.IsIdentity = true;
            var name = Column("Name", "varchar", 2, length: 30, nullable: true);
            name.Comment = "名字";
            var code = Column("Code", "varchar", 3, length: 10);
            code.Comment = "编码";
            await CreateTable(client, table, id, name, code);
            // The Sys_TableColumn caption for Name outranks its database comment.
            _hosts.AddCaptions(engine, new Sys_TableColumn { TableName = table, ColumnName = "Name", ColumnCnName = "姓名" });

            var info = await client.GetFromJsonAsync<TableInfoDto>($"{Api}/{table}");

            Assert.Equal(table, info!.TableName);
            Assert.Equal(new[] { "Id", "Name", "Code" }, info.Columns.Select(c => c.ColumnName));
            // Id has no comment and may come back null or empty, so both map to null; Code keeps
            // its database comment because it has no caption.
            Assert.Equal(new[] { null, "姓名", "编码" }, info.Columns.Select(c => string.IsNullOrEmpty(c.Comment) ? null : c.Comment));
            Assert.True(info.Columns[0].IsPrimaryKey && info.Columns[0].IsIdentity && !info.Columns[0].IsNullable);
            Assert.True(info.Columns[1].IsNullable && info.Columns[1].Length == 30);
            // Every column read back is marked as coming from the database, with its current name
            // as the original name; the update test relies on this to tell renames.
            Assert.All(info.Columns, c => Assert.True(c.IsDbField && c.OriginalColumnName == c.ColumnName));

            await client.DeleteAsync($"{Api}/{table}");
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task UpdateTable_RenamesAddsModifiesDropsAndMovesThePrimaryKey(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_update_");
            var price = Column("Price", "decimal", 4, length: 10, nullable: true);
            price.Scale = 2;
            await CreateTable(client, table, Column("Id", "int", 1, primaryKey: true), Column("Code", "varchar", 2, length: 20),
                Column("Age", "int", 3, nullable: true), Column("Title", "varchar", 5, length: 20, nullable: true), price);
            // The primary key column is in a unique key too, and is still read once.
            using (var scope = _hosts.Scope(engine))
                scope.ServiceProvider.GetRequiredService<SysDbContext>().Database
                    .ExecuteSqlRaw($"ALTER TABLE {table} ADD UNIQUE ({(engine == "MySql" ? "Id" : "\"Id\"")})");

            // Edits start from the read-back columns so that each keeps IsDbField and
            // OriginalColumnName.
            var info = await client.GetFromJsonAsync<TableInfoDto>($"{Api}/{table}");
            // Leaving Price out of the list asks the update to drop it.
            var columns = info!.Columns.Where(c => c.ColumnName != "Price").ToList();
            // Only ColumnName changes; OriginalColumnName stays "Age", which marks this as a
            // rename rather than a new column.
            columns.Single(c => c.ColumnName == "Age").ColumnName = "Years";
            var code = columns.Single(c => c.ColumnName == "Code");
            code.Length = 40;
            // The primary key moves from Id to Code in the same request.
            code.IsPrimaryKey = true;
            columns.Single(c => c.ColumnName == "Id").IsPrimaryKey = false;
            columns.Single(c => c.ColumnName == "Title").ColumnName = "Heading";
            // A column built here has IsDbField false, so the update adds it.
            columns.Add(Column("Note", "text", 9, nullable: true));
            var response = await client.PutAsJsonAsync(Api, new UpdateTableRequest { TableName = table, Columns = columns });
            var result = await response.Content.ReadFromJsonAsync<WebResponseContent>();

            Assert.True(result!.Status, result.Message);
            Assert.Equal("修改成功", result.Message);
            var updated = (await client.GetFromJsonAsync<TableInfoDto>($"{Api}/{table}"))!.Columns;
            // Columns come back by Order: Id 1, Code 2, Years 3, Heading 5, Note 9, with Price (4)
            // gone.
            Assert.Equal(new[] { "Id", "Code", "Years", "Heading", "Note" }, updated.Select(c => c.ColumnName));
            Assert.Equal(new[] { "Code" }, updated.Where(c => c.IsPrimaryKey).Select(c => c.ColumnName));
            Assert.Equal(40, updated[1].Length);
            // The renamed columns keep their nullability.
            Assert.True(updated[2].IsNullable && updated[3].IsNullable);
            // With no default set, renamed columns read back an empty string rather than null.
            Assert.Equal(new[] { "", "" }, new[] { updated[2].DefaultValue, updated[3].DefaultValue });

            var missing = NewTableName("t_missing_");
            // The same column list sent for a table that was never created is refused in the body.
            response = await client.PutAsJsonAsync(Api, new UpdateTableRequest { TableName = missing, Columns = columns });
            result = await response.Content.ReadFromJsonAsync<WebResponseContent>();
            Assert.False(result!.Status);
            Assert.Equal($"{missing}不存在", result.Message);

            await client.DeleteAsync($"{Api}/{table}");
        }

        [Fact]
        public async Task MySqlProvider_LeavesTheSharedConnectionClosedAfterCreateListAndDelete()
        {
            // The provider is built by hand over the scope's SysDbContext, so the connection
            // checked below is the one the provider used.
            using var scope = _hosts.Scope("MySql");
            var db = scope.ServiceProvider.GetRequiredService<SysDbContext>();
            var provider = new MySqlTableProvider(db);
            var table = NewTableName("t_conn_");

            // The collection initializer adds to the Columns list that CreateTableRequest already
            // holds.
            await provider.CreateTableAsync(new CreateTableRequest { TableName = table, Columns = { Column("Id", "int", 1, primaryKey: true) } });
            // The context's DbConnection is shared; each job must leave it closed, checked after
            // create, list and delete.
            Assert.Equal(ConnectionState.Closed, db.Database.GetDbConnection().State);
            Assert.Contains(table, await provider.GetAllTablesAsync());
            Assert.Equal(ConnectionState.Closed, db.Database.GetDbConnection().State);
            await provider.DeleteTableAsync(table);
            Assert.Equal(ConnectionState.Closed, db.Database.GetDbConnection().State);
        }

        [Theory]
        [InlineData("MySql")]
        [InlineData("PgSql")]
        public async Task DeleteTable_DropsATableAndRefusesSystemAndMissingNames(string engine)
        {
            var client = _hosts.Client(engine);
            var table = NewTableName("t_delete_");
            await CreateTable(client, table, Column("Id", "int", 1, primaryKey: true));

            // Reads the body whatever the status, since refusals are judged by Status and Message.
            async Task<WebResponseContent> Delete(HttpClient http, string name) =>
                (await (await http.DeleteAsync($"{Api}/{name}")).Content.ReadFromJsonAsync<WebResponseContent>())!;

            var deleted = await Delete(client, table);
            Assert.True(deleted.Status);
            Assert.Equal("删除成功", deleted.Message);
            Assert.False(await client.GetFromJsonAsync<bool>($"{Api}/exists/{table}"));

            // A second delete finds the table gone and says so.
            var again = await Delete(client, table);
            Assert.False(again.Status);
            Assert.Equal($"{table}不存在", again.Message);

            // A system table name is refused, and the table is still there afterwards.
            var system = await Delete(client, "Sys_TableInfo");
            Assert.False(system.Status);
            Assert.Equal("系统表不能删除,请在数据库操作", system.Message);
            Assert.True(await client.GetFromJsonAsync<bool>($"{Api}/exists/Sys_TableInfo"));

            // A host started with language en gives the refusal in English; SYS_Anything, a name
            // never created here, is refused as a system name despite its different case.
            var english = await Delete(_hosts.Client(engine, "en"), "SYS_Anything");
            Assert.Equal("A system table can't be deleted here; delete it in the database", english.Message);
        }
    }
}
