namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>A field of a table's primary key.</summary>
    public class TableKey
    {
        public string FieldName { get; set; }
    }
}
