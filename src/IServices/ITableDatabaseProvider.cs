/*
 * Table operations for one database engine, with one implementation per engine. TableService calls
 * TableExistsAsync before it calls create, update or delete.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorveLix.Builder.Services;

namespace TorveLix.Builder.IServices
{
    public interface ITableDatabaseProvider
    {
        Task<bool> TableExistsAsync(string tableName);

        Task CreateTableAsync(CreateTableRequest request);

        Task<List<string>> GetAllTablesAsync();

        Task<TableInfoDto> GetTableInfoAsync(string tableName);

        Task UpdateTableAsync(UpdateTableRequest request);

        Task DeleteTableAsync(string tableName);
    }


}
