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
            Sql("INSERT INTO PHRPA0125 (EmployeeID, StartDate, EndDate, DayType) VALUES ('E1', '20261201', '20261231', 'OLD')");
            string[] submit = { "PostTMValidation.PostActionMasterDataWorkScheduleType", "PHRPA0025", "Submit", "EmployeeID=E1", "StartDate=20261207", "EndDate=20261213", "WorkScheduleType=NORM" };

            Program.Call(submit);
            Program.Call(submit);

            Assert.Equal(new[] { "20261201-20261206 OLD", "20261207-20261207 WD", "20261208-20261208 WD", "20261209-20261209 WD", "20261210-20261210 WD",
                "20261211-20261211 WD", "20261212-20261212 OFF", "20261213-20261213 OFF", "20261214-20261231 OLD" },
                Rows("SELECT StartDate || '-' || EndDate || ' ' || DayType AS r FROM PHRPA0125 ORDER BY StartDate").Select(a => a["r"].ToString()));
        }

        private static void Sql(string sql)
        {
            Rows(sql);
        }

        private static List<Dictionary<string, object>> Rows(string sql)
        {
            DataConfigSection config = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            DbParameter[] outputDbParams = new DbParameter[0];
            string routineName = string.Empty;
            return new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password)
                .ExecuteToDictionary(new DbParameter[0], ref outputDbParams, sql, ref routineName).ToList();
        }
    }
}
