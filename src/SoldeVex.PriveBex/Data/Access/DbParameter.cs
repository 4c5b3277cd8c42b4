/*
 * Holds one named value that is passed to the database alongside the SQL text.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public class DbParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }
}
