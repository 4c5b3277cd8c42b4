namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>A column of a table.</summary>
    public class TableStructure
    {
        public string FieldName { get; set; }
    }
}
