/*
 * Writes PostgreSQL statement text for IQueryString. Table and field names go into the text, while
 * every value becomes a numbered placeholder appended to the caller's parameter list through Add.
 * Parts are appended in text order, so the numbering follows the statement.
 */
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SoldeVex.PriveBex.Data.Access
{
    public class PostgreSQLQueryString : IQueryString
    {
        public string Select(string tableName, List<WhereClause> where, List<DbParameter> parameters)
        {
            // With no clauses, Where adds nothing and every row of the table is selected.
            return "SELECT * FROM " + tableName + Where(where, parameters);
        }

        public string Update(string tableName, List<SolreraDataField> fields, List<WhereClause> where, List<DbParameter> parameters)
        {
            // SET placeholders are added before the WHERE ones. For two fields and one clause this
            // gives "SET a = @p0, b = @p1 WHERE c = @p2".
            string set = string.Join(", ", fields.Select(a => a.FieldName + " = " + Add(parameters, Value(a))));
            return "UPDATE " + tableName + " SET " + set + Where(where, parameters);
        }

        public string Insert(string tableName, List<SolreraDataField> fields, List<DbParameter> parameters)
        {
            string names = string.Join(", ", fields.Select(a => a.FieldName));
            string values = string.Join(", ", fields.Select(a => Add(parameters, Value(a))));
            return "INSERT INTO " + tableName + " (" + names + ") VALUES (" + values + ")";
        }

        public string Delete(string tableName, List<WhereClause> where, List<DbParameter> parameters)
        {
            return "DELETE FROM " + tableName + Where(where, parameters);
        }

        public string TableKey(string tableName, List<DbParameter> parameters)
        {
            // The table name is passed as a parameter to to_regclass, which yields null for an
            // unknown table, so the query then returns no key rows.
            return "SELECT a.attname AS FieldName FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)"
                + " WHERE i.indisprimary AND i.indrelid = to_regclass(" + Add(parameters, tableName) + ")";
        }

        public string TableStructure(string tableName, List<DbParameter> parameters)
        {
            // Only the current schema is searched, and the name is lowered to match how PostgreSQL
            // stores unquoted table names.
            return "SELECT column_name AS FieldName FROM information_schema.columns WHERE table_schema = current_schema()"
                + " AND table_name = lower(" + Add(parameters, tableName) + ") ORDER BY ordinal_position";
        }

        private static string Where(List<WhereClause> where, List<DbParameter> parameters)
        {
            // Both a null list and an empty list give no WHERE at all, so Delete and Update then
            // affect the whole table.
            if (where == null || where.Count == 0)
            {
                return string.Empty;
            }
            return " WHERE " + string.Join(" AND ", where.Select(a => a.FieldName + " " + Operator(a.Operator) + " " + Add(parameters, a.TargetValue)));
        }

        /// <summary>
        /// Equal and any value not listed below become "=".
        /// </summary>
        private static string Operator(WhereClauseOperator op)
        {
            switch (op)
            {
                case WhereClauseOperator.LessThanOrEqual:
                    return "<=";
                case WhereClauseOperator.GreaterThanOrEqual:
                    return ">=";
                default:
                    return "=";
            }
        }

        private static object Value(SolreraDataField field)
        {
            // Null and DBNull both become DBNull, so the column is written as NULL.
            if (field.DataValue == null || field.DataValue is DBNull)
            {
                return DBNull.Value;
            }
            // String fields are converted with the invariant culture, so 1.5 is written as "1.5"
            // on every machine.
            return field.FieldDataType == DataType.String ? Convert.ToString(field.DataValue, CultureInfo.InvariantCulture) : field.DataValue;
        }

        private static string Add(List<DbParameter> parameters, object value)
        {
            // The name comes from the list's current size, so the first value is p0, the next p1,
            // and so on without repeats.
            DbParameter parameter = new DbParameter { ParameterName = "p" + parameters.Count, Value = value };
            parameters.Add(parameter);
            return "@" + parameter.ParameterName;
        }
    }
}
