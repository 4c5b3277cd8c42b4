/*
 * Chooses the statement builder for the configured database kind, which at present is always
 * PostgreSQLQueryString.
 */
using SoldeVex.PriveBex.Common;
using System;
using System.Configuration;

namespace SoldeVex.PriveBex.Data.Access
{
    public static class QueryFactory
    {
        /// <summary>The query builder of the database type that the SolreraDataAccess section names.</summary>
        public static IQueryString Get()
        {
            DataConfigSection solreraDBConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            // The section is read anew here, so this check matches the one DbAccess makes on the
            // same config.
            if (solreraDBConfig.DatabaseType != DatabaseType.PostgreSQL)
            {
                throw new NotSupportedException("Database type " + solreraDBConfig.DatabaseType + " is not supported");
            }
            return new PostgreSQLQueryString();
        }
    }
}
