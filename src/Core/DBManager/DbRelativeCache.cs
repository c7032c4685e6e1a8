/*
 * Maps a database service name to its context type and to its engine name (MySql, PgSql or
 * MsSql). The engine is the setting "<service>:DbType", read from the configuration of the current
 * request, so that two hosts in one process each keep their own.
 */
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;

namespace TorveLix.Core.DBManager
{
    public static class DbRelativeCache
    {
        private static readonly Dictionary<string, Type> DbContextTypes = new()
        {
            [nameof(SysDbContext)] = typeof(SysDbContext)
        };

        public static Type GetDbContextType(string dbService)
        {
            if (!DbContextTypes.TryGetValue(dbService, out var contextType))
                throw new Exception($"未找到数据库服务:{dbService}");
            return contextType;
        }

        public static string GetDbType(string dbService)
        {
            GetDbContextType(dbService);
            return AutofacContainerModule.GetService<IConfiguration>()[$"{dbService}:DbType"] ?? string.Empty;
        }
    }
}
