/*
 * Integration tests that call the time-management hooks through Program.Call with space-separated
 * argument strings, then check the message returned and the rows left in the database. xUnit
 * builds a new instance for each test, so the constructor resets and reseeds the shared tables
 * before every test. Each test then adds its own rows through Sql or Quota. Rows reads results
 * back as one column-to-value dictionary per row. Id reduces each response to one comparable
 * string.
 */
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Example;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Xunit;

namespace SoldeVex.PriveBex.Tests
{
    /// <summary>
    /// Calls the hooks as the example program does, on the tests' own database (tests/App.config).
    /// Each test starts from a calendar of two weeks (20261207 Monday to 20261220) and employee E1 working it.
    /// </summary>
    public class TMValidationTests
    {
        /// <summary>
        /// One 2026 quota period with 12 of 12 days left, deductible through 20271231; tests insert
        /// it alone or next to other periods.
        /// </summary>
        private const string Quota2026 = "('E1', '10', '20260101', '20261231', '20260101', '20271231', '12', '12')";

        /// <summary>
        /// Truncates every table the tests touch. It then seeds the WD day type (0800 to 1700) and
        /// the OFF day type, and the NORM calendar, where isodow 6 and 7 are above 5 and so make
        /// Saturday and Sunday OFF. It also seeds E1's NORM work schedule and absence types 0100
        /// and 0200.
        /// </summary>
        public TMValidationTests()
        {
            Sql("TRUNCATE PCMEPMDCON, PHRTMTIMECOL, PHRTMDAYTYP, PHRTMWSCAL, PHRTMABSTYP, PHRPA0017, PHRPA0018, PHRPA0019, PHRPA0025, PHRPA0125;"
                + "INSERT INTO PHRTMDAYTYP VALUES ('WD', 'WORK', '0800', '1700'), ('OFF', 'OFF', '', '');"
                + "INSERT INTO PHRTMWSCAL SELECT 'IDN', 'NORM', to_char(d, 'YYYYMMDD'), CASE WHEN extract(isodow FROM d) > 5 THEN 'OFF' ELSE 'WD' END, 'N'"
                + " FROM generate_series(date '2026-12-07', date '2026-12-20', interval '1 day') AS d;"
                + "INSERT INTO PHRPA0025 VALUES ('E1', '20261207', '20261220', 'NORM');"
                + "INSERT INTO PHRTMABSTYP VALUES ('0100', '20260101', '20271231', 'Y', '', '10'), ('0200', '20260101', '20271231', 'N', '2', '');");
        }

        [Fact]
        public void SubmittedWorkSchedule_LeavesOneDailyRowADay_CuttingBackLongerRows()
        {
            // One OLD row spans all of December, so the submitted week has to be cut out of it
            // rather than overlap it.
            Sql("INSERT INTO PHRPA0125 (EmployeeID, StartDate, EndDate, DayType) VALUES ('E1', '20261201', '20261231', 'OLD')");
            string submit = "PostTMValidation.PostActionMasterDataWorkScheduleType PHRPA0025 Submit EmployeeID=E1 StartDate=20261207 EndDate=20261213 WorkScheduleType=NORM";

            // A second identical submit must still succeed and must not leave a second set of
            // daily rows.
            Call(submit);
            Assert.Equal("Success", Id(Call(submit)));
            // Without WorkScheduleType the submit is refused with an Error message.
            Assert.Equal(MessageType.Error, Call(submit.Replace(" WorkScheduleType=NORM", "")).type);

            // Traced result: OLD is kept for 1201-1206 and 1214-1231, with one row a day for
            // 1207-1213 copied from the calendar, WD Monday to Friday and OFF on the 12th and
            // 13th.
            Assert.Equal(new[] { "20261201-20261206 OLD", "20261207-20261207 WD", "20261208-20261208 WD", "20261209-20261209 WD", "20261210-20261210 WD",
                "20261211-20261211 WD", "20261212-20261212 OFF", "20261213-20261213 OFF", "20261214-20261231 OLD" },
                Rows("SELECT StartDate || '-' || EndDate || ' ' || DayType AS r FROM PHRPA0125 ORDER BY StartDate").Select(a => a["r"].ToString()));
        }

