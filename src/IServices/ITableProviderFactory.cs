/*
 * Maps a database service name to the table provider for its engine.
 */
namespace TorveLix.Builder.IServices
{
    public interface ITableProviderFactory
    {
        ITableDatabaseProvider GetProvider(string dbService);


    }

}
