/*
 * Table and column captions, read anew on each call from the system tables Sys_TableInfo and
 * Sys_TableColumn through the current request's SysDbContext.
 */
using Microsoft.EntityFrameworkCore;
using TorveLix.Builder.Repositories;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core
{
    /// <summary>
    /// A table's caption: Sys_TableInfo's ColumnCNName holds the caption of the table TableName.
    /// </summary>
    public class TableInfo
    {
        public string TableName { get; set; } = string.Empty;

        public string? ColumnCNName { get; set; }
    }

    public static class TableColumnContext
    {
        public static List<TableInfo> TableInfo =>
            Sys_TableInfoRepository.GetService.FindAsIQueryable().AsNoTracking().ToList<TableInfo>();

        public static List<Sys_TableColumn> Data =>
            AutofacContainerModule.GetService<SysDbContext>().Sys_TableColumn.AsNoTracking().ToList();
    }
}
