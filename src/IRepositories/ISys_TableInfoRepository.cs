/*
 * Query access to Sys_TableInfo rows; deriving from IDependency lets AutofacContainerModule
 * register an implementing class under this interface.
 */
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Builder.IRepositories
{
    ///<summary>
    ///表信息仓储接口
    ///</summary>
    public interface ISys_TableInfoRepository : IDependency
    {
        IQueryable<Sys_TableInfo> FindAsIQueryable();
    }
}
