/*
 * A TableInfo stored as a Sys_TableInfo row, adding the key Table_Id to the table name and
 * caption.
 */
using System.ComponentModel.DataAnnotations;
using TorveLix.Core;

namespace TorveLix.Entity.DomainModels
{
    ///<summary>
    ///表信息：一张表的中文名（ColumnCNName）
    ///</summary>
    public class Sys_TableInfo : TableInfo
    {
        [Key]
        public int Table_Id { get; set; }
    }
}
