/*
 * Implements IDatabase by pairing a query builder with DbAccess. Each operation creates an empty
 * parameter list, lets the IQueryString write the SQL while filling that list, and hands both to
 * Execute. The placeholder names in the text therefore always match the values sent. Reads return
 * rows that DbAccess has already loaded, and writes discard the empty result.
 */
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System.Collections.Generic;
using System.Linq;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>The platform's database on PostgreSQL: SQL text from the IQueryString, run through DbAccess.</summary>
    public class PostgreSQLDatabase : IDatabase
    {
        private readonly DbAccess dbAccess;
        private readonly IQueryString query;

        public PostgreSQLDatabase(DbAccess dbAccess, IQueryString query)
        {
            this.dbAccess = dbAccess;
            this.query = query;
        }

        public IEnumerable<Dictionary<string, object>> GetData(string tableName, List<WhereClause> where)
        {
            // A fresh list per call keeps placeholder numbering starting at p0 for each statement.
            List<DbParameter> parameters = new List<DbParameter>();
            return Execute(query.Select(tableName, where, parameters), parameters);
        }

        public void UpdateData(string tableName, List<SolreraDataField> fields, List<WhereClause> where)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            Execute(query.Update(tableName, fields, where, parameters), parameters);
        }

        public void InsertData(string tableName, List<SolreraDataField> fields)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            Execute(query.Insert(tableName, fields, parameters), parameters);
        }

        public void DeleteData(string tableName, List<WhereClause> where)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            Execute(query.Delete(tableName, where, parameters), parameters);
        }

        public IEnumerable<TableKey> GetTableKey(string tableName)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            // The query runs immediately inside Execute, but the projection to TableKey runs only
            // when the caller enumerates. "FieldName" resolves even though PostgreSQL returns the
            // alias in lower case.
            return Execute(query.TableKey(tableName, parameters), parameters).Select(a => new TableKey { FieldName = a["FieldName"].ToString() });
        }

        public IEnumerable<TableStructure> GetTableStructure(string tableName)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            // Columns come back in table order, because the query sorts by ordinal_position.
            return Execute(query.TableStructure(tableName, parameters), parameters).Select(a => new TableStructure { FieldName = a["FieldName"].ToString() });
        }

        private IEnumerable<Dictionary<string, object>> Execute(string sql, List<DbParameter> parameters)
        {
            // No output parameters or routine name are used; empty values satisfy DbAccess's ref
            // arguments.
            DbParameter[] outputDbParams = new DbParameter[0];
            string routineName = string.Empty;
            return dbAccess.ExecuteToDictionary(parameters.ToArray(), ref outputDbParams, sql, ref routineName);
        }
    }
}
