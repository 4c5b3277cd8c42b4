using SoldeVex.PriveBex.Data.Element;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>Builds the SQL text of one database type; each value goes into parameters, named in the text.</summary>
    public interface IQueryString
    {
        string Select(string tableName, List<WhereClause> where, List<DbParameter> parameters);
        /// <summary>
        /// Update takes two lists: fields holds the values written, where picks the rows changed.
        /// </summary>
        string Update(string tableName, List<SolreraDataField> fields, List<WhereClause> where, List<DbParameter> parameters);
        string Insert(string tableName, List<SolreraDataField> fields, List<DbParameter> parameters);
        string Delete(string tableName, List<WhereClause> where, List<DbParameter> parameters);
        string TableKey(string tableName, List<DbParameter> parameters);
        string TableStructure(string tableName, List<DbParameter> parameters);
    }
}
