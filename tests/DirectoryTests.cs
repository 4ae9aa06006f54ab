/*
 * Checks the node, database and DCS directory collections and the alias lookups against fixed
 * catalogue entries. The assembly attribute turns off parallel runs for every test class in this
 * assembly, because they share helper processes and CLP state. The collections enumerate as
 * DictionaryEntry pairs keyed by name, and AllProperty gives lines of the form "Name value" ended
 * by Environment.NewLine.
 */
using System;
using System.Collections;
using System.Linq;
using Quest.Toad.DB2Wrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quest.Toad.DB2Wrapper.Tests
{
    public class DirectoryTests
    {
        private static string[] Aliases(DatabasesCollection databases)
        {
            // Keys are sorted so a comparison does not depend on the collection's enumeration
            // order.
            return databases.Cast<DictionaryEntry>().Select(e => (string)e.Key).OrderBy(a => a).ToArray();
        }

        [Fact]
        public void NodeDirectoryMapsEachNodesDatabasesAndTheLocalNode()
        {
            DB2NodeCollection nodes = new DB2NodeCollection(true, true);

            // With both flags true there are four keys: TCPNODE, TCPNODE*, LOCNODE, and the empty
            // key for the local node.
            Assert.Equal(4, nodes.Count);
            Assert.Equal(new[] { "RSAMPLE" }, Aliases(nodes["TCPNODE"].Databases));
            Assert.Equal(new[] { "LSAMPLE" }, Aliases(nodes["TCPNODE*"].Databases));
            Assert.Equal(new[] { "HOSTDB" }, Aliases(nodes["LOCNODE"].Databases));
            Assert.Equal(new[] { "SAMPLE" }, Aliases(nodes[""].Databases));
            Assert.Equal("TCPIP", nodes["TCPNODE"].ProtocolType);
            Assert.Contains("TCPIPHostName dbhost.example.com" + Environment.NewLine, nodes.AllProperty);
            // With the second flag false, TCPNODE* is absent; the database directory leaves out
            // its alias LSAMPLE in the same way.
            Assert.Equal(new[] { "", "LOCNODE", "TCPNODE" }, new DB2NodeCollection(true, false).Cast<DictionaryEntry>().Select(e => (string)e.Key).OrderBy(k => k));
        }

        [Fact]
        public void NodeCollectionWithoutDatabaseScanHasNoLocalNode()
        {
            DB2NodeCollection nodes = new DB2NodeCollection(false, false);

            // With the first flag false, only the two catalogued nodes remain, there is no
            // empty-key entry, and node database lists stay empty.
            Assert.Equal(2, nodes.Count);
            Assert.Null(nodes[""]);
            Assert.Equal(0, nodes["TCPNODE"].Databases.Count);
        }

        [Fact]
        public void DatabaseDirectoryListsEveryAliasWithLabelledProperties()
        {
            DatabasesCollection databases = new DatabasesCollection(true, true);

            Assert.Equal(new[] { "HOSTDB", "LSAMPLE", "RSAMPLE", "SAMPLE" }, Aliases(databases));
            Assert.DoesNotContain("LSAMPLE", Aliases(new DatabasesCollection(true, false)));
            string sample = databases.Cast<DictionaryEntry>().Select(e => (Database)e.Value).Single(d => d.AliasName == "SAMPLE").AllProperty;
            // AliasName comes first in AllProperty and DatabaseName second.
            Assert.StartsWith("AliasName SAMPLE" + Environment.NewLine + "DatabaseName SAMPLE" + Environment.NewLine, sample);
            Assert.Contains("EntryType 48" + Environment.NewLine, sample);
        }

        [Fact]
        public void DcsDirectoryListsItsEntries()
        {
            DcsCollection dcs = new DcsCollection();

            Assert.Equal(1, dcs.Count);
            Assert.Contains("LocalName HOSTDB" + Environment.NewLine + "TargetName DSNP" + Environment.NewLine, dcs.AllProperty);
        }

        [Fact]
        public void CodesetOfADatabaseAndOfAnAliasThatIsNotCatalogued()
        {
            Assert.Equal("UTF-8", Util.GetDatabaseCodeset("RSAMPLE"));
            // An uncatalogued alias fails with SQL1013N; only the message is checked.
            Exception e = Assert.ThrowsAny<Exception>(() => Util.GetDatabaseCodeset("NOSUCHDB"));
            Assert.Contains("SQL1013N", e.Message);
        }

        [Fact]
        public void AliasMapsToItsInstanceNodeAndDatabaseName()
        {
            Assert.Equal("TCPNODE", DBParametersCollection.getInstance("RSAMPLE"));
            // A local alias maps to the DB2INSTANCE environment variable, a remote alias to its
            // node, and an unknown alias to null.
            Assert.Equal(Environment.GetEnvironmentVariable("DB2INSTANCE"), DBParametersCollection.getInstance("SAMPLE"));
            Assert.Null(DBParametersCollection.getInstance("NOSUCHDB"));

            Assert.Equal("SAMPLE", DBParametersCollection.getDatabaseName("LSAMPLE"));
            // getDatabaseName returns an unknown alias unchanged instead of null.
            Assert.Equal("NOSUCHDB", DBParametersCollection.getDatabaseName("NOSUCHDB"));
        }
    }
}
