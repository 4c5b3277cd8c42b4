using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Element
{
    /// <summary>A table of the database about to be written, with its columns.</summary>
    public class SolreraDataTable
    {
        public SolreraDataTable(IDatabase db, string tableName)
        {
            Database = db;
            TableName = tableName;
        }

        public IDatabase Database { get; }
        public string TableName { get; }
        public List<TableStructure> FieldStructure { get; set; }
    }
}
