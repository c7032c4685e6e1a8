/*
 * Chooses a table provider for a named database service. DbRelativeCache supplies the service's
 * context type and engine name. The context is resolved from the current request's services, and
 * the engine name selects the MySQL, PostgreSQL or SQL Server provider. Any other engine name
 * throws.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using TorveLix.Builder.IServices;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;

namespace TorveLix.Builder.Services
{

    public class TableProviderFactory : ITableProviderFactory, IDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public TableProviderFactory(IHttpContextAccessor httpContextAccessor)
        {
            this._httpContextAccessor = httpContextAccessor;
        }
        public ITableDatabaseProvider GetProvider(string dbService)
        {
            Type dbContextType = DbRelativeCache.GetDbContextType(dbService);
            // This needs an active HTTP request. `as` yields null if the resolved service is
            // missing or is not a BaseDbContext, and that null is passed to the provider
            // unchanged.
            var dbContext = _httpContextAccessor.HttpContext.RequestServices.GetService(dbContextType) as BaseDbContext;
            string databaseType = DbRelativeCache.GetDbType(dbService);

            return databaseType switch
            {
                "MySql" => new MySqlTableProvider(dbContext),
                "PgSql" => new PgSqlTableProvider(dbContext),
                "MsSql" => new SqlServerTableProvider(dbContext),
                _ => throw new Exception("数据库未支持"),
            };
        }
    }


}
