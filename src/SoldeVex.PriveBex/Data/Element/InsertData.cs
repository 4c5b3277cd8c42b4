/*
 * Stores rows in a table whose rows carry a start and end date, so that after each insert no
 * stored row with the same key overlaps the new period. SetDataEntityTimeConstraint finds the
 * overlapping rows, deletes each one, and puts back the parts outside the new period through
 * Insert. It then inserts the new row. AddDays shifts yyyyMMdd strings by whole days through
 * DateConverter. Each database call is separate, so writes made before an exception stay in place.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeVex.PriveBex.Data.Element
{
    public static class InsertData
    {
        /// <summary>
        /// Saves each row as a time-constrained record: rows with the same key fields (the table's keys less the
        /// start and end date keys) whose period overlaps the new row's are cut back to the part outside it, and
        /// removed when nothing is left; then the row is inserted. A failure goes into the message's text.
        /// </summary>
        public static void SetDataEntityTimeConstraint(IDatabase db, SolreraDataTable table, string tableName, string startDatePropKey, string endDatePropKey,
            List<TableKey> tableKeys, List<TableStructure> fieldStructure, List<Dictionary<string, object>> data, ActionSave action, UserData User,
            string Token, bool integrate, bool forceAction, ref SolreraMessage message)
        {
            try
            {
                // Without key fields the delete filter would be empty, and an empty WHERE deletes
                // the whole table.
                if (tableKeys.Count == 0)
                {
                    throw new InvalidOperationException("Table " + tableName + " has no key");
                }

                foreach (Dictionary<string, object> row in data)
                {
                    // The copy ignores case, so key and date field names match the row whatever
                    // their case.
                    Dictionary<string, object> newRow = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
                    string newStart = newRow[startDatePropKey].ToString();
                    string newEnd = newRow[endDatePropKey].ToString();

                    List<WhereClause> onWhere = new List<WhereClause>();
                    foreach (TableKey key in tableKeys)
                    {
                        // Date fields are left out of the key match, so rows with other periods
                        // for the same key are still found.
                        if (!key.FieldName.Equals(startDatePropKey, StringComparison.OrdinalIgnoreCase) && !key.FieldName.Equals(endDatePropKey, StringComparison.OrdinalIgnoreCase))
                        {
                            onWhere.Add(new WhereClause { FieldName = key.FieldName, Operator = WhereClauseOperator.Equal, TargetValue = newRow[key.FieldName] });
                        }
                    }
                    // Together these two clauses find periods that touch the new one inclusively.
                    // Against new 20240601–20240630, a row 20240101–20240601 matches and
                    // 20240701–20241231 does not.
                    onWhere.Add(new WhereClause { FieldName = startDatePropKey, Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = newEnd });
                    onWhere.Add(new WhereClause { FieldName = endDatePropKey, Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = newStart });

                    // ToList holds all matches before any of them is deleted.
                    foreach (Dictionary<string, object> oldRow in db.GetData(tableName, onWhere).ToList())
                    {
                        string oldStart = oldRow[startDatePropKey].ToString();
                        string oldEnd = oldRow[endDatePropKey].ToString();

                        List<WhereClause> keyWhere = new List<WhereClause>();
                        foreach (TableKey key in tableKeys)
                        {
                            // The old row is matched on every key field, dates included, so only
                            // that exact row is deleted.
                            keyWhere.Add(new WhereClause { FieldName = key.FieldName, Operator = WhereClauseOperator.Equal, TargetValue = oldRow[key.FieldName] });
                        }
                        db.DeleteData(tableName, keyWhere);

                        // The yyyyMMdd strings sort like dates, so an ordinal compare is enough.
                        // Old 20240101–20241231 against new 20240601–20240630 keeps
                        // 20240101–20240531 here.
                        if (string.CompareOrdinal(oldStart, newStart) < 0)
                        {
                            Insert(db, tableName, fieldStructure, oldRow, startDatePropKey, oldStart, endDatePropKey, AddDays(newStart, -1));
                        }
                        // The same example also keeps 20240701–20241231. An old period lying
                        // wholly inside the new one satisfies neither test and is simply removed.
                        if (string.CompareOrdinal(oldEnd, newEnd) > 0)
                        {
                            Insert(db, tableName, fieldStructure, oldRow, startDatePropKey, AddDays(newEnd, 1), endDatePropKey, oldEnd);
                        }
                    }

                    Insert(db, tableName, fieldStructure, newRow, startDatePropKey, newStart, endDatePropKey, newEnd);
                }
            }
            catch (Exception e)
            {
                // The caller must pass a non-null message; it learns of the failure only through
                // this type and text.
                message.type = MessageType.Error;
                message.text = e.Message;
            }
        }

        private static void Insert(IDatabase db, string tableName, List<TableStructure> fieldStructure, Dictionary<string, object> row,
            string startDatePropKey, string startDate, string endDatePropKey, string endDate)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
            // The dates are overwritten after copying, so the trimmed period replaces the row's
            // own dates.
            values[startDatePropKey] = startDate;
            values[endDatePropKey] = endDate;

            List<SolreraDataField> lField = new List<SolreraDataField>();
            foreach (TableStructure field in fieldStructure)
            {
                // Only the table's real columns are written; extra row entries are dropped, and
                // missing columns are left for the database to fill.
                if (values.ContainsKey(field.FieldName))
                {
                    lField.Add(new SolreraDataField() { FieldName = field.FieldName, FieldDataType = DataType.String, DataValue = values[field.FieldName] });
                }
            }
            db.InsertData(tableName, lField);
        }

        private static string AddDays(string date, int days)
        {
            // The string goes through DateTime so month and year ends roll over: "20240301" with
            // -1 gives "20240229".
            return DateConverter.Instance.DatetimeToDateStrDB8(DateConverter.Instance.DateStrDB8ToDatetime(date).AddDays(days));
        }
    }
}
