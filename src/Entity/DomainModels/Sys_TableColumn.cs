/*
 * Entity row holding the caption ColumnCnName of column ColumnName in table TableName, keyed by
 * ColumnId; SysDbContext exposes these rows as Sys_TableColumn.
 */
using System.ComponentModel.DataAnnotations;

namespace TorveLix.Entity.DomainModels
{
    ///<summary>
    ///列信息：一张表中一列的中文名（ColumnCnName）
    ///</summary>
    public class Sys_TableColumn
    {
        [Key]
        public int ColumnId { get; set; }

        public string TableName { get; set; } = string.Empty;

        public string ColumnName { get; set; } = string.Empty;

        public string? ColumnCnName { get; set; }
    }
}
