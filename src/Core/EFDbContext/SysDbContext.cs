/*
 * The database service named SysDbContext. Its engine and connection string are the settings of
 * the section SysDbContext in appsettings.json; it holds the system tables of captions.
 */
using Microsoft.EntityFrameworkCore;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.EFDbContext
{
    public class SysDbContext : BaseDbContext
    {
        public SysDbContext(DbContextOptions<SysDbContext> options)
            : base(options)
        {
        }

        public DbSet<Sys_TableInfo> Sys_TableInfo { get; set; } = null!;

        public DbSet<Sys_TableColumn> Sys_TableColumn { get; set; } = null!;
    }
}