        [Fact]
        public void CheckValidationTM_HoldsOvertimeToTheTimeLimit_OnlyForTMTables()
        {
            // PCMEPMDCON marks PHRPA0016 as a TM table, and PHRTMTIMECOL ties it to PHRPA0019.
            // That table holds E1's limit of 0700 to 2000 on 15 December, a WD day ending at 1700.
            Sql("INSERT INTO PCMEPMDCON VALUES ('PHRPA0016', 'TM');"
                + "INSERT INTO PHRTMTIMECOL VALUES ('PHRPA0016', 'PHRPA0019', '1');"
                + "INSERT INTO PHRPA0019 VALUES ('E1', '20261215', '20261215', '0700', '2000');"
                + "INSERT INTO PHRPA0125 (EmployeeID, StartDate, EndDate, DayType) VALUES ('E1', '20261215', '20261215', 'WD')");
            string overtime = "PreTMValidation.CheckValidationTM PHRPA0016 New EmployeeID=E1 StartDate=20261215 EndDate=20261215 StartTime=1700 OvertimeType=A EndTime=";

            // 1700 to 1900 starts where the work day ends and stays within 2000, so it passes;
            // 1700 to 2100 runs past 2000 and gets TM0009.
            Assert.Equal("Success", Id(Call(overtime + "1900")));
            Assert.Equal("TM0009", Id(Call(overtime + "2100")));

            // A day off has no work hours to keep clear of: only the time limit holds.
            Sql("INSERT INTO PHRPA0019 VALUES ('E1', '20261219', '20261219', '0700', '2000')");
            Assert.Equal("Success", Id(Call(overtime.Replace("20261215", "20261219") + "1900")));

            // With the TM mark removed, the same 2100 request passes, so the check applies only to
            // tables marked TM.
            Sql("DELETE FROM PCMEPMDCON");
            Assert.Equal("Success", Id(Call(overtime + "2100")));
        }

        [Fact]
        public void CheckValidationTM_RefusesAbsenceOnARecordedFullDayAbsenceOrATimeLimit()
        {
            // PHRPA0018 is tied both to PHRPA0019 and to itself. A new absence therefore meets the
            // 0700 to 2000 limit on the 15th and E1's full-day absence already recorded on the
            // 11th.
            Sql("INSERT INTO PCMEPMDCON VALUES ('PHRPA0018', 'TM');"
                + "INSERT INTO PHRTMTIMECOL VALUES ('PHRPA0018', 'PHRPA0019', '1'), ('PHRPA0018', 'PHRPA0018', '1');"
                + "INSERT INTO PHRPA0019 VALUES ('E1', '20261215', '20261215', '0700', '2000');"
                + "INSERT INTO PHRPA0018 VALUES ('E1', '20261211', '20261211', '0100', 'F', '1')");
            string absence = "PreTMValidation.CheckValidationTM PHRPA0018 New EmployeeID=E1 AbsenceType=0100 ";

            // 10 to 11 December overlaps the recorded absence on the 11th, and the message names
            // that day in written form.
            SolreraMessage response = Call(absence + "StartDate=20261210 EndDate=20261211 DurationType=F");
            Assert.Equal("TM0010", Id(response));
            Assert.Contains("on 11 December 2026", response.text);
            // A full day on the 15th is refused by the time limit with TM0009, while duration H on
            // the same day passes.
            Assert.Equal("TM0009", Id(Call(absence + "StartDate=20261215 EndDate=20261215 DurationType=F")));
            Assert.Equal("Success", Id(Call(absence + "StartDate=20261215 EndDate=20261215 DurationType=H")));
        }

