/*
 * Checks time-management records before they are saved and keeps the quota rows in PHRPA0017 in
 * step with records of PHRPA0018. Entry points read tableName, db, action, integrate, keyEntity,
 * dataEntity and User from a parameters dictionary, and they report a failure by storing a
 * SolreraMessage under "response" in that dictionary. CheckValidationTM runs ValidatePHRPA0019 or
 * ValidatePHRPA0018 for each active PHRTMTIMECOL row. ValidateAbsenceQuota and CekAbsenceQuotaMain
 * check quota and then deduct or restore it. A day counts as worked only when its DayType, taken
 * from PHRPA0125 or else from the PHRTMWSCAL calendar of the employee's PHRPA0025 schedule, has
 * Flag "WORK" in PHRTMDAYTYP.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Core.Util;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Implementation.TM.Validation
{
    /// <summary>
    /// Holds no fields, so each call works only from its arguments and the database. The virtual
    /// entry points let a subclass replace a whole check without touching the helpers.
    /// </summary>
    public class PreTMValidation
    {
        /// <summary>
        /// Entry point for the pre-save check. Each missing entry falls back to a default: an empty
        /// table name, a null db, ActionSave.New, false flags and empty entity dictionaries. An
        /// entry that is present must already have the cast type, or the unboxing throws
        /// InvalidCastException. Nothing is checked without a db, and a pass leaves no "response"
        /// entry in parameters.
        /// </summary>
        public virtual void CheckValidationTM(ref Dictionary<string, object> parameters)
        {
            string tableName = parameters.ContainsKey("tableName") ? (string)parameters["tableName"] : "";
            IDatabase db = parameters.ContainsKey("db") ? (IDatabase)parameters["db"] : null;
            ActionSave action = parameters.ContainsKey("action") ? (ActionSave)parameters["action"] : ActionSave.New;

            bool integrate = parameters.ContainsKey("integrate") ? (bool)parameters["integrate"] : false;
            bool forceAction = parameters.ContainsKey("forceAction") ? (bool)parameters["forceAction"] : false;
            Dictionary<string, object> keyEntity = parameters.ContainsKey("keyEntity") ? (Dictionary<string, object>)parameters["keyEntity"] : new Dictionary<string, object>();
            Dictionary<string, object> dataEntity = parameters.ContainsKey("dataEntity") ? (Dictionary<string, object>)parameters["dataEntity"] : new Dictionary<string, object>();

            UserData User = parameters.ContainsKey("User") ? (UserData)parameters["User"] : null;

            // Starts as Success with an empty id and text. It is replaced only when the TM gate
            // below lets the policy check run.
            SolreraMessage pMsg = new SolreraMessage();
            pMsg.id = "";
            pMsg.text = "";
            pMsg.type = MessageType.Success;

            if (db != null)
            {
                List<WhereClause> onWhere = new List<WhereClause>();
                onWhere.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
                onWhere.Add(new WhereClause { FieldName = "AppCat", Operator = WhereClauseOperator.Equal, TargetValue = "TM" });

                // Validation runs only when PCMEPMDCON holds at least one row that pairs this
                // table with AppCat "TM". With no such row the save passes unchecked.
                bool bTMIntegration = db.GetData("PCMEPMDCON", onWhere).FirstOrDefault() != null;
                if (bTMIntegration)
                {
                    pMsg = ValidateInputWithTimeManagementPolicy(db, integrate, tableName, action, keyEntity, dataEntity, User);
                    // Only an Error result is published; a Success message from the policy check
                    // is dropped, so "response" stays absent on a pass.
                    if (pMsg.type == MessageType.Error) { parameters["response"] = pMsg; }
                }
            }
        }

        /// <summary>
        /// Runs a SELECT over _tablename through a DbAccess connection built from the
        /// "SolreraDataAccess" config section, not through an IDatabase. Each key of _param is a
        /// one-character operator flag followed by the column name. Because of the flag, the same
        /// column can appear twice in one dictionary, as "5DateSpecified" and "3DateSpecified" do
        /// for a date range. Conditions are joined with AND in the dictionary's enumeration order.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> getData_SQL(string _tablename, Dictionary<string, object> _param)
        {
            IEnumerable<Dictionary<string, object>> _Items = new List<Dictionary<string, object>>();

            List<WhereClause> onWhere = new List<WhereClause>();

            DbParameter[] inputDbParams = new DbParameter[0];
            DbParameter[] outputDbParams = new DbParameter[0];
            string routineName = string.Empty;

            StringBuilder stringBuilder = new StringBuilder();

            // The section must be present. The as-cast gives null otherwise, and reading its
            // properties for the constructor below throws outside the try.
            DataConfigSection solreraDBConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            DbAccess dbAccess = new DbAccess(
                   solreraDBConfig.DatabaseType,
                   solreraDBConfig.Server,
                   solreraDBConfig.Database,
                   solreraDBConfig.User,
                   solreraDBConfig.Password);

            string databaseType = solreraDBConfig.DatabaseType.ToString();
            // Counts the conditions already written, so the first one is preceded by WHERE and
            // every later one by AND.
            decimal count = 0;
            string qryWithNolock = " WITH (nolock)";

            if (databaseType != DatabaseType.SQLServer.ToString())
            {
                qryWithNolock = "";
            }

            try
            {
                string selectQuery = "SELECT * FROM " + _tablename + " ";
                stringBuilder.Append(selectQuery);

                // A null or empty _param produces an unfiltered SELECT of the whole table.
                if (_param != null && _param.Count() > 0)
                {
                    foreach (var param in _param)
                    {
                        if (count == 0)
                        {
                            selectQuery += "WHERE ";
                        }
                        else
                        {
                            selectQuery += " AND ";
                        }
                        count++;

                        string key = param.Key.ToString();
                        // Doubling each single quote keeps a value that contains an apostrophe
                        // inside its quoted literal. A null value throws here, and through the
                        // catch the whole call then returns an empty result.
                        string value = param.Value.ToString().Replace("'", "''");
                        // The first character picks the operator and the rest names the column.
                        // For the key "5DateSpecified" with value v, the text gains "DateSpecified
                        // >= 'v'".
                        string flag = key.Substring(0, 1);
                        selectQuery += key.Substring(1, key.Length - 1) + " ";

                        switch (flag)
                        {
                            case "0"://=
                                selectQuery += " = '" + value + "'";
                                break;
                            case "1"://<>
                                selectQuery += " <> '" + value + "'";
                                break;
                            case "2"://<
                                selectQuery += " < '" + value + "'";
                                break;
                            case "3"://<=
                                selectQuery += " <= '" + value + "'";
                                break;
                            case "4"://>
                                selectQuery += " > '" + value + "'";
                                break;
                            case "5"://>=
                                selectQuery += " >= '" + value + "'";
                                break;
                            // Wraps the value in % wildcards, so it matches anywhere in the
                            // column.
                            case "6"://like
                                selectQuery += " LIKE '%" + value + "%'";
                                break;
                        }

                    }
                }

                // The query carries no bound parameters: both parameter arrays stay empty, and
                // every value sits inside the text built above.
                _Items = dbAccess.ExecuteToDictionary(inputDbParams, ref outputDbParams, selectQuery, ref routineName);

            }
            catch (Exception)
            {
            }

            // Any exception inside the try leaves _Items as the empty list created at the start,
            // so callers see zero rows rather than an error. GetDateWorkDays and GetDateWorkDays2
            // turn that into a count of 0, and ValidatePHRPA0025 and ValidatePHRPA0019 turn it
            // into TM0007.
            return _Items;
        }

        /// <summary>
        /// Runs every active PHRTMTIMECOL rule configured for tableName and returns the first
        /// Error, or otherwise the last result. keyEntity must hold EmployeeID, StartDate and
        /// EndDate, and dataEntity must supply StartDate or EndDate whenever the key value is
        /// blank. A missing key throws KeyNotFoundException.
        /// </summary>
        public SolreraMessage ValidateInputWithTimeManagementPolicy(IDatabase db, bool integrate, string tableName, ActionSave action, Dictionary<string, object> keyEntity, Dictionary<string, object> dataEntity, UserData User)
        {
            SolreraMessage pMsg = new SolreraMessage();
            IQueryString query = QueryFactory.Get();
            List<WhereClause> onWhere = new List<WhereClause>();

            pMsg.type = MessageType.Success;

            // Without integrate, the db passed in is replaced by a new one from DatabaseFactory,
            // and every lookup and validator below uses that new instance.
            if (!integrate)
            {
                db = DatabaseFactory.Create();
            }


            string keyEmployeeId = keyEntity["EmployeeID"].ToString();
            // A blank key date is taken from dataEntity instead. A key date that is not blank is
            // used even when dataEntity holds a different date.
            string keyDateStart = string.IsNullOrWhiteSpace(keyEntity["StartDate"].ToString()) ? dataEntity["StartDate"].ToString() : keyEntity["StartDate"].ToString();
            string keyDateEnd = string.IsNullOrWhiteSpace(keyEntity["EndDate"].ToString()) ? dataEntity["EndDate"].ToString() : keyEntity["EndDate"].ToString();

            onWhere.Add(new WhereClause { FieldName = "TimeEvent", Operator = WhereClauseOperator.Equal, TargetValue = tableName });
            onWhere.Add(new WhereClause { FieldName = "isActive", Operator = WhereClauseOperator.Equal, TargetValue = "1" });

            // Rules are the PHRTMTIMECOL rows whose TimeEvent equals the table being saved and
            // whose isActive is the string "1".
            IEnumerable<Dictionary<string, object>> lTMCollision = db.GetData("PHRTMTIMECOL", onWhere);

            if (lTMCollision.Count() > 0)
            {
                string refCode = string.Empty;
                foreach (Dictionary<string, object> _TMCollision in lTMCollision)
                {
                    // ReferenceCheck selects the validator. A rule that names anything other than
                    // PHRPA0019 or PHRPA0018 leaves pMsg as it was, and neither validator runs on
                    // a delete.
                    refCode = (string)_TMCollision["ReferenceCheck"];
                    if (refCode == "PHRPA0019" && action != ActionSave.Delete)
                    {
                        // The rule's TimeEvent equals tableName because of the filter above, and
                        // ValidatePHRPA0019 uses it to choose its branch.
                        pMsg = ValidatePHRPA0019(db, keyEmployeeId, (string)_TMCollision["TimeEvent"], keyDateStart, keyDateEnd, dataEntity, User);
                    }
                    if (refCode == "PHRPA0018" && action != ActionSave.Delete)
                    {
                        pMsg = ValidatePHRPA0018(db, keyEmployeeId, keyDateStart, keyDateEnd, User);
                    }
                    // Stops at the first Error, so later rules are not evaluated. A Success from
                    // one rule is overwritten by the result of the next matching rule.
                    if (pMsg.type == MessageType.Error) { return pMsg; }
                }                
            }

            return pMsg;
        }
        
        public SolreraMessage ValidateTimeCollision(IDatabase db, string dayBeforeFlag, string emp_id, string keyDateStart, string keyDateEnd, string time_start, string time_end)
        {
            SolreraMessage pMsg = new SolreraMessage();

            pMsg.type = MessageType.Success;
            return pMsg;
        }

        /// <summary>
        /// Checks the quota for a PHRPA0018 record and, for quota-deducting absence types, updates
        /// it. It runs only with a db, when tableName is PHRPA0018 and dataEntity has AbsenceType;
        /// otherwise it returns without touching parameters. Failures store a message under
        /// "response". Some success paths store the Success message there and others store nothing.
        /// Unlike CheckValidationTM, it writes to PHRPA0017 itself, so data changes during
        /// validation.
        /// </summary>
        public virtual void ValidateAbsenceQuota(ref Dictionary<string, object> parameters)
        {
            string tableName = parameters.ContainsKey("tableName") ? (string)parameters["tableName"] : "";
            IDatabase db = parameters.ContainsKey("db") ? (IDatabase)parameters["db"] : null;
            ActionSave action = parameters.ContainsKey("action") ? (ActionSave)parameters["action"] : ActionSave.New;
            UserData User = parameters.ContainsKey("User") ? (UserData)parameters["User"] : null;

            Dictionary<string, object> keyEntity = parameters.ContainsKey("keyEntity") ? (Dictionary<string, object>)parameters["keyEntity"] : new Dictionary<string, object>();
            Dictionary<string, object> dataEntity = parameters.ContainsKey("dataEntity") ? (Dictionary<string, object>)parameters["dataEntity"] : new Dictionary<string, object>();

            SolreraMessage pMsg = new SolreraMessage();
            pMsg.type = MessageType.Success;

            if (db != null)
            {
                // keyEntity must hold EmployeeID, StartDate and EndDate, and dataEntity must hold
                // TotalAbsenceTaken, or the indexers below throw.
                if (dataEntity.ContainsKey("AbsenceType") && tableName == "PHRPA0018")
                {
                    bool integrate = parameters.ContainsKey("integrate") ? (bool)parameters["integrate"] : false;
                    bool forceAction = parameters.ContainsKey("forceAction") ? (bool)parameters["forceAction"] : false;
                    List<WhereClause> onWhere = new List<WhereClause>();
                    List<SolreraDataField> lField = new List<SolreraDataField>();

                    string keyAbsenceType = dataEntity["AbsenceType"].ToString();
                    string keyEmployeeId = keyEntity["EmployeeID"].ToString();

                    string keyDateStart = string.IsNullOrWhiteSpace(keyEntity["StartDate"].ToString()) ? dataEntity["StartDate"].ToString() : keyEntity["StartDate"].ToString();
                    string keyDateEnd = string.IsNullOrWhiteSpace(keyEntity["EndDate"].ToString()) ? dataEntity["EndDate"].ToString() : keyEntity["EndDate"].ToString();

                    DateTime dateStart = DateConverter.Instance.DateStrDB8ToDatetime(keyDateStart);
                    DateTime dateEnd = DateConverter.Instance.DateStrDB8ToDatetime(keyDateEnd);

                    string aSystemDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Today);

                    int yearSD = int.Parse(keyDateStart.Substring(0, 4));
                    int yearSYS = int.Parse(aSystemDate.Substring(0, 4));

                    // dataEntity is the caller's own dictionary. A blank TotalAbsenceTaken is
                    // filled here with the work-day count from GetDateWorkDays2, and that value is
                    // still there after the call. It is stored as an int, replacing the blank
                    // string.
                    string totalAbsenceTaken = dataEntity["TotalAbsenceTaken"].ToString();
                    if (string.IsNullOrWhiteSpace(totalAbsenceTaken))
                    {
                        int counterParts = GetDateWorkDays2(keyEmployeeId, keyDateStart, keyDateEnd);
                        // Remove comes before Add because Add throws when the key already exists.
                        dataEntity.Remove("TotalAbsenceTaken");
                        dataEntity.Add("TotalAbsenceTaken", counterParts);
                    }

                    onWhere.Clear();
                    onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                    // Keeps the schedules that contain the start date, contain the end date, or
                    // lie inside the range. For a range of days 3 to 7, rows 1–4, 6–9, 4–5 and 1–9
                    // stay and 8–9 is dropped. Only the first survivor's WorkScheduleType is used
                    // later.
                    IEnumerable<Dictionary<string, object>> _TMWSC01 = db.GetData("PHRPA0025", onWhere);
                    _TMWSC01 = _TMWSC01.Where(a => ((a["StartDate"] as string).CompareTo(keyDateStart) <= 0 && (a["EndDate"] as string).CompareTo(keyDateStart) >= 0) ||
                                                   ((a["StartDate"] as string).CompareTo(keyDateEnd) <= 0 && (a["EndDate"] as string).CompareTo(keyDateEnd) >= 0) ||
                                                   ((a["StartDate"] as string).CompareTo(keyDateStart) >= 0 && !((a["EndDate"] as string).CompareTo(keyDateEnd) > 0)));

                    // With no schedule overlapping the range the result is TM0001, and no quota
                    // logic runs.
                    if (_TMWSC01.Count() == 0)
                    {
                        pMsg = GetMessage.Get("TM0001", User.LangId);
                        parameters["response"] = pMsg;
                    }
                    else
                    {
                        string WorkScheduleType = _TMWSC01.FirstOrDefault()["WorkScheduleType"].ToString();

                        onWhere.Clear();
                        onWhere.Add(new WhereClause { FieldName = "AbsenceType", Operator = WhereClauseOperator.Equal, TargetValue = keyAbsenceType });
                        // The absence type definition must be valid on the start date, meaning
                        // StartDate ≤ start ≤ EndDate. Only the first such row is used.
                        onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                        onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                        Dictionary<string, object> absenceTypeData = db.GetData("PHRTMABSTYP", onWhere).FirstOrDefault();
                        if (absenceTypeData == null || absenceTypeData.Count() == 0)
                        {
                            pMsg = GetMessage.Get("TM0002", User.LangId);
                            parameters["response"] = pMsg;
                        }
                        else
                        {
                            // QuotaDeduction selects the path. Blank fails with TM0003, "N" checks
                            // the LeaveQuota limit, "Y" deducts from PHRPA0017, and any other
                            // value leaves the record unchecked with no response.
                            string lw_QuotaDeduction = absenceTypeData["QuotaDeduction"].ToString();
                            if (string.IsNullOrWhiteSpace(lw_QuotaDeduction))
                            {
                                pMsg = GetMessage.Get("TM0003", User.LangId);
                                parameters["response"] = pMsg;
                            }
                            else if (lw_QuotaDeduction == "N")
                            {
                                string LeaveQuota = absenceTypeData["LeaveQuota"].ToString();
                                // With a blank LeaveQuota no limit is checked, and the Success
                                // message is stored as the response.
                                if (string.IsNullOrWhiteSpace(LeaveQuota))
                                {
                                    parameters["response"] = pMsg;
                                }
                                else
                                {

                                    onWhere.Clear();
                                    onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                    // Only the PHRPA0125 day rows that lie wholly inside the range
                                    // are counted.
                                    onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                    onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });
                                    IEnumerable<Dictionary<string, object>> _TMWSC04 = db.GetData("PHRPA0125", onWhere);


                                    onWhere.Clear();
                                    // The whole PHRTMDAYTYP table is read with an empty filter and
                                    // matched in memory for each day row.
                                    IEnumerable<Dictionary<string, object>> tmDayType = db.GetData("PHRTMDAYTYP", onWhere);

                                    // With no PHRPA0125 rows in the range nothing is counted and
                                    // the limit is not checked. The PHRTMWSCAL fallback that
                                    // GetDateWorkDays uses is not applied here.
                                    if (_TMWSC04.Count() > 0)
                                    {
                                        int counter = 0;
                                        foreach (var wsc04 in _TMWSC04)
                                        {
                                            string checkFlag = tmDayType.Where(a => a["DayType"].ToString() == wsc04["DayType"].ToString())
                                                .Select(a => a["Flag"].ToString())
                                                .FirstOrDefault();
                                            if (checkFlag == "WORK") counter++;
                                        }

                                        // An unparsable LeaveQuota leaves iLeaveQuota at 0, so any
                                        // WORK day fails. For example, three WORK days against a
                                        // LeaveQuota of "2" give TM0004. Against "3" the check
                                        // passes and no response is written.
                                        int.TryParse(LeaveQuota, out int iLeaveQuota);
                                        if (counter > iLeaveQuota)
                                        {
                                            pMsg = GetMessage.Get("TM0004", User.LangId);
                                            parameters["response"] = pMsg;
                                        }
                                    }
                                }
                            }
                            else if (lw_QuotaDeduction == "Y")
                            {
                                // A deducting type needs an AbsenceQuotaType to name the PHRPA0017
                                // rows it draws from. A blank value gives TM0005.
                                string lw_AbsenceQuotaType = absenceTypeData["AbsenceQuotaType"].ToString();
                                if (string.IsNullOrWhiteSpace(lw_AbsenceQuotaType))
                                {
                                    pMsg = GetMessage.Get("TM0005", User.LangId);
                                    parameters["response"] = pMsg;
                                }
                                else
                                {
                                    onWhere.Clear();
                                    onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                    onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                    // A quota row counts when its deduction window, StartDeduction
                                    // to EndDeduction, contains the start date. The end date of
                                    // the absence is not checked against the window.
                                    onWhere.Add(new WhereClause { FieldName = "StartDeduction", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                                    onWhere.Add(new WhereClause { FieldName = "EndDeduction", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                    IEnumerable<Dictionary<string, object>> _TMWSC02 = db.GetData("PHRPA0017", onWhere);

                                    if (_TMWSC02.Count() == 0)
                                    {
                                        pMsg = GetMessage.Get("TM0006", User.LangId);
                                        parameters["response"] = pMsg;
                                    }
                                    else
                                    {
                                        // FirstRecord is the quota row with the earliest
                                        // StartDate, so a new record draws on it first.
                                        Dictionary<string, object> FirstRecord = _TMWSC02.OrderBy(a => a["StartDate"].ToString()).FirstOrDefault();
                                        // workDays counts the WORK days over the range, using the
                                        // first overlapping schedule's type for the calendar
                                        // fallback.
                                        int workDays = GetDateWorkDays(db, keyEmployeeId, WorkScheduleType, keyDateStart, keyDateEnd, User);

                                        // A new record is deducted and a delete is restored. Any
                                        // other action, such as an edit, changes nothing here and
                                        // writes no response.
                                        if (action == ActionSave.New)
                                        {
                                            onWhere.Clear();
                                            // An existing record of the same absence type whose
                                            // range covers the whole new range fails with TM0006.
                                            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                            onWhere.Add(new WhereClause { FieldName = "AbsenceType", Operator = WhereClauseOperator.Equal, TargetValue = keyAbsenceType });
                                            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                                            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateEnd });
                                            IEnumerable<Dictionary<string, object>> existingAbsences = db.GetData("PHRPA0018", onWhere);

                                            if (existingAbsences.Count() > 0)
                                            {
                                                pMsg = GetMessage.Get("TM0006", User.LangId);
                                                parameters["response"] = pMsg;
                                            }
                                            else
                                            {
                                                // This second query catches existing records of the
                                                // same type that lie wholly inside the new range. A
                                                // range that only partly overlaps passes both
                                                // queries: existing 1–5 against new 3–7 matches
                                                // neither.
                                                onWhere.Clear();
                                                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                onWhere.Add(new WhereClause { FieldName = "AbsenceType", Operator = WhereClauseOperator.Equal, TargetValue = keyAbsenceType });
                                                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });
                                                existingAbsences = db.GetData("PHRPA0018", onWhere);

                                                if (existingAbsences.Count() > 0)
                                                {
                                                    pMsg = GetMessage.Get("TM0006", User.LangId);
                                                    parameters["response"] = pMsg;
                                                }
                                                else
                                                {
                                                    int remain = 0;
                                                    // An unparsable RemainQuota counts as 0.
                                                    int.TryParse(FirstRecord["RemainQuota"].ToString(), out remain);

                                                    // When the earliest row cannot cover every work day,
                                                    // the shortage is taken from another row. Otherwise
                                                    // the whole amount is deducted from FirstRecord
                                                    // alone.
                                                    if (remain < workDays)
                                                    {
                                                        string periodStart = DateConverter.Instance.DatetimeToDateStrDB8(dateStart.AddYears(1));
                                                        string periodEnd = DateConverter.Instance.DatetimeToDateStrDB8(dateEnd.AddYears(1));

                                                        onWhere.Clear();
                                                        onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                        onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                        onWhere.Add(new WhereClause { FieldName = "StartDeduction", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                                                        onWhere.Add(new WhereClause { FieldName = "EndDeduction", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                                        // LastRecord is the row with the latest StartDate
                                                        // among the same deduction-window matches, leaving
                                                        // out FirstRecord by its StartDate. With only one
                                                        // matching row there is nothing to draw on, and the
                                                        // result is TM0008.
                                                        Dictionary<string, object> LastRecord = db.GetData("PHRPA0017", onWhere).Where(a => a["StartDate"].ToString() != FirstRecord["StartDate"].ToString()).OrderByDescending(a => a["StartDate"].ToString()).FirstOrDefault();

                                                        if (LastRecord == null)
                                                        {
                                                            pMsg = GetMessage.Get("TM0008", User.LangId);
                                                            parameters["response"] = pMsg;
                                                        }
                                                        else
                                                        {
                                                            int nextRemain = 0;
                                                            int.TryParse(LastRecord["RemainQuota"].ToString(), out nextRemain);
                                                            // For example, remain 3 and workDays 5 give a
                                                            // shortage of 2. With nextRemain 10 the later row
                                                            // drops to 8 and FirstRecord is set to 0. A
                                                            // nextRemain of 1 fails with TM0008, and nothing is
                                                            // written.
                                                            int shortage = workDays - remain;

                                                            if (shortage > nextRemain)
                                                            {
                                                                pMsg = GetMessage.Get("TM0008", User.LangId);
                                                                parameters["response"] = pMsg;
                                                            }
                                                            else
                                                            {
                                                                // FirstRecord is emptied because its whole remaining
                                                                // quota went into this absence.
                                                                int emptyRemain = 0;
                                                                int newRemain = nextRemain - shortage;

                                                                lField.Clear();
                                                                lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = newRemain.ToString() });
                                                                // User must be non-null here, because its UserName
                                                                // is recorded as ChangeBy on every write.
                                                                lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                                lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                                onWhere.Clear();
                                                                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                                onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = LastRecord["StartDate"].ToString() });
                                                                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = LastRecord["EndDate"].ToString() });
                                                                // Rows are matched on employee, quota type and their
                                                                // exact StartDate and EndDate, so the update reaches
                                                                // only that quota period.
                                                                db.UpdateData("PHRPA0017", lField, onWhere);

                                                                lField.Clear();
                                                                lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = emptyRemain.ToString() });
                                                                lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                                lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                                onWhere.Clear();
                                                                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                                onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["StartDate"].ToString() });
                                                                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["EndDate"].ToString() });
                                                                db.UpdateData("PHRPA0017", lField, onWhere);
                                                                parameters["response"] = pMsg;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For example, remain 7 and workDays 5 write 2 into
                                                        // FirstRecord.
                                                        int newRemain = remain - workDays;

                                                        lField.Clear();
                                                        lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = newRemain.ToString() });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                        onWhere.Clear();
                                                        onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                        onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                        onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["StartDate"].ToString() });
                                                        onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["EndDate"].ToString() });
                                                        db.UpdateData("PHRPA0017", lField, onWhere);
                                                        parameters["response"] = pMsg;
                                                    }
                                                }
                                            }
                                        }
                                        else if (action == ActionSave.Delete)
                                        {
                                            onWhere.Clear();
                                            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                            onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                            onWhere.Add(new WhereClause { FieldName = "StartDeduction", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                                            onWhere.Add(new WhereClause { FieldName = "EndDeduction", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                            _TMWSC02 = db.GetData("PHRPA0017", onWhere);

                                            if (_TMWSC02.Count() == 0)
                                            {
                                                pMsg = GetMessage.Get("TM0006", User.LangId);
                                                parameters["response"] = pMsg;
                                            }
                                            else
                                            {
                                                // On delete, FirstRecord is the matching row with
                                                // the latest StartDate, so restored days go back to
                                                // the newest quota first.
                                                FirstRecord = _TMWSC02.OrderByDescending(a => a["StartDate"].ToString()).FirstOrDefault();
                                                int originalQuota = 0;
                                                int.TryParse(FirstRecord["OriginalQuota"].ToString(), out originalQuota);
                                                int remain = 0;
                                                int.TryParse(FirstRecord["RemainQuota"].ToString(), out remain);
                                                // restoredRemain is what the newest row would hold
                                                // if every work day went back to it.
                                                int restoredRemain = remain + workDays;

                                                // When that exceeds OriginalQuota, the excess goes
                                                // to the earliest other row. For example,
                                                // originalQuota 10, remain 8 and workDays 5 give
                                                // restoredRemain 13. usedQuota is 2 and overflow is
                                                // 3, so a next row holding 4 becomes 7 and
                                                // FirstRecord returns to 10.
                                                if (originalQuota < restoredRemain)
                                                {
                                                    string periodStart = DateConverter.Instance.DatetimeToDateStrDB8(dateStart.AddYears(1));
                                                    string periodEnd = DateConverter.Instance.DatetimeToDateStrDB8(dateEnd.AddYears(1));

                                                    onWhere.Clear();
                                                    onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                    onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                    onWhere.Add(new WhereClause { FieldName = "StartDeduction", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                                                    onWhere.Add(new WhereClause { FieldName = "EndDeduction", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                                                    // NextRecord is the earliest other row from the same
                                                    // deduction-window match. If there is none, the
                                                    // result is TM0008 and nothing is written.
                                                    Dictionary<string, object> NextRecord = db.GetData("PHRPA0017", onWhere).Where(a => a["StartDate"].ToString() != FirstRecord["StartDate"].ToString()).OrderBy(a => a["StartDate"].ToString()).FirstOrDefault();

                                                    if (NextRecord == null || NextRecord.Count() == 0)
                                                    {
                                                        pMsg = GetMessage.Get("TM0008", User.LangId);
                                                        parameters["response"] = pMsg;
                                                    }
                                                    else
                                                    {
                                                        int nextRemain = 0;
                                                        int.TryParse(NextRecord["RemainQuota"].ToString(), out nextRemain);
                                                        int usedQuota = originalQuota - remain;
                                                        int overflow = workDays - usedQuota;
                                                        int newRemain = nextRemain + overflow;

                                                        lField.Clear();
                                                        lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = newRemain.ToString() });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                        onWhere.Clear();
                                                        onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                        onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                        onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = NextRecord["StartDate"].ToString() });
                                                        onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = NextRecord["EndDate"].ToString() });
                                                        db.UpdateData("PHRPA0017", lField, onWhere);

                                                        lField.Clear();
                                                        lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = originalQuota.ToString() });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                        lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                        onWhere.Clear();
                                                        onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                        onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                        onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["StartDate"].ToString() });
                                                        onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["EndDate"].ToString() });
                                                        db.UpdateData("PHRPA0017", lField, onWhere);
                                                        parameters["response"] = pMsg;
                                                    }
                                                }
                                                else
                                                {
                                                    // Within OriginalQuota the whole amount goes back to
                                                    // FirstRecord. This path writes no "response" entry.
                                                    lField.Clear();
                                                    lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = restoredRemain.ToString() });
                                                    lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                                    lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                                    onWhere.Clear();
                                                    onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                    onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = lw_AbsenceQuotaType });
                                                    onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["StartDate"].ToString() });
                                                    onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = FirstRecord["EndDate"].ToString() });
                                                    db.UpdateData("PHRPA0017", lField, onWhere);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts the days between keyDateStart and keyDateEnd whose DayType has Flag "WORK". The
        /// employee's PHRPA0125 rows lying inside the range are used when any exist. Only when
        /// there are none does it read the PHRTMWSCAL calendar for _WSType between the two dates. A
        /// day type missing from PHRPA0107 or PHRTMDAYTYP does not count.
        /// </summary>
        public int GetDateWorkDays(IDatabase db, string emp_id, string _WSType, string keyDateStart, string keyDateEnd, UserData User)
        {
            int counter = 0;
            Dictionary<string, object> tmpFilteringParameter = new Dictionary<string, object>();

            List<WhereClause> onWhere = new List<WhereClause>();

            onWhere.Clear();
            // PHRTMDAYTYP is read in full once and matched in memory for every day row.
            IEnumerable<Dictionary<string, object>> tmDayType = db.GetData("PHRTMDAYTYP", onWhere);

            onWhere.Clear();
            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });

            IEnumerable<Dictionary<string, object>> tmWSC1 = db.GetData("PHRPA0125", onWhere);

            // A single PHRPA0125 row in the range switches off the calendar fallback for the whole
            // range, so days without their own row are then not counted.
            if (tmWSC1.Count() > 0)
            {
                foreach (Dictionary<string, object> tWSC1 in tmWSC1)
                {
                    string checkFlagWork = tmDayType.Where(a => a["DayType"].ToString() == tWSC1["DayType"].ToString())
                        .Select(a => a["Flag"].ToString())
                        .FirstOrDefault();
                    if (checkFlagWork == "WORK") counter++;
                }
            }
            else
            {
                // Builds WorkScheduleType = _WSType AND DateSpecified >= start AND DateSpecified
                // <= end for getData_SQL. The digit prefixes are its operator flags.
                tmpFilteringParameter.Add("0WorkScheduleType", _WSType);
                tmpFilteringParameter.Add("5DateSpecified", keyDateStart);
                tmpFilteringParameter.Add("3DateSpecified", keyDateEnd);
                IEnumerable<Dictionary<string, object>> tmWSC2 = getData_SQL("PHRTMWSCAL", tmpFilteringParameter);
                // An empty calendar gives 0, and so does a failed query, which getData_SQL turns
                // into zero rows.
                if (tmWSC2.Count() == 0)
                {
                    return counter;
                }
                foreach (Dictionary<string, object> tWSC2 in tmWSC2)
                {
                    string checkFlagWork = tmDayType.Where(a => a["DayType"].ToString() == tWSC2["DayType"].ToString())
                        .Select(a => a["Flag"].ToString())
                        .FirstOrDefault();
                    if (checkFlagWork == "WORK") counter++;
                }
            }

            return counter;
        }

        /// <summary>
        /// Checks that the employee has a work schedule for the range. It returns TM0001 when no
        /// PHRPA0025 row overlaps the range. It returns TM0007 when there are neither PHRPA0125 day
        /// rows inside the range nor PHRTMWSCAL rows for the schedule type. Otherwise it returns
        /// Success, without looking at day types.
        /// </summary>
        public SolreraMessage ValidatePHRPA0025(IDatabase db, string emp_id, string keyDateStart, string keyDateEnd, UserData User)
        {
            SolreraMessage pMsg = new SolreraMessage();
            pMsg.type = MessageType.Success;

            Dictionary<string, object> tmpFilteringParameter = new Dictionary<string, object>();


            List<WhereClause> onWhere = new List<WhereClause>();
            onWhere.Clear();
            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });

            IEnumerable<Dictionary<string, object>> tmWSC = db.GetData("PHRPA0025", onWhere);
            // Same overlap test as in ValidateAbsenceQuota: a row stays if it holds either end
            // date of the range or lies inside it.
            tmWSC = tmWSC.Where(a => ((a["StartDate"] as string).CompareTo(keyDateStart) <= 0 && (a["EndDate"] as string).CompareTo(keyDateStart) >= 0) ||
                                     ((a["StartDate"] as string).CompareTo(keyDateEnd) <= 0 && (a["EndDate"] as string).CompareTo(keyDateEnd) >= 0) ||
                                     ((a["StartDate"] as string).CompareTo(keyDateStart) >= 0 && !((a["EndDate"] as string).CompareTo(keyDateEnd) > 0)));


            if (tmWSC.Count() == 0)
            {
                pMsg = GetMessage.Get("TM0001", User.LangId);
                return pMsg;
            }

            string WorkScheduleType = tmWSC.FirstOrDefault()["WorkScheduleType"].ToString();

            onWhere.Clear();
            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });
            IEnumerable<Dictionary<string, object>> tmWSC1 = db.GetData("PHRPA0125", onWhere);

            // The calendar is consulted only when the employee has no PHRPA0125 rows in the range.
            // Any such row is enough to pass.
            if (tmWSC1.Count() == 0)
            {
                tmpFilteringParameter.Add("0WorkScheduleType", WorkScheduleType);
                tmpFilteringParameter.Add("5DateSpecified", keyDateStart);
                tmpFilteringParameter.Add("3DateSpecified", keyDateEnd);
                IEnumerable<Dictionary<string, object>> tmWSC2 = getData_SQL("PHRTMWSCAL", tmpFilteringParameter);

                if (tmWSC2.Count() == 0)
                {
                    pMsg = GetMessage.Get("TM0007", User.LangId);
                    return pMsg;
                }
            }

            return pMsg;
        }

        /// <summary>
        /// Checks a record against the PHRPA0019 time-limit rows that lie wholly inside the date
        /// range, choosing the rule by tblName. For PHRPA0016 a limit is required, and the
        /// requested StartTime and EndTime are tested against the day's work hours. For PHRPA9019 a
        /// limit is required. For any other table, a limit in the range is an error except on a
        /// PHRPA0018 record with DurationType "H". The PHRPA0016 path also writes the resolved
        /// DayType into dataEntity.
        /// </summary>
        public SolreraMessage ValidatePHRPA0019(IDatabase db, string emp_id, string tblName, string keyDateStart, string keyDateEnd, Dictionary<string, object> dataEntity, UserData User)
        {
            SolreraMessage pMsg = new SolreraMessage();
            pMsg.type = MessageType.Success;
            List<WhereClause> tlWhere = new List<WhereClause>();

            tlWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
            tlWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
            tlWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });

            IEnumerable<Dictionary<string, object>> tblTimeLimit = db.GetData("PHRPA0019", tlWhere);

            if (tblName == "PHRPA0016")
            {
                if (tblTimeLimit.Count() == 0)
                {
                    pMsg = GetMessage.Get("TM0009", User.LangId);
                    return pMsg;
                }

                // Only the first limit row is used when several lie in the range.
                Dictionary<string, object> timeLimit = tblTimeLimit.FirstOrDefault();

                tlWhere.Clear();
                IEnumerable<Dictionary<string, object>> tmDayType = db.GetData("PHRTMDAYTYP", tlWhere);

                tlWhere.Clear();
                tlWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
                // The schedule must cover keyDateStart itself. Unlike ValidatePHRPA0025, a
                // schedule that only touches later days of the range does not count.
                tlWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                tlWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                IEnumerable<Dictionary<string, object>> tmWSC01 = db.GetData("PHRPA0025", tlWhere);

                if (tmWSC01.Count() == 0)
                {
                    pMsg = GetMessage.Get("TM0001", User.LangId);
                    return pMsg;
                }

                string WorkScheduleType = tmWSC01.FirstOrDefault()["WorkScheduleType"].ToString();

                tlWhere.Clear();
                tlWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
                tlWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                // StartDate ≥ keyDateStart together with EndDate ≤ keyDateStart selects only rows
                // lying on keyDateStart, so only the first day's hours are checked.
                tlWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                Dictionary<string, object> tmWSC1 = db.GetData("PHRPA0125", tlWhere).FirstOrDefault();

                Dictionary<string, object> tmpFilteringParameter = new Dictionary<string, object>();

                Dictionary<string, object> tmWSC2 = new Dictionary<string, object>();

                if (tmWSC1 == null)
                {
                    tmpFilteringParameter.Add("0WorkScheduleType", WorkScheduleType);
                    tmpFilteringParameter.Add("5DateSpecified", keyDateStart);
                    tmpFilteringParameter.Add("3DateSpecified", keyDateEnd);
                    // Falls back to the first calendar row between the two dates for the schedule
                    // type. With none, the result is TM0007.
                    tmWSC2 = getData_SQL("PHRTMWSCAL", tmpFilteringParameter).FirstOrDefault();
                    if (tmWSC2 == null || tmWSC2.Count() == 0)
                    {
                        pMsg = GetMessage.Get("TM0007", User.LangId);
                        return pMsg;
                    }
                }

                Dictionary<string, object> dayType = new Dictionary<string, object>();

                if (tmWSC1 != null)
                {
                    // The day type is taken only if its Flag is "WORK". On a non-working day
                    // dayType is null.
                    dayType = tmDayType.Where(a => a["DayType"].ToString() == tmWSC1["DayType"].ToString() && a["Flag"].ToString() == "WORK")
                                                                    .FirstOrDefault();
                }
                else
                {
                    dayType = tmDayType.Where(a => a["DayType"].ToString() == tmWSC2["DayType"].ToString() && a["Flag"].ToString() == "WORK")
                                                                    .FirstOrDefault();
                }

                // DayType in the caller's dataEntity is written only when a WORK day type was
                // found; otherwise it keeps whatever it held.
                if (dayType != null) dataEntity["DayType"] = dayType["DayType"].ToString();

                string LimitStart = timeLimit["StartTime"].ToString();
                string LimitEnd = timeLimit["EndTime"].ToString();
                string Key_Time_Start = dataEntity["StartTime"].ToString();
                string Key_Time_End = dataEntity["EndTime"].ToString();
                // With no WORK day type, the work start falls back to the requested end time and
                // the work end to the requested start time. The comparisons against the day's
                // hours below then give zero and pass.
                string DayWorkStart = dayType != null ? dayType["StartTime"].ToString() : Key_Time_End;
                string DayWorkEnd = dayType != null ? dayType["EndTime"].ToString() : Key_Time_Start;
                string OvertimeType = dataEntity["OvertimeType"].ToString();
                // Type "B" requires the requested span to start no earlier than the limit's
                // StartTime and to end no later than the day's work start. For example, with a
                // limit of 06:00 and a work start of 08:00, a request from 06:30 to 08:00 gives
                // differences of 0.5 and 0 hours and passes. Ending at 09:00 gives −1 and TM0009.
                if (OvertimeType == "B")
                {
                    // Each time string is appended to keyDateStart and padded with "00" to form
                    // DB14 text. Every comparison is therefore made on the start date's day.
                    DateTime TimeStart = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + LimitStart + "00");
                    DateTime TimeStart2 = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + DayWorkStart + "00");
                    DateTime TimeStart3 = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + Key_Time_Start + "00");
                    DateTime TimeEnd = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + Key_Time_End + "00");

                    double diffInHours = (TimeStart3 - TimeStart).TotalHours;
                    if (diffInHours < 0)
                    {
                        pMsg = GetMessage.Get("TM0009", User.LangId);
                        return pMsg;
                    }
                    double diffInEnd = (TimeStart2 - TimeEnd).TotalHours;
                    if (diffInEnd < 0)
                    {
                        pMsg = GetMessage.Get("TM0009", User.LangId);
                        return pMsg;
                    }
                }
                else if (OvertimeType == "A")
                {

                    // Type "A" requires the request to start no earlier than the day's work end
                    // and to end no later than the limit's EndTime. For example, with a work end
                    // of 17:00 and a limit end of 21:00, a request from 17:30 to 20:00 passes.
                    // Starting at 16:00 gives −1 hour and TM0009. Any other OvertimeType passes
                    // with no time test.
                    DateTime TimeStart = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + LimitEnd + "00");
                    DateTime TimeEnd = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + DayWorkEnd + "00");
                    DateTime TimeStart2 = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + Key_Time_Start + "00");
                    DateTime TimeEnd2 = DateConverter.Instance.DateStrDB14ToDatetime(keyDateStart + Key_Time_End + "00");

                    double diffInHours = (TimeStart2 - TimeEnd).TotalHours;
                    if (diffInHours < 0)
                    {
                        pMsg = GetMessage.Get("TM0009", User.LangId);
                        return pMsg;
                    }
                    double diffInEnd = (TimeStart - TimeEnd2).TotalHours;
                    if (diffInEnd < 0)
                    {
                        pMsg = GetMessage.Get("TM0009", User.LangId);
                        return pMsg;
                    }
                }
                return pMsg;
            }
            else if (tblName == "PHRPA9019")
            {
                // PHRPA9019 only needs some limit row inside the range; with one it returns
                // Success.
                if (tblTimeLimit.Count() == 0)
                {
                    pMsg = GetMessage.Get("TM0009", User.LangId);
                }
                return pMsg;
            }
            else if (tblTimeLimit.Count() > 0)
            {

                // For other tables, a limit row in the range is a conflict unless the table is
                // PHRPA0018 and DurationType is "H". Without limit rows, every such table passes.
                // dataEntity must hold DurationType here, or the indexer throws.
                if (tblName == "PHRPA0018" && dataEntity["DurationType"].ToString() == "H")
                {
                    return pMsg;

                }
                else
                {
                    pMsg = GetMessage.Get("TM0009", User.LangId);
                    return pMsg;
                }
            }

            return pMsg;
        }


        /// <summary>
        /// Rejects the range when any of its days is covered by an existing PHRPA0018 record of the
        /// employee with DurationType "F". Days are checked in order with one query each, and the
        /// first hit returns TM0010 with that day as its parameter. An end date before the start
        /// date yields no days and Success.
        /// </summary>
        public SolreraMessage ValidatePHRPA0018(IDatabase db, string emp_id, string keyDateStart, string keyDateEnd, UserData User)
        {
            SolreraMessage pMsg = new SolreraMessage();
            pMsg.type = MessageType.Success;

            DateTime dateStart = DateConverter.Instance.DateStrDB8ToDatetime(keyDateStart);
            DateTime dateEnd = DateConverter.Instance.DateStrDB8ToDatetime(keyDateEnd);

            List<string> dateRange = new List<string>();
            // A range of three days builds three DB8 strings, one per calendar day, including both
            // ends.
            for (DateTime date = dateStart; date <= dateEnd; date = date.AddDays(1))
            {
                dateRange.Add(DateConverter.Instance.DatetimeToDateStrDB8(date));
            }

            List<WhereClause> onWhere;

            foreach (string dateCollisionCheck in dateRange)
            {
                onWhere = new List<WhereClause>();
                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = dateCollisionCheck });
                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = dateCollisionCheck });
                onWhere.Add(new WhereClause { FieldName = "DurationType", Operator = WhereClauseOperator.Equal, TargetValue = "F" });

                IEnumerable<Dictionary<string, object>> fullDayAbsences = db.GetData("PHRPA0018", onWhere);

                string dateDescription = string.Empty;

                DateTime dateNotationTemp = DateConverter.Instance.DateStrDB8ToDatetime(dateCollisionCheck);

                if (fullDayAbsences.Count() > 0)
                {
                    // The format uses the current culture's month names, and the leading " on "
                    // becomes part of the message parameter.
                    dateDescription = " on " + dateNotationTemp.ToString("dd MMMM yyyy");
                    pMsg = GetMessage.GetMessageWithParam("TM0010", User.LangId, dateDescription);
                    // break keeps the message for the earliest colliding day and skips the
                    // remaining queries.
                    break;
                }
            }

            return pMsg;
        }

        /// <summary>
        /// Counts WORK days like GetDateWorkDays, but it opens its own database through
        /// DatabaseFactory and finds the schedule type itself. It returns 0 when no PHRPA0025
        /// schedule covers keyDateStart, before any day is looked at.
        /// </summary>
        public int GetDateWorkDays2(string emp_id, string keyDateStart, string keyDateEnd)
        {

            // This new connection is used even when the caller already holds a db.
            IDatabase db = DatabaseFactory.Create();

            int counter = 0;
            Dictionary<string, object> tmpFilteringParameter = new Dictionary<string, object>();


            List<WhereClause> onWhere = new List<WhereClause>();

            onWhere.Clear();
            IEnumerable<Dictionary<string, object>> tmDayType = db.GetData("PHRTMDAYTYP", onWhere);

            onWhere.Clear();
            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
            // The schedule must contain keyDateStart; a schedule starting later in the range is
            // not found.
            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });

            IEnumerable<Dictionary<string, object>> tmWSC = db.GetData("PHRPA0025", onWhere);


            if (tmWSC.Count() == 0)
            {
                return counter;
            }

            string WorkScheduleType = tmWSC.FirstOrDefault()["WorkScheduleType"].ToString();

            onWhere.Clear();
            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp_id });
            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
            // From here the counting matches GetDateWorkDays: PHRPA0125 rows inside the range, or
            // else the calendar.
            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateEnd });

            IEnumerable<Dictionary<string, object>> tmWSC1 = db.GetData("PHRPA0125", onWhere);

            if (tmWSC1.Count() > 0)
            {
                foreach (Dictionary<string, object> tWSC1 in tmWSC1)
                {
                    string checkFlagWork = tmDayType.Where(a => a["DayType"].ToString() == tWSC1["DayType"].ToString())
                        .Select(a => a["Flag"].ToString())
                        .FirstOrDefault();
                    if (checkFlagWork == "WORK") counter++;
                }
            }
            else
            {
                tmpFilteringParameter.Add("0WorkScheduleType", WorkScheduleType);
                tmpFilteringParameter.Add("5DateSpecified", keyDateStart);
                tmpFilteringParameter.Add("3DateSpecified", keyDateEnd);
                IEnumerable<Dictionary<string, object>> tmWSC2 = getData_SQL("PHRTMWSCAL", tmpFilteringParameter);
                if (tmWSC2.Count() == 0)
                {
                    return counter;
                }
                foreach (Dictionary<string, object> tWSC2 in tmWSC2)
                {
                    string checkFlagWork = tmDayType.Where(a => a["DayType"].ToString() == tWSC2["DayType"].ToString())
                        .Select(a => a["Flag"].ToString())
                        .FirstOrDefault();
                    if (checkFlagWork == "WORK") counter++;
                }
            }

            return counter;
        }

        /// <summary>
        /// Checks and updates quota day by day for a PHRPA0018 record. It collects every PHRPA0017
        /// row whose deduction window covers some day of the range and checks that each day has a
        /// schedule. It then walks the rows, deducting for New or restoring for Delete on each WORK
        /// day. QuotaTaken grows by 0.5 for DurationType "H" or 1 otherwise for every day deducted
        /// on New. RemainQuota values are written back only when countQuota is false. An edit is
        /// refused with GNOEDIT.
        /// </summary>
        public virtual void CekAbsenceQuotaMain(ref Dictionary<string, object> parameters, bool countQuota, ref decimal QuotaTaken)
        {
            string tableName = parameters.ContainsKey("tableName") ? (string)parameters["tableName"] : "";
            IDatabase db = parameters.ContainsKey("db") ? (IDatabase)parameters["db"] : null;
            ActionSave action = parameters.ContainsKey("action") ? (ActionSave)parameters["action"] : ActionSave.New;
            UserData User = parameters.ContainsKey("User") ? (UserData)parameters["User"] : null;

            Dictionary<string, object> keyEntity = parameters.ContainsKey("keyEntity") ? (Dictionary<string, object>)parameters["keyEntity"] : new Dictionary<string, object>();
            Dictionary<string, object> dataEntity = parameters.ContainsKey("dataEntity") ? (Dictionary<string, object>)parameters["dataEntity"] : new Dictionary<string, object>();

            // counter is reused: on the delete walk it counts WORK days, and before writing it is
            // reset to TotalAbsenceTaken and used up row by row.
            decimal counter = new decimal(0);
            List<Dictionary<string, object>> TMWSC02 = new List<Dictionary<string, object>>();
            // deductibleQuotas holds each candidate PHRPA0017 row once, keyed by StartDate.
            List<Dictionary<string, object>> deductibleQuotas = new List<Dictionary<string, object>>();

            SolreraMessage pMsg = new SolreraMessage();
            pMsg.type = MessageType.Success;

            if (db != null)
            {
                if (dataEntity.ContainsKey("AbsenceType") && tableName == "PHRPA0018")
                {
                    // An edit is refused, so only New and Delete reach the quota logic.
                    if (!(action == ActionSave.Edit))
                    {
                        #region BeforeSave
                        bool integrate = parameters.ContainsKey("integrate") ? (bool)parameters["integrate"] : false;
                        bool forceAction = parameters.ContainsKey("forceAction") ? (bool)parameters["forceAction"] : false;
                        List<WhereClause> onWhere = new List<WhereClause>();
                        List<SolreraDataField> lField = new List<SolreraDataField>();

                        decimal dateStartD = new decimal(0);
                        decimal dateEndD = new decimal(0);
                        decimal dateStartDeduction = new decimal(0);
                        decimal dateEndDeduction = new decimal(0);
                        decimal dateCurrentDeduction = new decimal(0);
                        decimal dateRemain = new decimal(0);
                        // Starting at "no" tells CekWS not to resolve the day type, so the first
                        // pass over the dates only checks that a schedule exists.
                        string dayKind = "no"; //day kind: 'W' work, "O" off, "N" not found
                        bool bIn = false;
                        // workDayKind starts empty rather than "no", so CekWS does resolve it to
                        // "W", "O" or "N" during the deduction walk.
                        string workDayKind = string.Empty;



                        string keyAbsenceType = dataEntity["AbsenceType"].ToString();
                        string keyEmployeeId = keyEntity["EmployeeID"].ToString();

                        string keyDateStart = string.IsNullOrWhiteSpace(keyEntity["StartDate"].ToString()) ? dataEntity["StartDate"].ToString() : keyEntity["StartDate"].ToString();
                        string keyDateEnd = string.IsNullOrWhiteSpace(keyEntity["EndDate"].ToString()) ? dataEntity["EndDate"].ToString() : keyEntity["EndDate"].ToString();

                        DateTime dateStart = DateConverter.Instance.DateStrDB8ToDatetime(keyDateStart);
                        DateTime dateEnd = DateConverter.Instance.DateStrDB8ToDatetime(keyDateEnd);

                        string aSystemDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Today);

                        int yearSD = int.Parse(keyDateStart.Substring(0, 4));
                        int yearSYS = int.Parse(aSystemDate.Substring(0, 4));
                        #endregion
                        onWhere.Clear();
                        onWhere.Add(new WhereClause { FieldName = "AbsenceType", Operator = WhereClauseOperator.Equal, TargetValue = keyAbsenceType });
                        onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = keyDateStart });
                        onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = keyDateStart });
                        Dictionary<string, object> absenceTypeData = db.GetData("PHRTMABSTYP", onWhere).FirstOrDefault();

                        if (absenceTypeData == null || absenceTypeData.Count() == 0)
                        {
                            pMsg = GetMessage.Get("TM0002", User.LangId);
                            parameters["response"] = pMsg;
                            return;
                        }

                        string lw_QuotaDeduction = absenceTypeData["QuotaDeduction"].ToString();
                        if (string.IsNullOrWhiteSpace(lw_QuotaDeduction))
                        {
                            pMsg = GetMessage.Get("TM0003", User.LangId);
                            parameters["response"] = pMsg;
                            return;
                        }

                        // TotalAbsenceTaken must be filled before the write step, which parses it
                        // with decimal.Parse. A non-blank value that is not numeric throws there.
                        string totalAbsenceTaken = dataEntity["TotalAbsenceTaken"].ToString();
                        if (string.IsNullOrWhiteSpace(totalAbsenceTaken))
                        {
                            int counterParts = GetDateWorkDays2(keyEmployeeId, keyDateStart, keyDateEnd);
                            dataEntity.Remove("TotalAbsenceTaken");
                            dataEntity.Add("TotalAbsenceTaken", counterParts);
                        }

                        List<string> dateRange = new List<string>();
                        List<string> RangeProceed = new List<string>();

                        for (DateTime date = dateStart; date <= dateEnd; date = date.AddDays(1))
                        {
                            dateRange.Add(DateConverter.Instance.DatetimeToDateStrDB8(date));
                        }

                        foreach (string dateCollisionCheck in dateRange)
                        {
                            #region PHRPA0017 quotas deductible on each day
                            // Unlike ValidateAbsenceQuota, rows are not filtered by
                            // AbsenceQuotaType. Every PHRPA0017 row of the employee whose
                            // deduction window covers the day is a candidate.
                            onWhere.Clear();
                            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                            onWhere.Add(new WhereClause { FieldName = "StartDeduction", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = dateCollisionCheck });
                            onWhere.Add(new WhereClause { FieldName = "EndDeduction", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = dateCollisionCheck });
                            IEnumerable<Dictionary<string, object>> quotasOnDate = db.GetData("PHRPA0017", onWhere);

                            // For a non-deducting type, a day with no quota rows is allowed. For
                            // any other QuotaDeduction value, a day with none fails with TM0006.
                            if (lw_QuotaDeduction == "N")
                            {
                                foreach (Dictionary<string, object> v in quotasOnDate)
                                {
                                    // Rows are deduplicated by StartDate, so of two rows sharing a
                                    // StartDate but differing in quota type, only the first one
                                    // seen is kept.
                                    if (deductibleQuotas.Where(a => a["StartDate"].ToString() == v["StartDate"].ToString()).Count() == 0)
                                    {
                                        deductibleQuotas.Add(v);
                                    }
                                }
                            }
                            else {
                                if (quotasOnDate.Count() == 0)
                                {
                                    pMsg = GetMessage.Get("TM0006", User.LangId);
                                    parameters["response"] = pMsg;
                                    return;
                                }
                                foreach (Dictionary<string, object> v in quotasOnDate)
                                {
                                    if (deductibleQuotas.Where(a => a["StartDate"].ToString() == v["StartDate"].ToString()).Count() == 0)
                                    {
                                        deductibleQuotas.Add(v);
                                    }
                                }
                            }
                            #endregion
                        }

                        string errorCode = string.Empty;
                        // First pass: every day of the range must have a PHRPA0125 row or a
                        // schedule with a calendar entry. The first day without one returns
                        // CekWS's code.
                        foreach (string dateCollisionCheck in dateRange)
                        {
                            onWhere.Clear();
                            onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                            onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = dateCollisionCheck });
                            onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = dateCollisionCheck });
                            CekWS(db, onWhere, ref errorCode, ref dayKind);

                            if (!string.IsNullOrEmpty(errorCode))
                            {
                                pMsg = GetMessage.Get(errorCode, User.LangId);
                                parameters["response"] = pMsg;
                                return;
                            }
                        }

                        List<Dictionary<string, object>> quotas = new List<Dictionary<string, object>>();
                        List<Dictionary<string, object>> orderedQuotas = new List<Dictionary<string, object>>();
                        // quotas starts as a copy of all candidates.
                        quotas.AddRange(deductibleQuotas);


                        //Descending
                        if (action == ActionSave.Delete)
                        {
                            orderedQuotas.Clear();
                            // A delete walks the newest deduction window first. Other actions keep
                            // the order in which rows were first found, day by day.
                            IOrderedEnumerable<Dictionary<string, object>> orderedList = deductibleQuotas.OrderByDescending(z => z["StartDeduction"].ToString());
                            orderedQuotas.AddRange(orderedList);
                        }
                        //Ascending
                        else
                        {
                            orderedQuotas.Clear();
                            orderedQuotas.AddRange(deductibleQuotas);
                        }

                        foreach (Dictionary<string, object> __TMWSC02 in orderedQuotas)
                        {

                            // The row is removed before it is processed, so the exhausted-quota
                            // check below looks only at rows not yet visited.
                            quotas.Remove(__TMWSC02);
                            decimal OriginalQuota = new decimal(0);
                            // Unparsable numbers become 0 through TryParse.
                            decimal.TryParse(__TMWSC02["OriginalQuota"].ToString(), out OriginalQuota);

                            if (string.IsNullOrEmpty(pMsg.text))
                            {
                                // Dates are parsed as decimals so that the DB8 strings compare
                                // numerically with dateCurrentDeduction below.
                                decimal.TryParse(__TMWSC02["StartDate"].ToString(), out dateStartD);
                                decimal.TryParse(__TMWSC02["EndDate"].ToString(), out dateEndD);
                                decimal.TryParse(__TMWSC02["StartDeduction"].ToString(), out dateStartDeduction);
                                decimal.TryParse(__TMWSC02["EndDeduction"].ToString(), out dateEndDeduction);
                                decimal.TryParse(__TMWSC02["RemainQuota"].ToString(), out dateRemain);
                                
                                foreach (string dateCollisionCheck in dateRange)
                                {
                                    // With tblName PHRPA0018, ValidatePHRPA0019 fails whenever a
                                    // PHRPA0019 limit row lies in the range and DurationType is
                                    // not "H". Any non-empty message text counts as a failure and
                                    // is reported as TM0009.
                                    SolreraMessage isTMCollision = ValidatePHRPA0019(db, keyEmployeeId, "PHRPA0018", keyDateStart, keyDateEnd, dataEntity, User);
                                    errorCode = isTMCollision.text;
                                    if (!string.IsNullOrEmpty(errorCode))
                                    {
                                        pMsg = GetMessage.Get("TM0009", User.LangId);
                                        parameters["response"] = pMsg;
                                        return;
                                    }

                                    // bIn starts true for each day. It is cleared when the day was
                                    // already taken by an earlier row, when a day inside the
                                    // window belongs to a non-deducting type, or when a new record
                                    // falls on a day that is not WORK. After the loop it reflects
                                    // the range's last day.
                                    bIn = true;
                                    if (!RangeProceed.Contains(dateCollisionCheck) && string.IsNullOrEmpty(pMsg.text))
                                    {
                                        decimal.TryParse(dateCollisionCheck, out dateCurrentDeduction);

                                        // Only days inside this row's deduction window are charged
                                        // to it.
                                        if (dateCurrentDeduction >= dateStartDeduction && dateCurrentDeduction <= dateEndDeduction)
                                        {
                                            if (lw_QuotaDeduction == "Y")
                                            {
                                                onWhere.Clear();
                                                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = dateCollisionCheck });
                                                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = dateCollisionCheck });
                                                CekWS(db, onWhere, ref errorCode, ref workDayKind);
                                                if (string.IsNullOrEmpty(errorCode))
                                                {
                                                    if (action == ActionSave.New)
                                                    {
                                                        // Each WORK day takes 0.5 for DurationType "H", or 1
                                                        // otherwise, from this row while its remain is above
                                                        // 0, and is marked in RangeProceed so later rows
                                                        // skip it. For example, with remain 2 and three full
                                                        // WORK days, the first two bring the remain to 0 and
                                                        // the third is left for another row.
                                                        if (workDayKind == "W")
                                                        {
                                                            if (dateRemain > 0)
                                                            {
                                                                if (action == ActionSave.New)
                                                                {
                                                                    if (dataEntity["DurationType"].ToString() == "H"){dateRemain -= Convert.ToDecimal(.5);QuotaTaken = QuotaTaken + Convert.ToDecimal(.5);}
                                                                    else { dateRemain -= 1; QuotaTaken++;}
                                                                }                                                                               
                                                                RangeProceed.Add(dateCollisionCheck);
                                                            }
                                                            else
                                                            {
                                                                // With this row used up, the day must fall in the
                                                                // deduction window of a row not yet visited. If none
                                                                // does, the result is TM0003. Otherwise the day
                                                                // stays unmarked and a later row in the walk charges
                                                                // it.
                                                                bool IsOriginalQuotaExpired = false;
                                                                int iStartDeduction = 0;
                                                                int iEndDeduction = 0;
                                                                int iDate = 0;

                                                                int.TryParse(dateCollisionCheck, out iDate);
                                                                foreach (Dictionary<string, object> otherQuota in quotas)
                                                                {
                                                                    int.TryParse(otherQuota["StartDeduction"].ToString(), out iStartDeduction);
                                                                    int.TryParse(otherQuota["EndDeduction"].ToString(), out iEndDeduction);
                                                                    if (iStartDeduction <= iDate && iEndDeduction >= iDate)
                                                                    {
                                                                        IsOriginalQuotaExpired = true;
                                                                        break;
                                                                    }
                                                                    else
                                                                    {
                                                                        IsOriginalQuotaExpired = false;
                                                                    }
                                                                }

                                                                if (IsOriginalQuotaExpired == false)
                                                                {
                                                                    pMsg = GetMessage.Get("TM0003", User.LangId);
                                                                    parameters["response"] = pMsg;
                                                                    return;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A day that is not WORK charges nothing to a new
                                                            // record.
                                                            bIn = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // counter counts every WORK day met on the delete
                                                        // walk. A day is marked as taken only while this
                                                        // row's remain is below OriginalQuota, so a full row
                                                        // leaves the day to the next row.
                                                        if (workDayKind == "W")
                                                        {
                                                            counter++;
                                                            if (dateRemain < OriginalQuota)
                                                            {
                                                                if (dataEntity["DurationType"].ToString() == "H"){dateRemain = dateRemain + Convert.ToDecimal(.5) + counter;}
                                                                else { dateRemain = (dateRemain + 1) + counter; }
                                                                RangeProceed.Add(dateCollisionCheck);
                                                                bIn = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A schedule lookup that fails for a day inside the
                                                    // window returns CekWS's code.
                                                    pMsg = GetMessage.Get(errorCode, User.LangId);
                                                    parameters["response"] = pMsg;
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                bIn = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        bIn = false;
                                    }
                                }

                                // A row is queued for writing only for a deducting type and when
                                // bIn survived the last day. On New, its in-memory RemainQuota is
                                // replaced with the reduced value. On delete, the stored value is
                                // kept for the restore step below.
                                if (bIn && lw_QuotaDeduction == "Y")
                                {
                                    if (action == ActionSave.New)
                                    {
                                        __TMWSC02.Remove("RemainQuota");
                                        __TMWSC02.Add("RemainQuota", dateRemain.ToString());
                                    }

                                    TMWSC02.Add(__TMWSC02);
                                }
                            }
                        }

                        // Writes happen only for a deducting type with queued rows, and only when
                        // the caller did not ask for counting alone.
                        if (lw_QuotaDeduction == "Y" && TMWSC02.Count() > 0 && countQuota == false)
                        {
                            decimal dateRemainO = new decimal(0);
                            // counter becomes the number of days to give back on delete.
                            counter = decimal.Parse(dataEntity["TotalAbsenceTaken"].ToString());

                            foreach (Dictionary<string, object> chngQuota in TMWSC02)
                            {
                                dateRemainO = decimal.Parse(chngQuota["RemainQuota"].ToString());

                                // A delete refills the queued rows in walk order, newest window
                                // first, capping each at OriginalQuota and carrying the rest on.
                                // For example, with 5 days to return, a row holding 8 of 10 goes
                                // to 10 and carries 3. The next row holding 2 goes to 5, and the
                                // carry becomes 0.
                                if (action == ActionSave.Delete)
                                {
                                    decimal calc = counter + dateRemainO;
                                    decimal originalQuota = decimal.Parse(chngQuota["OriginalQuota"].ToString());
                                    if (calc > originalQuota)
                                    {
                                        counter = calc - originalQuota;
                                        calc = originalQuota;
                                    }
                                    else
                                    {
                                        counter = 0;
                                    }
                                    dateRemainO = calc;
                                }

                                lField.Clear();
                                // On New, the value written is the reduced remain set during the
                                // walk.
                                lField.Add(new SolreraDataField() { FieldName = "RemainQuota", FieldDataType = DataType.String, DataValue = dateRemainO });
                                lField.Add(new SolreraDataField() { FieldName = "ChangeBy", FieldDataType = DataType.String, DataValue = User.UserName });
                                lField.Add(new SolreraDataField() { FieldName = "ChangeDate", FieldDataType = DataType.String, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
                                onWhere.Clear();
                                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = keyEmployeeId });
                                onWhere.Add(new WhereClause { FieldName = "AbsenceQuotaType", Operator = WhereClauseOperator.Equal, TargetValue = chngQuota["AbsenceQuotaType"].ToString() });
                                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.Equal, TargetValue = chngQuota["StartDate"].ToString() });
                                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.Equal, TargetValue = chngQuota["EndDate"].ToString() });
                                db.UpdateData("PHRPA0017", lField, onWhere);
                            }
                        }
                    }
                    else
                    {
                        pMsg = GetMessage.Get("GNOEDIT", User.LangId);
                        parameters["response"] = pMsg;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full check with writes enabled and discards the total of deducted days.
        /// </summary>
        public virtual void CekAbsenceQuota(ref Dictionary<string, object> parameters)
        {
            decimal QuotaTaken = new decimal(0);
            CekAbsenceQuotaMain(ref parameters, false, ref QuotaTaken);
        }

        /// <summary>
        /// Resolves one day's schedule for the employee and date held in onWhere, which must
        /// contain EmployeeID, StartDate and EndDate clauses. A missing schedule sets msg to
        /// "TM0001"; otherwise msg is cleared. Unless dayKind comes in as "no", it is also set to
        /// "W" for Flag "WORK", "O" for any other flag, or "N" when the day type is unknown.
        /// onWhere can be cleared and refilled, so callers rebuild it before reuse.
        /// </summary>
        public virtual void CekWS(IDatabase db, List<WhereClause> onWhere, ref string msg, ref string dayKind)
        {
            string dayType = string.Empty;

            // A PHRPA0125 row for the exact day is used first, taking the first row's DayType.
            IEnumerable<Dictionary<string, object>> tmWSC = db.GetData("PHRPA0125", onWhere);

            if (tmWSC.Count() > 0)
            {
                msg = string.Empty;
                dayType = tmWSC.FirstOrDefault()["DayType"].ToString();
            }
            else
            {
                // The day and the employee are read back out of the caller's clauses before
                // onWhere is reused. The fallback is keyed on the StartDate value.
                string start = (onWhere.Where(s => s.FieldName == "StartDate").FirstOrDefault().TargetValue).ToString();
                string end = (onWhere.Where(s => s.FieldName == "EndDate").FirstOrDefault().TargetValue).ToString();
                string emp = (onWhere.Where(s => s.FieldName == "EmployeeID").FirstOrDefault().TargetValue).ToString();

                onWhere.Clear();
                onWhere.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = emp });
                onWhere.Add(new WhereClause { FieldName = "StartDate", Operator = WhereClauseOperator.LessThanOrEqual, TargetValue = start });
                onWhere.Add(new WhereClause { FieldName = "EndDate", Operator = WhereClauseOperator.GreaterThanOrEqual, TargetValue = start });

                // Fallback: the PHRPA0025 schedule covering the day gives a WorkScheduleType, and
                // that type's PHRTMWSCAL row for the exact date supplies the DayType.
                IEnumerable<Dictionary<string, object>> employeeSchedules = db.GetData("PHRPA0025", onWhere);

                if (employeeSchedules.Count() > 0)
                {
                    msg = string.Empty;
                    string WorkScheduleType = employeeSchedules.FirstOrDefault()["WorkScheduleType"].ToString();

                    onWhere.Clear();
                    onWhere.Add(new WhereClause { FieldName = "WorkScheduleType", Operator = WhereClauseOperator.Equal, TargetValue = WorkScheduleType });
                    onWhere.Add(new WhereClause { FieldName = "DateSpecified", Operator = WhereClauseOperator.Equal, TargetValue = start });

                    IEnumerable<Dictionary<string, object>> defaultTMWSC = db.GetData("PHRTMWSCAL", onWhere);

                    if (defaultTMWSC.Count() > 0)
                    {
                        dayType = defaultTMWSC.FirstOrDefault()["DayType"].ToString();
                    }
                    else
                    {
                        msg = "TM0001";
                    }
                }
                else
                {
                    msg = "TM0001";
                }
            }

            // A dayKind of "no" skips this lookup and stays "no". A failed schedule lookup leaves
            // dayKind as it came in.
            if (string.IsNullOrEmpty(msg) && dayKind != "no")
            {

                onWhere.Clear();
                onWhere.Add(new WhereClause { FieldName = "DayType", Operator = WhereClauseOperator.Equal, TargetValue = dayType });
                IEnumerable<Dictionary<string, object>> dayTypeFlags = db.GetData("PHRTMDAYTYP", onWhere);

                // Only the first PHRTMDAYTYP row for the day type is checked.
                if (dayTypeFlags.Count() > 0)
                {
                    if (dayTypeFlags.FirstOrDefault()["Flag"].ToString() == "WORK")
                    {
                        dayKind = "W";
                    }
                    else
                    {
                        dayKind = "O";
                    }
                }
                else
                {
                    dayKind = "N";
                }
            }
        }
    }
}
