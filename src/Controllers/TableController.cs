/*
 * The table jobs of ITableService over HTTP, keyed by the database service name, and the SQL
 * check and result columns of SqlSchemaHelper.
 */
using Microsoft.AspNetCore.Mvc;
using TorveLix.Builder.IServices;
using TorveLix.Builder.Services;
using TorveLix.Core.Utilities;

namespace TorveLix.Builder.Controllers
{
    /// <summary>
    /// With [ApiController], the create and update requests bind from the JSON body, and an invalid
    /// model gets a 400 before the action runs. Actions whose templates do not start with '/' sit
    /// under api/table/{dbService}.
    /// </summary>
    [ApiController]
    [Route("api/table/{dbService}")]
    public class TableController : ControllerBase
    {
        private readonly ITableService _tableService;

        public TableController(ITableService tableService)
        {
            _tableService = tableService;
        }

        /// <summary>
        /// Literal segments outrank parameters, so GET .../exists/Orders reaches this action, while
        /// GET .../exists alone reaches GetTableInfo with tableName "exists".
        /// </summary>
        [HttpGet("exists/{tableName}")]
        public Task<bool> TableExists(string dbService, string tableName)
        {
            return _tableService.TableExistsAsync(dbService, tableName);
        }

        [HttpPost]
        public Task<WebResponseContent> CreateTable(string dbService, CreateTableRequest request)
        {
            return _tableService.CreateTableAsync(dbService, request);
        }

        [HttpGet]
        public Task<object> GetAllTables(string dbService)
        {
            return _tableService.GetAllTablesAsync(dbService);
        }

        [HttpGet("{tableName}")]
        public Task<TableInfoDto> GetTableInfo(string dbService, string tableName)
        {
            return _tableService.GetTableInfoAsync(dbService, tableName);
        }

        [HttpPut]
        public Task<WebResponseContent> UpdateTable(string dbService, UpdateTableRequest request)
        {
            return _tableService.UpdateTableAsync(dbService, request);
        }

        [HttpDelete("{tableName}")]
        public Task<WebResponseContent> DeleteTable(string dbService, string tableName)
        {
            return _tableService.DeleteTableAsync(dbService, tableName);
        }

        /// <summary>
        /// The leading '/' drops the controller's prefix, so dbService here is a query value that
        /// defaults to SysDbContext, and a missing sql arrives as an empty string.
        /// </summary>
        [HttpGet("/api/sql/check")]
        public object IsValidSql(string sql = "", string dbService = "SysDbContext")
        {
            var (result, errorMsg) = SqlSchemaHelper.IsValidSql(sql, dbService);
            return new { result, errorMsg };
        }

        [HttpGet("/api/sql/schema")]
        public IActionResult GetSchemaFromSql(string sql, string dbService = "SysDbContext")
        {
            try
            {
                return Ok(SqlSchemaHelper.GetSchemaFromSql(sql, dbService));
            }
            catch (Exception ex)
            {
                // Any exception from the schema read becomes a 400 whose WebResponseContent has
                // Status false and carries the exception message untranslated.
                return BadRequest(new WebResponseContent().Error(ex.Message, false));
            }
        }
    }
}
