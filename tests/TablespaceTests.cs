/*
 * Checks TablespacesCollection, which reads tablespaces with their statistics and the containers
 * of the current partition, and TSContainers, which returns container rows for each listed
 * partition. TablespacesCollection turns tablespace type, content and state codes into text
 * labels. TSContainers reads only when Table is read, after Partitions has been set, and a flag
 * picks which columns it returns.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Quest.Toad.DB2Wrapper;
using Xunit;

namespace Quest.Toad.DB2Wrapper.Tests
{
    public class TablespaceTests
    {
        private static Tablespace Find(TablespacesCollection tablespaces, string name)
        {
            // Single throws if the name is missing or appears twice, so each tablespace name must
            // occur once.
            return tablespaces.Cast<DictionaryEntry>().Select(e => (Tablespace)e.Value).Single(t => t.Name == name);
        }

        [Fact]
        public void TablespacesComeWithStatisticsAndTheContainersOfTheCurrentPartition()
        {
            // Without the deferral flag, the constructor reads at once.
            TablespacesCollection tablespaces = new TablespacesCollection("SAMPLE", "db2admin", "db2pass");

            Assert.Equal(4, tablespaces.Count);

            Tablespace dms = Find(tablespaces, "DMSDATA");
            DataRow row = dms.TablespaceData.Rows[0];
            Assert.Equal("Database Managed Space", row["TablespaceType"]);
            Assert.Equal("Any data", row["TablespaceContent"]);
            Assert.Equal("Normal", row["DetailedExplanation"]);
            // StatUsedPages is a uint while StatFreePages is a string, because a System Managed
            // Space tablespace gives "Not applicable" there.
            Assert.Equal(1200u, row["StatUsedPages"]);
            Assert.Equal("3792", row["StatFreePages"]);
            Assert.Equal(2u, row["NumberOfContainers"]);
            DataTable containers = dms.Containers.ContainersData;
            Assert.Equal(new[] { "/db2/sample/NODE0000/dmsdata.1", "/db2/sample/NODE0000/dmsdata.2" },
                containers.Rows.Cast<DataRow>().Select(r => (string)r["ContainerName"]).OrderBy(n => n).ToArray());
            // The second container is reported as not OK, so containers of one tablespace can
            // differ in state.
            Assert.Equal("No", containers.Select("ContainerName = '/db2/sample/NODE0000/dmsdata.2'")[0]["OK"]);

            DataRow sms = Find(tablespaces, "USERSPACE1").TablespaceData.Rows[0];
            Assert.Equal("System Managed Space", sms["TablespaceType"]);
            Assert.Equal("Backup pending", sms["DetailedExplanation"]);
            Assert.Equal("Not applicable", sms["StatFreePages"]);
            // State is shown as four hex digits, and its label is Backup pending.
            Assert.Equal("0x0020", sms["State"]);
            Assert.Equal("System temporary data", Find(tablespaces, "TEMPSPACE1").TablespaceContent);
        }

        [Fact]
        public void DeferredCollectionReadsOnlyOnRefresh()
        {
            // With the trailing true, the constructor reads nothing, so the count stays 0 until
            // Refresh.
            TablespacesCollection tablespaces = new TablespacesCollection("SAMPLE", "db2admin", "db2pass", true);
            Assert.Equal(0, tablespaces.Count);

            tablespaces.Refresh();
            Assert.Equal(4, tablespaces.Count);
        }

        [Fact]
        public void WrongPasswordFailsTheRead()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => new TablespacesCollection("SAMPLE", "db2admin", "wrong"));
            Assert.Contains("SQL30082N", e.Message);
        }

        [Fact]
        public void ContainersOfATablespaceOnEachPartitionInBothColumnSets()
        {
            TSContainers dov = new TSContainers("DMSDATA", "SAMPLE", "db2admin", "db2pass", true);
            // Partitions must be set before Table is read, because Table reads the rows of each
            // listed partition.
            dov.Partitions = new[] { 0, 1 };
            DataTable table = dov.Table;

            Assert.Equal(3, table.Rows.Count);
            // Rows come in partition order: two DMSDATA containers on partition 0, then one on
            // partition 1.
            Assert.Equal(new short[] { 0, 0, 1 }, table.Rows.Cast<DataRow>().Select(r => (short)r["DBPARTITIONNUM"]).ToArray());
            DataRow second = table.Rows[1];
            Assert.Equal(1L, second["STRIPE_SET"]);
            Assert.Equal("/db2/sample/NODE0000/dmsdata.2", second["CONTAINER_NAME"]);
            // CONTAINER_TYPE and ACCESSIBLE are strings here, while STRIPE_SET and USABLE_PAGES
            // are longs.
            Assert.Equal("6", second["CONTAINER_TYPE"]);
            Assert.Equal(2496L, second["USABLE_PAGES"]);
            Assert.Equal("0", second["ACCESSIBLE"]);

            // With the flag false, the columns include TOTAL_PAGES, and USERSPACE1 gives one row
            // per partition: 352 pages, then 288.
            TSContainers doe = new TSContainers("USERSPACE1", "SAMPLE", "db2admin", "db2pass", false);
            doe.Partitions = new[] { 0, 1 };
            table = doe.Table;
            Assert.Equal(new[] { 352L, 288L }, table.Rows.Cast<DataRow>().Select(r => (long)r["TOTAL_PAGES"]).ToArray());
            Assert.Equal((short)1, table.Rows[1]["DBPARTITIONNUM"]);

            TSContainers unnamed = new TSContainers("TEMPSPACE1", "SAMPLE", "db2admin", "db2pass", true);
            unnamed.Partitions = new[] { 0, 1 };
            // On partition 1, TEMPSPACE1 gives a row with a null container name, type "0" and
            // accessible "1".
            DataRow empty = unnamed.Table.Rows[1];
            Assert.Equal(DBNull.Value, empty["CONTAINER_NAME"]);
            Assert.Equal("0", empty["CONTAINER_TYPE"]);
            Assert.Equal("1", empty["ACCESSIBLE"]);
        }

        [Fact]
        public void TablespaceNameHoldingAQuoteStaysOneLiteral()
        {
            TSContainers containers = new TSContainers("USERSPACE1' --", "SAMPLE", "db2admin", "db2pass", true);
            // The quote and comment marker stay inside the name, which matches no tablespace, so
            // the result is zero rows rather than USERSPACE1's rows or an error.
            Assert.Equal(0, containers.Table.Rows.Count);
        }

        [Fact]
        public void ContainersOnAPartitionThatTheInstanceLacksFail()
        {
            TSContainers containers = new TSContainers("DMSDATA", "SAMPLE", "db2admin", "db2pass", true);
            containers.Partitions = new[] { 0, 5 };
            // Setting the absent partition 5 is accepted; SQL6031N arises only when Table is read.
            Exception e = Assert.ThrowsAny<Exception>(() => containers.Table);
            Assert.Contains("SQL6031N", e.Message);
        }
    }
}
