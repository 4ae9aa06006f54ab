/*
 * Drives CommandExec through ToadDB2CLP helper processes and checks how clients and helpers are
 * reused, freed, terminated and killed. Helpers() snapshots the ids of running helpers, so a test
 * can tell whether a call started a new process. The HelperProcesses fixture kills every helper
 * once the class is done. Several tests depend on a helper keeping its connection between calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Quest.Toad.DB2Wrapper;
using Quest.Toad.Exceptions;
using Xunit;

namespace Quest.Toad.DB2Wrapper.Tests
{
    /// <summary>Ends every CLP helper process that the tests started.</summary>
    public sealed class HelperProcesses : IDisposable
    {
        /// <summary>
        /// xUnit builds a class fixture once per class and disposes it after the class's last test,
        /// so helpers live across all the tests in between.
        /// </summary>
        public void Dispose()
        {
            CommandExec.KillAllCLPProcesses();
        }
    }

    public class CommandExecTests : IClassFixture<HelperProcesses>
    {
        private const string Completed = "DB20000I  The SQL command completed successfully.";

        private static int[] Helpers()
        {
            // Sorting the ids lets two snapshots be compared as arrays, whatever order the system
            // lists processes in.
            return Process.GetProcessesByName("ToadDB2CLP").Select(p => p.Id).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void TestConnectThenCommandOnAConnectionInTheSameHelper()
        {
            string connect = CommandExec.TestConnect("RSAMPLE", "appuser", "apppass");
            Assert.Contains("Local database alias   = RSAMPLE", connect);
            // This snapshot is compared after ExecCmd; an equal array means the command ran in an
            // existing helper and no new process was started.
            int[] helpers = Helpers();

            string output = CommandExec.ExecCmd("VALUES 1;\nVALUES 2", DB2CLPServer.Required.Connection, "SAMPLE", string.Empty, "db2admin", "db2pass", "APP");
            Assert.Equal(Completed + "\n0\n" + Completed, output.TrimEnd());
            Assert.Equal(helpers, Helpers());
        }

        [Fact]
        public void CommandOnAnAttachment()
        {
            string output = CommandExec.ExecCmd("GET DBM CFG", DB2CLPServer.Required.Attach, "SAMPLE", "LOCNODE", "db2admin", "db2pass", null);
            Assert.Equal(Completed, output.TrimEnd());

            DatabaseException e = Assert.Throws<DatabaseException>(() =>
                CommandExec.ExecCmd("GET DBM CFG", DB2CLPServer.Required.Attach, "SAMPLE", string.Empty, "db2admin", "db2pass", null));
            Assert.Equal(DB2Classes.CmdClientInstanceError(), e.Message);
        }

        [Fact]
        public void WrongPasswordGivesTheCLPsMessage()
        {
            DatabaseException e = Assert.Throws<DatabaseException>(() =>
                CommandExec.ExecCmd("VALUES 1", DB2CLPServer.Required.Connection, "SAMPLE", string.Empty, "db2admin", "wrong", null));
            // The exception message starts with the CLP's SQL30082N code, so the CLP's text
            // reaches the caller unchanged.
            Assert.StartsWith("SQL30082N", e.Message);
        }

        [Fact]
        public void TerminateEndsTheBackEndsConnection()
        {
            CommandExec.CommandExecClient client = CommandExec.GetDB2Client(string.Empty, "SAMPLE", "db2admin");
            CommandExec.ExecCmd(client, "VALUES 1", DB2CLPServer.Required.Connection, "SAMPLE", string.Empty, "db2admin", "db2pass", null);
            CommandExec.FreeDB2Client(client);

            // Passing TERMINATE as the first argument still returns the client that was just freed
            // for SAMPLE and db2admin, so freed clients are handed out again.
            CommandExec.CommandExecClient reused = CommandExec.GetDB2Client("TERMINATE", "SAMPLE", "db2admin");
            Assert.Same(client, reused);
            Assert.Equal("DB20000I  The TERMINATE command completed successfully.",
                CommandExec.ExecCmd(reused, "TERMINATE", DB2CLPServer.Required.None, "SAMPLE", string.Empty, "db2admin", "db2pass", null).TrimEnd());

            // With Required.None, ExecCmd does not reconnect, so after TERMINATE the statement
            // meets no connection and the CLP answers SQL1024N.
            DatabaseException e = Assert.Throws<DatabaseException>(() =>
                CommandExec.ExecCmd(reused, "VALUES 1", DB2CLPServer.Required.None, "SAMPLE", string.Empty, "db2admin", "db2pass", null));
            Assert.Contains("SQL1024N", e.Message);
            CommandExec.FreeDB2Client(reused);

            new DB2CLPServer().TerminateCLPDB2bp();
            Assert.False(DB2CLPServer.InUse);
        }

        [Fact]
        public void TerminatedConnectionsAndKilledHelpersLeaveNoProcess()
        {
            CommandExec.ExecCmd("VALUES 1", DB2CLPServer.Required.Connection, "SAMPLE", string.Empty, "appuser", "apppass", null);
            CommandExec.TerminateCLPConnections("SAMPLE", "appuser");
            CommandExec.CommandExecClient client = CommandExec.GetDB2Client(string.Empty, "SAMPLE", "appuser");
            // After TerminateCLPConnections, a request for the same database and user no longer
            // gets a client bound to appuser.
            Assert.NotEqual("appuser", client.UserID);
            CommandExec.FreeDB2Client(client);

            Process[] helpers = Process.GetProcessesByName("ToadDB2CLP");
            Assert.NotEmpty(helpers);
            CommandExec.KillAllCLPProcesses();
            // Each helper gets up to ten seconds to exit, because the kill may complete after
            // KillAllCLPProcesses returns.
            foreach (Process helper in helpers)
                Assert.True(helper.WaitForExit(10000));
            Assert.Empty(Process.GetProcessesByName("ToadDB2CLP"));
        }
    }
}
