/*
 * Data access for the rows of one entity on a database context.
 */
using TorveLix.Core.EFDbContext;

namespace TorveLix.Core.BaseProvider
{
    public abstract class RepositoryBase<TEntity> where TEntity : class
    {
        private readonly BaseDbContext _dbContext;

        protected RepositoryBase(BaseDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public IQueryable<TEntity> FindAsIQueryable()
        {
            return _dbContext.Set<TEntity>();
        }
    }
}
