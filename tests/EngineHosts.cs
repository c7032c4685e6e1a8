/*
 * The program started in-process once for each engine (and language), over its own HTTP client,
 * with helpers that build requests from the program's own types.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TorveLix.Builder.Services;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Utilities;

namespace TorveLix.Builder.Tests
{
    /// <summary>
    /// One instance is shared by all tests of each class that takes it through IClassFixture, so
    /// every host started here serves all of that class's tests and is disposed once after them.
    /// </summary>
    public class EngineHosts : IDisposable
    {
        /// <summary>
        /// Keyed by "engine/language", e.g. "MySql/zh"; each key owns its own in-process server
        /// with its own configuration.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebApplicationFactory<Program>> _hosts = new();

        public HttpClient Client(string engine, string language = "zh")
        {
            // The first call for a key builds a factory whose settings override the configuration
            // keys SysDbContext:DbType and Language; later calls reuse that factory, but each call
            // returns a new HttpClient to it.
            return _hosts.GetOrAdd($"{engine}/{language}", _ => new WebApplicationFactory<Program>()
                .WithWebHostBuilder(host => host
                    .UseSetting("SysDbContext:DbType", engine)
                    .UseSetting("Language", language)))
                .CreateClient();
        }

        /// <summary>A service scope of the engine's program, for work below HTTP.</summary>
        public IServiceScope Scope(string engine)
        {
            // Called with the default language so the "engine/zh" host exists before the lookup
            // below; the scope always comes from that host, even when an "en" host has been
            // started too.
            Client(engine);
            return _hosts[$"{engine}/zh"].Services.CreateScope();
        }

        /// <summary>Writes rows into the system tables of the engine's database.</summary>
        public void AddCaptions(string engine, params object[] rows)
        {
            // The scope and its context are disposed once SaveChanges returns; rows of any entity
            // type the context maps are inserted as new.
            using var scope = Scope(engine);
            var db = scope.ServiceProvider.GetRequiredService<SysDbContext>();
            db.AddRange(rows);
            db.SaveChanges();
        }

        /// <summary>
        /// Disposing each factory shuts down its in-process host.
        /// </summary>
        public void Dispose()
        {
            foreach (var host in _hosts.Values)
                host.Dispose();
        }

        /// <summary>
        /// A Guid in "N" format is 32 hex digits; the slice keeps the prefix plus the first 12,
        /// e.g. "t_sql_" gives an 18-character name, so repeated runs get fresh names.
        /// </summary>
        public static string NewTableName(string prefix) => $"{prefix}{Guid.NewGuid():N}"[..(prefix.Length + 12)];

        /// <summary>
        /// Scale, identity, comment and default are not parameters; callers set them on the
        /// returned object.
        /// </summary>
        public static TableColumnDto Column(string name, string type, int order, int? length = null, bool nullable = false, bool primaryKey = false)
        {
            return new TableColumnDto { ColumnName = name, DataType = type, Order = order, Length = length, IsNullable = nullable, IsPrimaryKey = primaryKey };
        }

        public static async Task<WebResponseContent> CreateTable(HttpClient client, string tableName, params TableColumnDto[] columns)
        {
            var response = await client.PostAsJsonAsync("/api/table/SysDbContext",
                new CreateTableRequest { TableName = tableName, Columns = columns.ToList() });
            // Throws on any non-success status, so a job that refuses work must still answer 2xx
            // with Status false in the body, as the second create in the create test does.
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<WebResponseContent>())!;
        }
    }
}
