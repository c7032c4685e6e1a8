/*
 * Handles table management by resolving a provider per call from the database service name and
 * delegating to it. Create, update and delete first ask the provider whether the table exists, and
 * return an error response instead of proceeding when that check fails. Delete also refuses names
 * starting with "sys" before touching the database. Listing and column inspection merge in
 * captions from TableColumnContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorveLix.Builder.IServices;
using TorveLix.Core;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.DBManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.UserManager;
using TorveLix.Core.Utilities;

namespace TorveLix.Builder.Services
{
    public class TableService : ITableService, IDependency
    {
        private readonly ITableProviderFactory _factory;
        /// <summary>
        /// One response object is created with the service and used by every method to build its
        /// result.
        /// </summary>
        private WebResponseContent webResponse = new WebResponseContent();


        public TableService(ITableProviderFactory factory)
        {
            _factory = factory;
        }

        public async Task<bool> TableExistsAsync(string dbService, string tableName)
        {
            var provider = _factory.GetProvider(dbService);
            return await provider.TableExistsAsync(tableName);
        }


        public async Task<WebResponseContent> CreateTableAsync(string dbService, CreateTableRequest request)
        {
            var provider = _factory.GetProvider(dbService);

            if (await provider.TableExistsAsync(request.TableName))
            {
                return webResponse.Error($"{request.TableName}表已存在", false);
            }

            await provider.CreateTableAsync(request);
            return webResponse.OK("创建成功");
        }


        public async Task<object> GetAllTablesAsync(string dbService)
        {
            var provider = _factory.GetProvider(dbService);
            List<string> tableNames = await provider.GetAllTablesAsync();

            List<TableInfo> tableInfos = TableColumnContext.TableInfo;
            // The label is the first ColumnCNName recorded for the table, or the table name itself
            // if none is recorded. Names starting with an ASCII letter sort first (false orders
            // before true), then the rest sort case-insensitively: "_log", "Users", "apple" become
            // "apple", "Users", "_log".
            return tableNames.Select(s =>
                new
                {
                    name = s,
                    label = tableInfos.Where(x => x.TableName == s).Select(x => x.ColumnCNName).FirstOrDefault() ?? s
                })
                .OrderBy(item => !IsStartWithLetter(item.name))
                .ThenBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool IsStartWithLetter(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            // Only ASCII letters count, so a name starting with a digit, an underscore or a
            // non-Latin letter returns false and sorts last.
            char firstChar = str[0];
            return firstChar >= 'a' && firstChar <= 'z' || firstChar >= 'A' && firstChar <= 'Z';
        }


        public async Task<TableInfoDto> GetTableInfoAsync(string dbService, string tableName)
        {
            var provider = _factory.GetProvider(dbService);
            var dto = await provider.GetTableInfoAsync(tableName);
            // Every column here was read from the database, so each is flagged as such and keeps
            // its current name as OriginalColumnName. Its comment is replaced by the caption
            // stored for this exact table and column, if one exists.
            foreach (var item in dto.Columns)
            {
                item.IsDbField = true;
                item.OriginalColumnName = item.ColumnName;
                item.Comment = TableColumnContext.Data.Where(x => x.TableName == tableName
                && x.ColumnName == item.ColumnName).Select(s => s.ColumnCnName).FirstOrDefault() ?? item.Comment;
            }


            return dto;
        }



        public async Task<WebResponseContent> UpdateTableAsync(string dbService, UpdateTableRequest request)
        {
            var provider = _factory.GetProvider(dbService);
            if (!await provider.TableExistsAsync(request.TableName))
            {
                return webResponse.Error($"{request.TableName}不存在", false);
            }
            await provider.UpdateTableAsync(request);
            return webResponse.OK("修改成功");


        }


        public async Task<WebResponseContent> DeleteTableAsync(string dbService, string tableName)
        {
            // This check runs before a provider is resolved and ignores case, so "SysUser" and
            // "system_log" are both refused without any database call.
            if (tableName.ToLower().StartsWith("sys"))
            {
                return webResponse.Error(LanguageContainer.Translator("系统表不能删除,请在数据库操作"), false);
            }
            var provider = _factory.GetProvider(dbService);
            if (!await provider.TableExistsAsync(tableName))
            {
                return webResponse.Error($"{tableName}不存在", false);
            }

            await provider.DeleteTableAsync(tableName);
            return webResponse.OK("删除成功");

        }
    }
}
