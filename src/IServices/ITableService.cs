/*
 * Table management operations keyed by database service name. Create, update and delete report
 * existence and system-table failures as WebResponseContent errors, and table listing returns name
 * and label pairs typed as object.
 */
using System.Threading.Tasks;
using TorveLix.Core.Utilities;
using TorveLix.Builder.Services;
namespace TorveLix.Builder.IServices
{
    public interface ITableService
    {
        Task<bool> TableExistsAsync(string dbService, string tableName);
        Task<WebResponseContent> CreateTableAsync(string dbService, CreateTableRequest request);
        Task<object> GetAllTablesAsync(string dbService);
        Task<TableInfoDto> GetTableInfoAsync(string dbService, string tableName);
        Task<WebResponseContent> UpdateTableAsync(string dbService, UpdateTableRequest request);
        Task<WebResponseContent> DeleteTableAsync(string dbService, string tableName);
    }

}
