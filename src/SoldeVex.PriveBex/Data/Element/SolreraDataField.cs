/*
 * One column and value to write; String is the only data type, and it is written as invariant
 * text.
 */
namespace SoldeVex.PriveBex.Data.Element
{
    public enum DataType
    {
        String
    }

    public class SolreraDataField
    {
        public string FieldName { get; set; }
        public DataType FieldDataType { get; set; }
        public object DataValue { get; set; }
    }
}
