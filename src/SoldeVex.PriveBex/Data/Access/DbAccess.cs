/*
 * Executes parameterised SQL against PostgreSQL through Npgsql and returns every row as a
 * dictionary keyed by column name. The connection string is built once in the constructor, and
 * each query opens and closes its own connection.
 */
using Npgsql;
using SoldeVex.PriveBex.Common;
using System;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>Runs SQL text on the database; rows come back as dictionaries whose keys ignore case.</summary>
    public class DbAccess
    {
        private readonly string connectionString;

        public DbAccess(DatabaseType databaseType, string server, string database, string user, string password)
        {
            // PostgreSQL is the only type accepted; any other throws NotSupportedException before
            // a connection string exists.
            if (databaseType != DatabaseType.PostgreSQL)
            {
                throw new NotSupportedException("Database type " + databaseType + " is not supported");
            }
            connectionString = new NpgsqlConnectionStringBuilder { Host = server, Database = database, Username = user, Password = password }.ConnectionString;
        }

        /// <summary>Runs the query with the input parameters; output parameters and the routine name are left as they are.</summary>
        public IEnumerable<Dictionary<string, object>> ExecuteToDictionary(DbParameter[] inputDbParams, ref DbParameter[] outputDbParams, string query, ref string routineName)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            // Each call opens a new connection and disposes it on leaving the using blocks, so
            // separate calls share no transaction.
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
            {
                foreach (DbParameter parameter in inputDbParams)
                {
                    // Null values are sent as DBNull, so a null field reaches the database as SQL
                    // NULL.
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    // All rows are read into the list before the connection closes, so the caller
                    // can enumerate the result after the method returns.
                    while (reader.Read())
                    {
                        // Keys ignore case because PostgreSQL lowers unquoted aliases: "AS
                        // FieldName" comes back as "fieldname", yet callers still find it under
                        // "FieldName".
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // If two columns share a name, the later one's value replaces the
                            // earlier one.
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
