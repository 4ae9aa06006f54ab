/*
 * Reads and changes database and instance configuration through DBParametersCollection, and checks
 * the flag, value and error text each path gives. Every call takes the same Version array. Change
 * wraps one parameter in a change set for the static setters. A collection built before a change
 * shows the change only after Refresh.
 */
using System;
using Quest.Toad.DB2Wrapper;
using Quest.Toad.Exceptions;
using Xunit;

namespace Quest.Toad.DB2Wrapper.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Passed as the version argument of every constructor and setter here.
        /// </summary>
        private static readonly int[] Version = { 9, 7 };

        /// <summary>
        /// The 0 and null arguments are the same for every change made here. The delayed flag
        /// decides whether only DelayedValue changes or both values do, as the delayed-change test
        /// shows.
        /// </summary>
        private static DBParametersCollection.SetConfigurationParametersCollection Change(string name, string value, bool delayed)
        {
            DBParametersCollection.SetConfigurationParametersCollection changes = new DBParametersCollection.SetConfigurationParametersCollection();
            changes.addSetConfigurationParameter(name, 0, value, null, delayed);
            return changes;
        }

        [Fact]
        public void DatabaseConfigurationWholeAndByNameOnANode()
        {
            DBParametersCollection whole = new DBParametersCollection("SAMPLE", "db2admin", "db2pass", Version);
            Assert.Equal(4, whole.Count);
            Assert.Equal("AUTOMATIC", whole["sortheap"].CurrentFlags);
            // A parameter without flags gives an empty string, not null.
            Assert.Equal("", whole["logfilsiz"].CurrentFlags);
            Assert.Equal("No", whole["codeset"].Modifiable);

            // With a name list, only the named parameters are loaded, so the indexer returns null
            // for any other name instead of throwing.
            DBParametersCollection named = new DBParametersCollection("SAMPLE", "db2admin", "db2pass", Version, new[] { "logprimary", "sortheap" }, false, 1, 0);
            Assert.Equal(2, named.Count);
            Assert.Equal("16", named["logprimary"].Token);
            Assert.Null(named["logfilsiz"]);

            System.Data.DataRow row = named["sortheap"].ParameterData.Rows[0];
            // ParameterData carries current and default values as columns, and the default here is
            // a flag word rather than a number.
            Assert.Equal("256", row["CurrentValue"]);
            Assert.Equal("AUTOMATIC", row["DefaultValue"]);
        }

        [Fact]
        public void InstanceConfigurationWholeAndByName()
        {
            DBParametersCollection whole = new DBParametersCollection("RSAMPLE", "db2admin", "db2pass", true, Version);
            Assert.Equal(3, whole.Count);
            Assert.Equal("50000", whole["svcename"].CurrentValue);
            // Refresh replaces the entries instead of adding to them, so the count stays at 3 and
            // the value is unchanged.
            whole.Refresh();
            Assert.Equal(3, whole.Count);
            Assert.Equal("50000", whole["svcename"].CurrentValue);

            // With the flag true, the name-list constructor reads instance parameters such as
            // mon_heap_sz.
            DBParametersCollection named = new DBParametersCollection("SAMPLE", "db2admin", "db2pass", Version, new[] { "mon_heap_sz" }, true, -1, -1);
            Assert.Equal(1, named.Count);
            Assert.Equal("AUTOMATIC", named["mon_heap_sz"].DelayedFlags);
        }

        [Fact]
        public void DelayedChangeSetsTheDelayedValueAndImmediateChangeSetsBoth()
        {
            DBParametersCollection database = new DBParametersCollection("SAMPLE", "db2admin", "db2pass", Version);
            DBParametersCollection.SetDBParameter("SAMPLE", "db2admin", "db2pass", Version, Change("logfilsiz", "2000", true), 1, 0);
            // The collection was read before the change, so without Refresh it would still show
            // the old delayed value.
            database.Refresh();
            ConfigParameter delayed = database["logfilsiz"];
            Assert.Equal("1000", delayed.CurrentValue);
            Assert.Equal("2000", delayed.DelayedValue);

            DBParametersCollection.SetDBMParameter("SAMPLE", "db2admin", "db2pass", Version, Change("diaglevel", "4", false), -1, -1);
            // A new instance collection reads the change back; an immediate change sets the
            // current and delayed values to the same 4.
            ConfigParameter immediate = new DBParametersCollection("SAMPLE", "db2admin", "db2pass", true, Version)["diaglevel"];
            Assert.Equal("4", immediate.CurrentValue);
            Assert.Equal("4", immediate.DelayedValue);
        }

        [Fact]
        public void UnknownDatabaseOrParameterFails()
        {
            DatabaseException read = Assert.Throws<DatabaseException>(() => new DBParametersCollection("NOSUCHDB", "db2admin", "db2pass", Version));
            Assert.Contains("SQL1013N", read.Message);

            // Only the message is checked for an unknown parameter, so any exception type carrying
            // SQL5121N passes.
            Exception set = Assert.ThrowsAny<Exception>(() => DBParametersCollection.SetDBParameter("SAMPLE", "db2admin", "db2pass", Version, Change("nosuchparm", "1", false), -1, -1));
            Assert.Contains("SQL5121N", set.Message);

            DatabaseException password = Assert.Throws<DatabaseException>(() => DBParametersCollection.SetDBMParameter("SAMPLE", "db2admin", "wrong", Version, Change("diaglevel", "2", false), -1, -1));
            Assert.Contains("SQL30082N", password.Message);
        }
    }
}
