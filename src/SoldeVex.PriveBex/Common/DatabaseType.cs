/*
 * The database kinds a config can name; only PostgreSQL is accepted further on.
 */
namespace SoldeVex.PriveBex.Common
{
    public enum DatabaseType
    {
        SQLServer,
        PostgreSQL
    }
}
