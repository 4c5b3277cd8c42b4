/*
 * Post-save hooks that read their inputs from a shared string-keyed parameter dictionary and
 * report failures by writing a message back into it under "response". The work-schedule hook runs
 * only on a non-simulated submit to table PHRPA0025. It walks each day from s_date to e_date and
 * looks up that day in the PHRTMWSCAL calendar for the given schedule type. For each day it finds,
 * it saves a one-day row for the employee into PHRPA0125 through
 * InsertData.SetDataEntityTimeConstraint. The quota hook, for non-simulated saves to PHRPA0018,
 * looks up the matching absence type in PHRTMABSTYP and reads its quota settings. Both need a
 * non-null IDatabase under "db"; without it they return without touching the dictionary.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;


using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SoldeVex.PriveBex.Implementation.TM.Validation
{
    public class PostTMValidation
    {
        /// <summary>
        /// Every parameter is optional: an absent key falls back to an empty string, null, false or
        /// ActionSave.Submit. A key that is present but holds the wrong type makes its cast throw
        /// before any check runs.
        /// </summary>
        public void PostActionMasterDataWorkScheduleType(ref Dictionary<string, dynamic> parameters)
        {
            string tableName = parameters.ContainsKey("tableName") ? (string)parameters["tableName"] : "";
            string startDatePropKey = parameters.ContainsKey("startDatePropKey") ? (string)parameters["startDatePropKey"] : "";
            string endDatePropKey = parameters.ContainsKey("endDatePropKey") ? (string)parameters["endDatePropKey"] : "";
            string emp_id = parameters.ContainsKey("emp_id") ? parameters["emp_id"].ToString() : "";
            string startDate = parameters.ContainsKey("s_date") ? parameters["s_date"].ToString() : "";
            string endDate = parameters.ContainsKey("e_date") ? parameters["e_date"].ToString() : "";
            string Token = parameters.ContainsKey("Token") ? parameters["Token"].ToString() : "";

            emp_id = (String.IsNullOrEmpty(emp_id)) ? "" : emp_id;
            startDate = (String.IsNullOrEmpty(startDate)) ? "" : startDate;
            endDate = (String.IsNullOrEmpty(endDate)) ? "" : endDate;

            IDatabase db = parameters.ContainsKey("db") ? (IDatabase)parameters["db"] : null;
            ActionSave action = parameters.ContainsKey("action") ? (ActionSave)parameters["action"] : ActionSave.Submit;
            bool forceAction = parameters.ContainsKey("forceAction") ? (bool)parameters["forceAction"] : false;
            // With simulate set to true the method does nothing at all, so a dry run never writes
            // attendance rows.
            bool simulate = parameters.ContainsKey("simulate") ? (bool)parameters["simulate"] : false;

            Dictionary<string, dynamic> keyEntity = parameters.ContainsKey("keyEntity") ? (Dictionary<string, dynamic>)parameters["keyEntity"] : new Dictionary<string, dynamic>();
            Dictionary<string, dynamic> dataEntity = parameters.ContainsKey("dataEntity") ? (Dictionary<string, dynamic>)parameters["dataEntity"] : new Dictionary<string, dynamic>();

            UserData User = parameters.ContainsKey("User") ? (UserData)parameters["User"] : null;
            string postStatus = string.Empty;
            // One message is shared by every day of the loop, so whichever error was written last
            // is the one that ends up in response.
            SolreraMessage custommessage = new SolreraMessage();

            if (!simulate && db != null)
            {
                if (action == ActionSave.Submit && tableName == "PHRPA0025")
                {
                    try
                    {
                        // A missing WorkScheduleType entry throws here and lands in the outer
                        // catch, so no day is processed and that error becomes the response.
                        string workScheduleType = dataEntity["WorkScheduleType"].ToString();
                    
                        Dictionary<string, dynamic> checkData = new Dictionary<string, dynamic>();
                
                        Dictionary<string, dynamic> upAttendances = new Dictionary<string, dynamic>();

                        // Dates are compared as strings, which follows calendar order only when
                        // both bounds share the fixed-width form that DateStrDB8ToDatetime parses.
                        // If s_date sorts after e_date the loop never runs.
                        string curDate = startDate;

                        while (curDate.CompareTo(endDate) <= 0)
                        {
                           
                            // Both dictionaries are reused for every day, so they are emptied
                            // first to keep one day's fields from leaking into the next row.
                            checkData.Clear();
                            upAttendances.Clear();

                            List<WhereClause> wheresc = new List<WhereClause>();
                            wheresc.Add(new WhereClause { FieldName = "Country", Operator = WhereClauseOperator.Equal, TargetValue = "IDN" });
                            wheresc.Add(new WhereClause { FieldName = "WorkScheduleType", Operator = WhereClauseOperator.Equal, TargetValue = workScheduleType });
                            // Only calendar rows with the hard-coded country IDN, this schedule
                            // type and exactly the current day match.
                            wheresc.Add(new WhereClause { FieldName = "DateSpecified", Operator = WhereClauseOperator.Equal, TargetValue = curDate });

                            // If several calendar rows match, only the first one is used.
                            Dictionary<string, dynamic> data = db.GetData("PHRTMWSCAL", wheresc).FirstOrDefault();
                            
                            // A day without a calendar entry is skipped silently, leaving no
                            // attendance row and no error.
                            if (data != null && data.Count() > 0)
                            {
                                // The start and end keys both get the current day, so each saved
                                // row covers exactly one day; the caller supplies both key names.
                                checkData["EmployeeID"] = upAttendances["EmployeeID"] = emp_id;
                                checkData[startDatePropKey] = upAttendances[startDatePropKey] = curDate;
                                checkData[endDatePropKey] = upAttendances[endDatePropKey] = curDate;
                                upAttendances["DayType"] = data["DayType"].ToString();
                                upAttendances["PublicHoliday"] = data["PublicHoliday"].ToString();
                                // These lines sit outside the inner try, so a null User throws
                                // into the outer catch and stops the whole range. A failure inside
                                // the inner try only skips that day.
                                upAttendances["CreateBy"] = User.UserName;
                                upAttendances["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                                upAttendances["ChangeBy"] = User.UserName;
                                upAttendances["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                                List<Dictionary<string, dynamic>> saveData = new List<Dictionary<string, dynamic>>();
                                saveData.Add(upAttendances);

                                try
                                {
                                    SolreraDataTable insertTable = new SolreraDataTable(db, "PHRPA0125");

                                    List<TableKey> tableStruct = db.GetTableKey("PHRPA0125").ToList();
                                    List<TableStructure> fieldStruct = insertTable.FieldStructure = db.GetTableStructure("PHRPA0125").ToList();

                                    // The save always runs as ActionSave.Submit, and its outcome
                                    // comes back through the ref message rather than through a
                                    // return value.
                                    InsertData.SetDataEntityTimeConstraint(
                                        db, insertTable, "PHRPA0125", startDatePropKey, endDatePropKey, tableStruct,
                                        fieldStruct, saveData, ActionSave.Submit, User, Token, false, false, ref custommessage
                                    );

                                    // Any text left in the message counts as failure and is
                                    // thrown, so the catch below marks it as an error. The loop
                                    // then carries on with the next day.
                                    if (!String.IsNullOrWhiteSpace(custommessage.text))
                                    {
                                        throw new Exception(custommessage.text);
                                    }
                                }

                                catch (Exception e)
                                {
                                    custommessage.type = MessageType.Error;
                                    custommessage.text = e.Message;
                                }

                            }

                            // Stepping through DateTime lets AddDays handle month and year
                            // rollover, which incrementing the string would not. The result is
                            // turned back into the same string form for the next comparison.
                            DateTime nextDate = DateConverter.Instance.DateStrDB8ToDatetime(curDate).AddDays(1);
                            curDate = DateConverter.Instance.DatetimeToDateStrDB8(nextDate);
                        }
                    }
                    catch (Exception e)
                    {
                        custommessage.type = MessageType.Error;
                        custommessage.text = e.Message;
                    }
                    // Only an error is written back; on success the parameters are left unchanged,
                    // so a missing response means no error was recorded.
                    if (custommessage.type == MessageType.Error) { parameters["response"] = custommessage; }
                }
            }
        }

        /// <summary>
        /// This reads the same optional keys as the work-schedule hook but has no try/catch. Any
        /// exception here, such as one from a missing AbsenceType entry, goes straight to the
        /// caller instead of into response.
        /// </summary>
        public void UpdateQuota(ref Dictionary<string, dynamic> parameters)
        {
            string tableName = parameters.ContainsKey("tableName") ? (string)parameters["tableName"] : "";
            string emp_id = parameters.ContainsKey("emp_id") ? parameters["emp_id"].ToString() : "";
            string startDate = parameters.ContainsKey("s_date") ? parameters["s_date"].ToString() : "";
            string endDate = parameters.ContainsKey("e_date") ? parameters["e_date"].ToString() : "";
            string Token = parameters.ContainsKey("Token") ? parameters["Token"].ToString() : "";

            emp_id = (String.IsNullOrEmpty(emp_id)) ? "" : emp_id;
            startDate = (String.IsNullOrEmpty(startDate)) ? "" : startDate;
            endDate = (String.IsNullOrEmpty(endDate)) ? "" : endDate;

            IDatabase db = parameters.ContainsKey("db") ? (IDatabase)parameters["db"] : null;
            ActionSave action = parameters.ContainsKey("action") ? (ActionSave)parameters["action"] : ActionSave.Submit;
            bool forceAction = parameters.ContainsKey("forceAction") ? (bool)parameters["forceAction"] : false;
            bool simulate = parameters.ContainsKey("simulate") ? (bool)parameters["simulate"] : false;

            Dictionary<string, dynamic> keyEntity = parameters.ContainsKey("keyEntity") ? (Dictionary<string, dynamic>)parameters["keyEntity"] : new Dictionary<string, dynamic>();
            Dictionary<string, dynamic> dataEntity = parameters.ContainsKey("dataEntity") ? (Dictionary<string, dynamic>)parameters["dataEntity"] : new Dictionary<string, dynamic>();

            UserData User = parameters.ContainsKey("User") ? (UserData)parameters["User"] : null;
            string postStatus = string.Empty;
            SolreraMessage custommessage = new SolreraMessage();

            if (!simulate)
            {
                if (db != null)
                {
                    if (tableName == "PHRPA0018")
                    {
                        int dateActionBetween = endDate.CompareTo(startDate);

                        string absenceType = dataEntity["AbsenceType"].ToString();


                        // The filter selects absence types with the requested code whose own
                        // StartDate and EndDate both fall within the s_date to e_date range.
                        List<WhereClause> where = new List<WhereClause>();
                        where.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = startDate });
                        where.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = endDate });
                        where.Add(new WhereClause { FieldName = "AbsenceType", Operator = WhereClauseOperator.Equal, TargetValue = absenceType });

                        // Only the first matching absence type is read; if none matches, the
                        // method ends with no effect.
                        Dictionary<string, dynamic> typeDetail = db.GetData("PHRTMABSTYP", where).FirstOrDefault();

                        if (typeDetail != null)
                        {

                            // Both settings are read as strings. QuotaDeduction is compared with
                            // the literal Y, so any other value, including a lowercase y, skips
                            // the branch.
                            string quotype = typeDetail["AbsenceQuotaType"].ToString();
                            string deduct = typeDetail["QuotaDeduction"].ToString();

                            if (deduct == "Y")
                            {
                                bool append = false;

                                where.Clear();
                            }

                        }
                    }
                }
            }
        }
    }
}
