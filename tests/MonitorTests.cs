/*
 * Exercises the database and application monitors, application forcing, instance quiesce and
 * utility priority changes. Snapshots come back as XML text that XElement parses. ForceApplication
 * and Quiesce change the instance's application list, and the reads that follow in the same test
 * observe that change. Failures surface as DatabaseException carrying the CLP's SQL code.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Quest.Toad.DB2Wrapper;
using Quest.Toad.Exceptions;
using Xunit;

namespace Quest.Toad.DB2Wrapper.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// These are the SYSIBMADM.SNAPUTIL columns read by UtilityInfoV9; the priority test checks
        /// the types and nulls of several of them.
        /// </summary>
        private const string UtilitySelect =
            "select UTILITY_DBNAME, DBPARTITIONNUM, UTILITY_ID, UTILITY_TYPE, UTILITY_PRIORITY, UTILITY_DESCRIPTION, UTILITY_STATE, " +
            "UTILITY_START_TIME, UTILITY_INVOKER_TYPE, PROGRESS_LIST_ATTR, PROGRESS_LIST_CUR_SEQ_NUM, PROGRESS_SEQ_NUM, " +
            "PROGRESS_UTILITY_STATE, PROGRESS_DESCRIPTION, PROGRESS_START_TIME, PROGRESS_WORK_METRIC, PROGRESS_TOTAL_UNITS, " +
            "PROGRESS_COMPLETED_UNITS from SYSIBMADM.SNAPUTIL";

        private static XElement[] Applications(ApplicationMonitor monitor)
        {
            // The snapshot root has one Application child per application.
            return XElement.Parse(monitor.GetApplicationSnapshot()).Elements("Application").ToArray();
        }

        [Fact]
        public void SwitchesAndDatabaseSnapshot()
        {
            using (DatabaseMonitor monitor = new DatabaseMonitor("SAMPLE", "db2admin", "db2pass"))
            {
                // The expected switch states are UOW and table on, statement and timestamp off.
                Assert.True(monitor.UOWSwitchOn);
                Assert.False(monitor.StatementSwitchOn);
                Assert.True(monitor.TableSwitchOn);
                Assert.False(monitor.TimestampSwitchOn);

                XElement snapshot = XElement.Parse(monitor.GetDatabaseSnapshot());
                Assert.Equal("SAMPLE", (string)snapshot.Attribute("DatabaseName"));
                Assert.Equal(4, (int)snapshot.Attribute("Tablespaces"));
            }
        }

        [Fact]
        public void ForcedApplicationIsGoneFromTheNextSnapshot()
        {
            using (ApplicationMonitor monitor = new ApplicationMonitor("RSAMPLE", "db2admin", "db2pass"))
            {
                XElement[] before = Applications(monitor);
                // The agent id is cast to uint so that before and after can be compared by number
                // rather than by text.
                uint agent = (uint)before.Last().Attribute("AgentId");

                monitor.ForceApplication(new[] { agent });

                XElement[] after = Applications(monitor);
                // Exactly one application disappears, so forcing ends only the listed agent.
                Assert.Equal(before.Length - 1, after.Length);
                Assert.DoesNotContain(after, a => (uint)a.Attribute("AgentId") == agent);
            }
        }

        [Fact]
        public void MonitorOfAnAliasThatIsNotCataloguedFails()
        {
            using (DatabaseMonitor monitor = new DatabaseMonitor("NOSUCHDB", "db2admin", "db2pass"))
            {
                // Building a monitor for an uncatalogued alias succeeds; SQL1013N appears only at
                // the first snapshot.
                DatabaseException e = Assert.Throws<DatabaseException>(() => monitor.GetDatabaseSnapshot());
                Assert.Contains("SQL1013N", e.Message);
            }
            // A wrong password, by contrast, fails in the ApplicationMonitor constructor itself.
            Assert.Throws<DatabaseException>(() => new ApplicationMonitor("SAMPLE", "db2admin", "wrong"));
        }

        [Fact]
        public void QuiesceWithForceLeavesOnlyTheAllowedUsersApplications()
        {
            new InstanceControl("DB2INST1", "db2admin").Quiesce("db2pass", true, true, 0, "appuser", null);

            using (ApplicationMonitor monitor = new ApplicationMonitor("SAMPLE", "db2admin", "db2pass"))
            {
                XElement[] remaining = Applications(monitor);
                Assert.NotEmpty(remaining);
                // Only applications whose authorization id is APPUSER, upper-cased from the
                // appuser given to Quiesce, survive the forced quiesce.
                Assert.All(remaining, a => Assert.Equal("APPUSER", (string)a.Attribute("AuthorizationId")));
            }
            Assert.Throws<DatabaseException>(() => new InstanceControl("NOSUCHNODE", "db2admin").Quiesce("db2pass", true, true, 0, null, null));
        }

        [Fact]
        public void UtilityPriorityChangeShowsInTheUtilityList()
        {
            // The priority 30 set here then shows for utility 8 on partition 1.
            new UtilityControl("DB2INST1", "db2admin", 0).SetUtilImpact("db2pass", 1, 8, 30);

            DataTable utilities = new UtilityInfoV9("SAMPLE", "db2admin", "db2pass", UtilitySelect).DataTable;
            Assert.Equal(2, utilities.Rows.Count);
            DataRow runstats = utilities.Select("UTILITY_ID = '8'")[0];
            // The columns are typed: the priority is an int, the partition number a short, and the
            // total units a long. A missing value is DBNull, not null or zero.
            Assert.Equal(30, runstats["UTILITY_PRIORITY"]);
            Assert.Equal((short)1, runstats["DBPARTITIONNUM"]);
            Assert.Equal(DBNull.Value, runstats["UTILITY_DESCRIPTION"]);
            Assert.Equal("EXECUTE", runstats["UTILITY_STATE"]);
            Assert.Equal(DBNull.Value, runstats["PROGRESS_TOTAL_UNITS"]);
            Assert.Equal(409600000L, utilities.Select("UTILITY_ID = '7'")[0]["PROGRESS_TOTAL_UNITS"]);
        }

        [Fact]
        public void UtilityThatThePartitionLacksFails()
        {
            // Partition 0 lacks utility 8, so the change fails with SQL1153N.
            DatabaseException e = Assert.Throws<DatabaseException>(() => new UtilityControl(null, "db2admin", 0).SetUtilImpact("db2pass", 0, 8, 10));
            Assert.Contains("SQL1153N", e.Message);
        }
    }
}
