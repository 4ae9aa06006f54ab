using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;

using Quest.Toad.Util;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// Utility to execute CLP commands.
	/// </summary>
    public static class CommandExec
	{
        #region Inner Classes
        /// <summary>
        /// Client class which starts server process and attaches client.
        /// </summary>
        public class CommandExecClient : IDisposable
        {
            // Used to prevent multiple loads
            private static object db2LoadCheck = new object();
            /// <summary>
            /// Set once the ToadDB2 assembly is found and never cleared, so later commands skip the
            /// lookup and the lock.
            /// </summary>
            private static bool db2Loaded = false;

            // Connection information
            private int m_clientNumber;
            private bool m_inUse;
            private string m_database;
            private string m_instance;
            private string m_userid;
            private DateTime m_lastUsed = DateTime.Now;

            // CLP Server process and communication channel
            private string m_directory;
            private Process m_serverProcess;
            private IpcClientChannel m_channel;
            /// <summary>
            /// Remote proxy to the object in the helper process; calls on it cross process
            /// boundaries and may throw if that process is gone.
            /// </summary>
            private DB2CLPServer m_server;
            
            /// <summary>
            /// Create client. Creates (if needed) and attaches to separate CLP instance.
            /// </summary>
            /// <param name="clientNumber">Assigned paired client and server number.</param>
            public CommandExecClient(int clientNumber)
            {
                // The number ties this client to its server process: it forms both the IPC channel
                // name and the server URI, so two live clients must never share it.
                m_clientNumber = clientNumber;
                
                // Create the server process
                StartServer();
                
                // Create client side of communication channel
                string sChannelName = "ToadDB2Client-" + m_clientNumber;
                m_channel = new IpcClientChannel(sChannelName, new BinaryClientFormatterSinkProvider());
                ChannelServices.RegisterChannel(m_channel, false);
                
                // Attach to the server object in server process.
                string sServerName = "ToadDB2CLP-" + m_clientNumber;
                m_server = (DB2CLPServer)Activator.GetObject(typeof(DB2CLPServer), "ipc://" + sServerName + "/ToadDB2CLPProcess");

                // Wait for server to be ready
                CheckServerReady();

                // Mark client as in use
                m_inUse = true;

                // And update last used
                m_lastUsed = DateTime.Now;
            }
            public bool InUse
            {
                get { return m_inUse; }
                set { m_inUse = value; }
            }
            public DateTime LastUsed
            {
                get { return m_lastUsed; }
            }
            public int Number 
            {
                get { return m_clientNumber; }
            }
            public string UserID
            {
                get { return m_userid; }
            }
            public string Database
            {
                get { return m_database; }
            }
            public string Instance
            {
                get { return m_instance; }
            }

            /// <summary>
            /// Execute an admin command or generic CLP query.
            /// </summary>
            /// <param name="strAdminCmd">Admin command</param>
            /// <param name="requirements">Which are required to execute</param>
            /// <returns>Result of command. If error, command will end in semicolon.</returns>
            public DB2CLPResult ExecCmd(string strAdminCmd, DB2CLPServer.Required requirements, string DBAlias, string instanceNode, string userID, string password, string currentSchema)
            {
                // Attach commands need an instance node; without one, a -998 error result is
                // returned and the server is never called.
                if (requirements == DB2CLPServer.Required.Attach && string.IsNullOrEmpty(instanceNode))
                {
                    return new DB2CLPResult(DB2Classes.CmdClientInstanceError(), true, -998, 0);
                }

                // Update last used
                m_lastUsed = DateTime.Now;

                // Restart the server if it has exited somehow
                if (m_serverProcess == null || m_serverProcess.HasExited)
                {
                    StartServer();
                    CheckServerReady();
                }

                // Execute the command
                DB2CLPResult result;
                try
                {
                    // Recorded before running so the pool can match later requests to this client
                    // by database and user.
                    m_database = DBAlias;
                    m_instance = instanceNode;
                    m_userid = userID;
                    // Double-check is more efficient
                    string stmtTerminator;
                    // Double-checked lock: only the first successful lookup takes the lock, and
                    // after that db2Loaded is read without locking.
                    if (!db2Loaded)
                    {
                        lock (db2LoadCheck)
                        {
                            if (!db2Loaded && Global.AssemblyLoader.GetAssembly("ToadDB2") != null)
                            {
                                db2Loaded = true;
                            }
                        }
                    }
                    if (db2Loaded)
                    {
                        // With the DB2 module loaded, its configured terminator is used; otherwise
                        // a semicolon.
                        stmtTerminator = (string)Toad.Settings.ModuleSettings.GetSetting("DB2", "StatementTerminator");
                    }
                    else
                    {
                        stmtTerminator = ";";
                    }
                    result = m_server.ExecCmd(strAdminCmd, requirements, stmtTerminator, DBAlias, instanceNode, userID, password, currentSchema);
                }
                catch (Exception e)
                {
                    result = new DB2CLPResult(DB2Classes.CmdClientExecError() + Environment.NewLine + e.Message, true, -999, 0);
                    // Any failure, including a lost remote connection, yields a -999 error result
                    // and kills the server so the next call starts a fresh one.
                    KillServer();
                }

                // Update last used
                m_lastUsed = DateTime.Now;

                return result;
            }

            /// <summary>
            /// Clears the recorded database, instance and user. If the server refuses the reset or
            /// the call throws, the process is killed so no open connection is reused.
            /// </summary>
            public void ResetConnection()
            {
                m_database = string.Empty;
                m_instance = string.Empty;
                m_userid = string.Empty;
                if (m_serverProcess != null && !m_serverProcess.HasExited)
                {
                    try
                    {
                        if (!m_server.ResetConnection())
                        {
                            KillServer();
                        }
                    }
                    catch
                    {
                        KillServer();
                    }
                }
            }

            #region Helper Methods
            private void StartServer()
            {
                // Create the process start information
                if (m_serverProcess != null)
                    m_serverProcess.Dispose();
                m_serverProcess = new Process();
                // The helper executable must sit in Plugins\DB2 under the application directory; a
                // missing file throws FileNotFoundException below.
                string path = Global.ApplicationDirectory + @"\Plugins\DB2\ToadDB2CLP.exe";
                ProcessStartInfo sImpl = new ProcessStartInfo(path);
                sImpl.UseShellExecute = false;
                sImpl.CreateNoWindow = true;
                sImpl.WorkingDirectory = Global.ApplicationDirectory + @"\Plugins\DB2";
                System.Collections.Specialized.StringDictionary envVars = sImpl.EnvironmentVariables;
                string path1 = Environment.GetEnvironmentVariable("PATH");
                // Puts the application directory at the front of PATH, only if it is not there
                // already.
                if (!path1.Contains(Global.ApplicationDirectory))
                {
                    path1 = Global.ApplicationDirectory + ";" + path1;
                }
                envVars["PATH"] = path1;
                // With DB2PATH set to an existing folder its BIN subfolder is passed, e.g.
                // C:\SQLLIB becomes C:\SQLLIB\BIN; otherwise an empty string.
                m_directory = Environment.GetEnvironmentVariable("DB2PATH");
                if (!string.IsNullOrEmpty(m_directory) && Directory.Exists(m_directory))
                {
                    if (!m_directory.EndsWith(@"\"))
                    {
                        m_directory = m_directory + @"\";
                    }
                    m_directory = m_directory + "BIN";
                }
                else
                {
                    m_directory = string.Empty;
                }
                // Arguments are the client number, the DB2 bin folder and the application data
                // folder; the two folders are quoted so paths with spaces stay whole.
                sImpl.Arguments = m_clientNumber + " \"" + m_directory + "\" \"" + Global.ApplicationDataDirectory + "\"";
                m_serverProcess.StartInfo = sImpl;

                // make sure we can find the file
                if (!File.Exists(m_serverProcess.StartInfo.FileName))
                {
                    throw new FileNotFoundException("Unable to locate ToadDB2CLP", m_serverProcess.StartInfo.FileName);
                }

                // Start the process
                m_serverProcess.Start();
            }

            /// <summary>
            /// Polls up to 100 times, 100 ms apart. Exceptions count as not ready, since the server
            /// may not have registered yet.
            /// </summary>
            private void CheckServerReady()
            {
                bool ready = false;

                // Wait up to 10 seconds until ready. Could result in an exception or 
                // ready responsed of true.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        ready = m_server.IsReady();
                    }
                    catch { }
                    if (ready)
                    {
                        return;
                    }
                    Thread.Sleep(100);
                }
            }
            
            /// <summary>
            /// Clears the recorded database, instance and user so pool matching no longer picks
            /// this client for its old connection, then ends the process if running.
            /// </summary>
            public void KillServer()
            {
                m_database = string.Empty;
                m_instance = string.Empty;
                m_userid = string.Empty;
                // if server process running, terminate it
                if (m_serverProcess != null && !m_serverProcess.HasExited)
                {
                    try
                    {
                        m_serverProcess.Kill();
                    }
                    catch { }
                }
            }
            #endregion

            #region IDisposable Members
            /// <summary>
            /// Dispose client and communications. Server should exit when everything disposed.
            /// </summary>
            public void Dispose()
            {
                GC.SuppressFinalize(this);
                Dispose(true);
            }
            /// <summary>
            /// Drops the proxy and unregisters the channel so its name can be registered again; the
            /// helper process is not killed here.
            /// </summary>
            protected void Dispose(bool disposing)
            {
                // We don't need the server anymore
                m_server = null;

                // Stop client from listening on communications channel
                if (m_channel != null)
                {
                    ChannelServices.UnregisterChannel(m_channel);
                    m_channel = null;
                }
            }
            #endregion
        }
        #endregion

		/// <summary>
		/// Kill all existing clients.
		/// </summary>
		public static void KillAllCLPProcesses()
		{
		    // Kills every process with the helper name, including ones this pool did not start.
		    Process[] procs = Process.GetProcessesByName(@"ToadDB2CLP");
            foreach(Process p in procs) {
                try {
                    p.Kill();
                } catch { }
                p.Dispose();
            }
        }

        /// <summary>
        /// Removes one matching client per pass, outside the loop over the list, and repeats until
        /// none match.
        /// </summary>
        public static void TerminateCLPConnections(string DBAlias, string userID)
        {
            CommandExecClient client;

            lock (clients)
            {
                AgeDB2Clients();
            }

            // Loop because can't remove an element during list iteration
            do
            {
                client = null;
                lock (clients)
                {
                    for (int i = 0; i < clients.Count; i++)
                    {
                        client = clients[i];
                        if (client.Database == DBAlias && client.UserID == userID)
                        {
                            clients.RemoveAt(i);
                            break;
                        }
                        else
                        {
                            client = null;
                        }
                    }
                }
                
                if (client != null)
                {
                    // Clients currently busy are not reset; all matches are still killed and
                    // disposed.
                    if (!client.InUse)
                        client.ResetConnection();
                    client.InUse = false;
                    client.KillServer();
                    client.Dispose();
                }
            } while (client != null);
        }

        /// <summary>
		/// Function to execute a CLP statement. 
		/// </summary>
		/// <param name="adminCmd">Admin command to execute. Empty string if not admin command.</param>
		/// <param name="requirements">Is terminate or attach required?</param>
		/// <param name="DBAlias">Alias to connect to.</param>
		/// <param name="instanceNode">Node to attach to.</param>
        public static string ExecCmd(string adminCmd, DB2CLPServer.Required requirements, string DBAlias, string instanceNode, string userID, string password, string currentSchema)
		{
            // Null comes back only for a TERMINATE with no idle client, so there was nothing to
            // terminate.
            CommandExecClient client = GetDB2Client(adminCmd, DBAlias, userID);
            if (client == null)
            {
                return null;
            }

            DB2CLPResult result;
            try
            {
                result = client.ExecCmd(adminCmd, requirements, DBAlias, instanceNode, userID, password, currentSchema);
            }
            finally
            {
                // Frees the client before checking for errors, so a failed command, or a helper that
                // cannot be restarted, does not keep it from the pool.
                client.InUse = false;
            }
            if (result.Error)
            {
                throw new Exceptions.DatabaseException(result.Result, result.ExitCode, Global.CurrentConnection, null);
            }

            return result.Result;
        }

        public static string ExecCmd(CommandExecClient cmdClient, string adminCmd, DB2CLPServer.Required requirements, string DBAlias, string instanceNode, string userID, string password, string currentSchema)
        {
            if (cmdClient == null)
            {
                return ExecCmd(adminCmd, requirements, DBAlias, instanceNode, userID, password, currentSchema);
            }

            // The caller owns this client, so it is not freed here; release it with FreeDB2Client.
            DB2CLPResult result = cmdClient.ExecCmd(adminCmd, requirements, DBAlias, instanceNode, userID, password, currentSchema);
            if (result.Error)
            {
                throw new Exceptions.DatabaseException(result.Result, result.ExitCode, Global.CurrentConnection, null);
            }

            return result.Result;
        }

        /// <summary>
        /// Test connection to a database. Required because test connection once called version query which caused problems for ZSeries.
        /// </summary>
        public static string TestConnect(string DBAlias, string userID, string password)
        {
            // Never a TERMINATE, so a client is always returned here.
            CommandExecClient client = GetDB2Client(string.Empty, DBAlias, userID);
            DB2CLPResult result;
            try
            {
                result = client.ExecCmd(string.Empty, DB2CLPServer.Required.Connection, DBAlias, string.Empty, userID, password, userID);
            }
            catch
            {
                client.InUse = false;
                throw;
            }
            if (result.Error)
            {
                client.InUse = false;
                throw new Exceptions.DatabaseException(result.Result, result.ExitCode, Global.CurrentConnection, null);
            }
            string desc = result.Result;
            // The connection is reset after a successful test so a pooled client does not carry it
            // into later work.
            client.ResetConnection();
            client.InUse = false;
            return desc;
        }

		#region Helper Methods
        /// <summary>List of CLP clients</summary>
        private static List<CommandExecClient> clients = new List<CommandExecClient>();
        
        /// <summary>Client number of last CLP client</summary>
        private static int lastClientNumber = 0;

        /// <summary>
        /// Get a client from the list of clients or create a new one.
        /// </summary>
        /// <param name="adminCmd">Name of admin command, used to check for terminate.</param>
        /// <param name="DBAlias">Alias the client will execute commands for.</param>
        /// <param name="userID">User the client will execute commands for.</param>
        /// <returns>Assigned client or null if not found and one is not created.</returns>
        public static CommandExecClient GetDB2Client(string adminCmd, string DBAlias, string userID)
        {
            // Local client is the one we assign
            CommandExecClient client = null;
            // Aging and selection happen under one lock so two callers can never be handed the
            // same idle client.
            lock (clients)
            {
                AgeDB2Clients();

                // See which client numbers are busy so we can check for duplicates
                List<int> clientNumbers = new List<int>();

                // Look for an unused client
                foreach (CommandExecClient curClient in clients)
                {
                    if (!curClient.InUse)
                    {
                        // An idle client already on the same database and user is preferred;
                        // otherwise the first idle client found.
                        if (curClient.Database == DBAlias && curClient.UserID == userID)
                        {
                            client = curClient;
                            break;
                        }
                        else if (client == null)
                        {
                            client = curClient;
                        }
                    }
                    else
                    {
                        // Only busy clients' numbers are collected; idle ones are either reused or
                        // were removed by aging.
                        clientNumbers.Add(curClient.Number);
                    }
                }

                // if no client, we create one
                if (client == null)
                {
                    // No terminate counts as a client.
                    if (adminCmd == "TERMINATE")
                    {
                        return null;
                    }

                    // Client number starts at 5 digits then rolls back to 1
                    lastClientNumber++;
                    if (lastClientNumber > 99999)
                    {
                        lastClientNumber = 1;
                    }
                    int clientNumber = lastClientNumber;

                    // Increment the client number until we find one not in use
                    while (clientNumbers.Contains(clientNumber))
                    {
                        clientNumber++;
                    }

                    client = new CommandExecClient(clientNumber);
                    clients.Add(client);
                }
                else
                {
                    client.InUse = true;
                }
            }
            return client;
        }

        public static void FreeDB2Client(CommandExecClient cmdClient)
        {
            if (cmdClient != null)
            {
                cmdClient.InUse = false;
            }
        }


        /// <summary>
        /// Callers must hold the lock on clients. Idle clients older than the limit are removed,
        /// killed and disposed.
        /// </summary>
        private static void AgeDB2Clients()
        {
            CommandExecClient client = null;
            TimeSpan maxTimeSpan;

            // Age anything that hasn't been used in 5 minutes.
            if (Elevation.ElevationTools.IsReallyVista() && !Elevation.ElevationTools.IsElevated())
            {
                if (Global.Settings.ElevationTimeout <= 0)
                {
                    maxTimeSpan = new TimeSpan(0, 0, 0);
                }
                else
                {
                    maxTimeSpan = new TimeSpan(0, 0, 0, Global.Settings.ElevationTimeout);
                }
            }
            else
            {
                maxTimeSpan = new TimeSpan(0, 5, 0);
            }

            int i = 0;
            while (i < clients.Count)
            {
                client = clients[i];
                if (!client.InUse)
                {
                    // Duration() makes the age positive even if the clock moved backwards.
                    if ((DateTime.Now - client.LastUsed).Duration() > maxTimeSpan)
                    {
                        clients.RemoveAt(i);
                        client.KillServer();
                        client.Dispose();
                        // The index stays the same after a removal because the next item has
                        // shifted into this slot.
                        continue;
                    }
                }
                i++;
            }
		}
		#endregion
	}
}
