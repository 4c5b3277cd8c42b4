/*
 * Assembles the platform's database from the config file on every call.
 */
using SoldeVex.PriveBex.Common;
using System.Configuration;

namespace SoldeVex.PriveBex.Data.Access
{
    public static class DatabaseFactory
    {
        /// <summary>The database that the SolreraDataAccess section of the program's config file names.</summary>
        public static IDatabase Create()
        {
            // The section is read again on each call, so each caller gets its own DbAccess and
            // query builder.
            DataConfigSection solreraDBConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            DbAccess dbAccess = new DbAccess(solreraDBConfig.DatabaseType, solreraDBConfig.Server, solreraDBConfig.Database, solreraDBConfig.User, solreraDBConfig.Password);
            // DbAccess's constructor already rejects non-PostgreSQL types before QueryFactory is
            // reached.
            return new PostgreSQLDatabase(dbAccess, QueryFactory.Get());
        }
    }
}
