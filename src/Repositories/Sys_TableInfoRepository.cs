/*
 * Repository for Sys_TableInfo rows bound to SysDbContext. Its static GetService hides the base
 * member and resolves the repository interface from the Autofac container.
 */
using TorveLix.Builder.IRepositories;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.EFDbContext;
using TorveLix.Entity.DomainModels;
namespace TorveLix.Builder.Repositories
{
    ///<summary>
    ///表信息仓储接口实现
    ///</summary>
    public class Sys_TableInfoRepository:RepositoryBase<Sys_TableInfo> , ISys_TableInfoRepository
    {
        public Sys_TableInfoRepository(SysDbContext dbContext)
            :base(dbContext)
        {
        }


        public static new ISys_TableInfoRepository GetService => AutofacContainerModule.GetService<ISys_TableInfoRepository>();
    }
}
