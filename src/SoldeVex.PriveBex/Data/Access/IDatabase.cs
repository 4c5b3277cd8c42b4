/*
 * Table operations the platform calls: rows come back as dictionaries, writes take field lists,
 * and filters are where-clause lists joined with AND.
 */
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    public interface IDatabase
    {
        IEnumerable<Dictionary<string, object>> GetData(string tableName, List<WhereClause> where);
        void UpdateData(string tableName, List<SolreraDataField> fields, List<WhereClause> where);
        void InsertData(string tableName, List<SolreraDataField> fields);
        void DeleteData(string tableName, List<WhereClause> where);
        IEnumerable<TableKey> GetTableKey(string tableName);
        IEnumerable<TableStructure> GetTableStructure(string tableName);
    }
}
