/*
 * One WHERE condition; the query builder joins a list of them with AND and passes each value as a
 * parameter.
 */
namespace SoldeVex.PriveBex.Data.Element
{
    public enum WhereClauseOperator
    {
        Equal,
        LessThanOrEqual,
        GreaterThanOrEqual
    }

    public class WhereClause
    {
        public string FieldName { get; set; }
        public WhereClauseOperator Operator { get; set; }
        public object TargetValue { get; set; }
    }
}
