/*
 * Requests and results of the table jobs: a table name with its column definitions.
 */
namespace TorveLix.Builder.Services
{
    public class CreateTableRequest
    {
        public string TableName { get; set; } = string.Empty;
        public List<TableColumnDto> Columns { get; set; } = new();
    }

    public class UpdateTableRequest
    {
        public string TableName { get; set; } = string.Empty;
        public List<TableColumnDto> Columns { get; set; } = new();
    }

    public class TableInfoDto
    {
        public string TableName { get; set; } = string.Empty;
        public List<TableColumnDto> Columns { get; set; } = new();
    }

    /// <summary>
    /// One column. OriginalColumnName is the column's name in the database when IsDbField is set,
    /// so that an update can tell a rename from a new column.
    /// </summary>
    public class TableColumnDto
    {
        public string ColumnName { get; set; } = string.Empty;
        public string? DataType { get; set; }
        public int? Length { get; set; }
        public int? Scale { get; set; }
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public string? Comment { get; set; }
        public string? DefaultValue { get; set; }
        public int Order { get; set; }
        public bool IsDbField { get; set; }
        public string? OriginalColumnName { get; set; }
    }
}