        [Fact]
        public void ValidateAbsenceQuota_DeductsWorkDaysAndGivesThemBack()
        {
            Quota(Quota2026);
            string absence = "EmployeeID=E1 StartDate=20261211 EndDate=20261214 AbsenceType=0100 DurationType=F TotalAbsenceTaken=";

            // 11 to 14 December runs Friday to Monday, so the calendar alone gives two work days.
            // New takes 2 (12 to 10) and Delete gives them back.
            Assert.Equal("Success", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 New " + absence)));
            Assert.Equal(new[] { "10" }, Remain());
            Assert.Equal("Success", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 Delete " + absence)));
            Assert.Equal(new[] { "12" }, Remain());

            // The employee's daily rows, where there are any, say which days are worked: here the Saturday too.
            Sql("INSERT INTO PHRPA0125 (EmployeeID, StartDate, EndDate, DayType) VALUES ('E1', '20261211', '20261211', 'WD'),"
                + " ('E1', '20261212', '20261212', 'WD'), ('E1', '20261213', '20261213', 'OFF'), ('E1', '20261214', '20261214', 'WD')");
            // The daily rows now count Friday, Saturday and Monday, so 3 is taken: 12 to 9.
            Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 New " + absence);
            Assert.Equal(new[] { "9" }, Remain());
        }

        [Fact]
        public void ValidateAbsenceQuota_RollsIntoTheNextPeriodOrRefuses()
        {
            // The 2025 period has 1 day left and stays deductible until 20261231; the 2026 period
            // has 12.
            Quota("('E1', '10', '20250101', '20251231', '20250101', '20261231', '12', '1'), " + Quota2026);
            string absence = "EmployeeID=E1 StartDate=20261214 EndDate=20261216 AbsenceType=0100 DurationType=F TotalAbsenceTaken=";

            // 14 to 16 December is three work days. The 2025 period gives 1 and the 2026 period
            // gives 2, leaving 0 and 10; Delete restores 1 and 12.
            Assert.Equal("Success", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 New " + absence)));
            Assert.Equal(new[] { "0", "10" }, Remain());
            Assert.Equal("Success", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 Delete " + absence)));
            Assert.Equal(new[] { "1", "12" }, Remain());

            Sql("UPDATE PHRPA0017 SET RemainQuota = '1'");
            // With 1 day left in each period, only 2 of the 3 days are covered, so the request
            // gets TM0008 and neither row changes.
            Assert.Equal("TM0008", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 New " + absence)));
            Assert.Equal(new[] { "1", "1" }, Remain());

            // With one period alone, there is no next period to take the shortage from or give the overflow back to.
            Sql("DELETE FROM PHRPA0017 WHERE StartDate = '20250101'; UPDATE PHRPA0017 SET RemainQuota = '2'");
            // A remaining 2 cannot cover 3 days.
            Assert.Equal("TM0008", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 New " + absence)));
            Sql("UPDATE PHRPA0017 SET RemainQuota = '11'");
            // Giving 3 back to 11 would make 14, above the original 12, so Delete is refused as
            // well and 11 stays.
            Assert.Equal("TM0008", Id(Call("PreTMValidation.ValidateAbsenceQuota PHRPA0018 Delete " + absence)));
            Assert.Equal(new[] { "11" }, Remain());
        }

        [Fact]
        public void ValidateAbsenceQuota_RefusesOverTheLeaveQuotaOrWithoutWorkSchedule()
        {
            // This submit writes daily rows for 14 to 16 December.
            Call("PostTMValidation.PostActionMasterDataWorkScheduleType PHRPA0025 Submit EmployeeID=E1 StartDate=20261214 EndDate=20261216 WorkScheduleType=NORM");
            string absence = "PreTMValidation.ValidateAbsenceQuota PHRPA0018 New AbsenceType=0200 DurationType=F TotalAbsenceTaken= StartDate=20261214 ";

            // Type 0200 has no quota rows here. Three days are refused with TM0004, two days pass,
            // and E2, who has no work schedule, gets TM0001.
            Assert.Equal("TM0004", Id(Call(absence + "EmployeeID=E1 EndDate=20261216")));
            Assert.Equal("Success", Id(Call(absence + "EmployeeID=E1 EndDate=20261215")));
            Assert.Equal("TM0001", Id(Call(absence + "EmployeeID=E2 EndDate=20261215")));
        }

        [Fact]
        public void CekAbsenceQuota_TakesOneAWorkDayAndGivesItBack()
        {
            Quota(Quota2026);
            string absence = "EmployeeID=E1 StartDate=20261211 EndDate=20261214 AbsenceType=0100 DurationType=F TotalAbsenceTaken=";

            Assert.Equal("Success", Id(Call("PreTMValidation.CekAbsenceQuota PHRPA0018 New " + absence)));
            Assert.Equal(new[] { "10" }, Remain());
            Assert.Equal("Success", Id(Call("PreTMValidation.CekAbsenceQuota PHRPA0018 Delete " + absence)));
            Assert.Equal(new[] { "12" }, Remain());
            // A half day (DurationType H) on the Monday takes 0.5, so 12 becomes 11.5.
            Assert.Equal("Success", Id(Call("PreTMValidation.CekAbsenceQuota PHRPA0018 New EmployeeID=E1 StartDate=20261214 EndDate=20261214 AbsenceType=0100 DurationType=H TotalAbsenceTaken=")));
            Assert.Equal(new[] { "11.5" }, Remain());

            // With an original quota of 20, giving 2 days back to 18 fits and yields 20.
            Sql("UPDATE PHRPA0017 SET OriginalQuota = '20', RemainQuota = '18'");
            Call("PreTMValidation.CekAbsenceQuota PHRPA0018 Delete " + absence);
            Assert.Equal(new[] { "20" }, Remain());
        }

        [Fact]
        public void CekAbsenceQuota_RefusesEditAndDaysWithoutQuota_TakesUsedUpDaysFromALaterQuota()
        {
            string absence = "PHRPA0018 StartDate=20261211 EndDate=20261214 AbsenceType=0100 DurationType=F TotalAbsenceTaken= EmployeeID=E1";

            // Edit is refused with GNOEDIT; New gets TM0006 because E1 has no quota rows yet.
            Assert.Equal("GNOEDIT", Id(Call("PreTMValidation.CekAbsenceQuota " + absence.Replace("PHRPA0018", "PHRPA0018 Edit"))));
            Assert.Equal("TM0006", Id(Call("PreTMValidation.CekAbsenceQuota " + absence.Replace("PHRPA0018", "PHRPA0018 New"))));

            // 2025's quota is used up; 2026's covers both days, though 2027's, deductible from 20261218, does not cover the first.
            Quota("('E1', '10', '20250101', '20251231', '20250101', '20261231', '12', '0'), " + Quota2026
                + ", ('E1', '10', '20270101', '20271231', '20261218', '20281231', '12', '12')");
            // 17 and 18 December are Thursday and Friday, so both days come from 2026 (12 to 10)
            // and 2027 stays at 12.
            Assert.Equal("Success", Id(Call("PreTMValidation.CekAbsenceQuota PHRPA0018 New EmployeeID=E1 StartDate=20261217 EndDate=20261218 AbsenceType=0100 DurationType=F TotalAbsenceTaken=")));
            Assert.Equal(new[] { "0", "10", "12" }, Remain());
        }

        [Fact]
        public void ValidatePHRPA0025_NeedsWorkScheduleAndCalendar()
        {
            // NONE has no calendar rows, because only NORM was seeded, so E4 gets TM0007; E2 has
            // no work schedule at all and gets TM0001.
            Sql("INSERT INTO PHRPA0025 VALUES ('E4', '20261207', '20261220', 'NONE')");
            string period = "PreTMValidation.ValidatePHRPA0025 PHRPA0018 New StartDate=20261214 EndDate=20261218 EmployeeID=";

            Assert.Equal("Success", Id(Call(period + "E1")));
            Assert.Equal("TM0001", Id(Call(period + "E2")));
            Assert.Equal("TM0007", Id(Call(period + "E4")));
        }

        private static SolreraMessage Call(string args)
        {
            // Splits at every single space, so no value may contain a space, and an empty pair
            // such as EndTime= still forms its own token.
            return Program.Call(args.Split(' '));
        }

        private static string Id(SolreraMessage response)
        {
            // A null response also counts as "Success", so a hook that returns nothing passes
            // these assertions.
            return response == null || response.type == MessageType.Success ? "Success" : response.id;
        }

        private static IEnumerable<string> Remain()
        {
            // Ordering by StartDate lists the quota periods oldest first, which is the order of
            // the expected arrays.
            return Rows("SELECT RemainQuota FROM PHRPA0017 ORDER BY StartDate").Select(a => a["RemainQuota"].ToString());
        }

        private static void Quota(string rows)
        {
            Sql("INSERT INTO PHRPA0017 (EmployeeID, AbsenceQuotaType, StartDate, EndDate, StartDeduction, EndDeduction, OriginalQuota, RemainQuota) VALUES " + rows);
        }

        private static void Sql(string sql)
        {
            // Any rows the statement returns are discarded.
            Rows(sql);
        }

        private static List<Dictionary<string, object>> Rows(string sql)
        {
            // Connection settings come from the SolreraDataAccess config section. No input
            // parameters are passed, so every value must be written into the SQL text itself.
            DataConfigSection config = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            DbParameter[] outputDbParams = new DbParameter[0];
            string routineName = string.Empty;
            return new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password)
                .ExecuteToDictionary(new DbParameter[0], ref outputDbParams, sql, ref routineName).ToList();
        }
    }
}
