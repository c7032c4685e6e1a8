/*
 * Base of the program's database contexts. The table providers and SqlSchemaHelper work on its
 * connection.
 */
using Microsoft.EntityFrameworkCore;

namespace TorveLix.Core.EFDbContext
{
    public abstract class BaseDbContext : DbContext
    {
        protected BaseDbContext(DbContextOptions options)
            : base(options)
        {
        }
    }
}
