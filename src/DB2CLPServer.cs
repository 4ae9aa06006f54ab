/*
 * Runs DB2 CLP commands by launching the db2 executable with redirected output, once per step. It
 * tracks which database or instance the CLP session is connected or attached to, so each call can
 * reset, connect, attach or set the schema before running its command. ExecCmd drives the
 * sequence, and each step runs one statement through ExecDB2. That method reads the output,
 * removes a trailing SQLCODE and judges success from the message code. The static fields are
 * shared by every instance in the process.
 */
using System;
using System.Diagnostics;
using Quest.Toad.Util;
using System.IO;

namespace Quest.Toad.DB2Wrapper
{
	public sealed class DB2CLPServer: MarshalByRefObject
	{
		//constants
		public enum Required {Connection, Attach, None};
    	/// <summary>
    	/// ExecCmd compares against this exactly and case-sensitively, so only the upper-case word
    	/// takes the terminate path.
    	/// </summary>
    	public const String strCLPTerminate = "TERMINATE";

		//Servere Variables
		private static String db2ServerNumber;
		/// <summary>
		/// These are static, so every instance shares the CLP directory, the temp directory and the
		/// busy flags. DB2ServerNumber also names the temp command file.
		/// </summary>
		private static String db2Directory, tempDataDirectory;
		private static bool ready, inUse;
        private static DateTime lastUsed;
		
		//object Variables
		private bool m_bConnected, m_bAttached;
		private String m_database, m_instance, m_terminator, m_userID, m_currentSchema;
        public static event EventHandler Terminate; 

		//get/set
		public static String DB2ServerNumber
		{
			get{return db2ServerNumber;}
			set{db2ServerNumber = value;}
		}
		public static String DB2Directory
		{
			get{return db2Directory;}
			set{db2Directory = value;}
		}
		public static String TempDataDirectory
		{
			get{return tempDataDirectory;}
			set{tempDataDirectory = value;}
		}
		public static bool Ready
		{
			get{return ready;}
			set{ready = value;}
		}
		public static bool InUse
		{
			get{return inUse;}
			set{inUse = value;}
		}
		public static DateTime LastUsed
		{
			get{return lastUsed;}
			set{lastUsed = value;}
		}
    	public String Database
    	{
    		get{return m_database;}
    		set{m_database = value;}
    	}
    	public String Instance
    	{
    		get{return m_instance;}
    		set{m_instance = value;}
    	}
    	public String Terminator
    	{
    		get{return m_terminator;}
    		set{m_terminator = value;}
    	}
		public String UserID
		{
			get{return m_userID;}
			set{m_userID = value;}
		}
		public String CurrentSchema
		{
			get{return m_currentSchema;}
			set{m_currentSchema = value;}
		}

		//methods
		public bool IsReady()
		{
			return ready;	
		}
		public void TerminateCLPDB2bp()
		{
			ExecCmd(strCLPTerminate, Required.None, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
		}
        /// <summary>
        /// Returns true when there was no connection or when CONNECT RESET succeeded. It returns
        /// false when the reset failed, and the connection fields then stay set.
        /// </summary>
        public bool ResetConnection()
        {
            if(!m_bConnected) return true;
            
            string strResult = string.Empty, error = string.Empty;
            int sqlcode = 0;
            using (Process db2CLP = GetDB2Process())
                return !ExecReset(db2CLP, out strResult, out error, out sqlcode);
        }
        /// <summary>
        /// An existing connection is reset when the call needs no connection or names another
        /// database or user. A connection or attachment is then made if one is required and none
        /// exists, the schema is set, and the command runs from a temp file. A failing step skips
        /// the steps after it. An attachment is detached before returning, so it lasts only one
        /// call.
        /// </summary>
        public DB2CLPResult ExecCmd(String adminCmd, Required requirements, String terminator, String DBAlias, String instanceNode, String userID, String password, String currentSchema)
        {
            bool bError = false, bAttach = false;
            String errorMessage="";
            String strOut = "";
            int exitcode = 0, sqlcode = 0;
            inUse = true;
            lastUsed = DateTime.Now;
            
            //detect terminate command
            bAttach = (adminCmd == strCLPTerminate);

            Process db2CLP = GetDB2Process();
            var startInfo = db2CLP.StartInfo;

            // The terminate path clears both flags and raises Terminate. It reports no error and
            // zero codes whatever the run returned, and its text is the standard output only.
            if(bAttach)
            {
                startInfo.Arguments = strCLPTerminate;
                ExecDB2(db2CLP, out errorMessage, out strOut, out sqlcode);
                m_bConnected = false;
                m_bAttached = false;
                this.OnTerminate(new EventArgs());
                inUse = false;
                db2CLP.Dispose();
                return(new DB2CLPResult(errorMessage, false, 0, 0));
            }
            
            
            //1. Reconnect if database change between commands
            if(m_bConnected)
                if((requirements != Required.Connection) || m_database != DBAlias || m_userID != userID)
                    bError = ExecReset(db2CLP, out errorMessage, out strOut, out sqlcode);
            
            // 2a. Connect to the DB if required
            if (!bError && !m_bConnected)
                if(requirements == Required.Connection)
                    bError = ExecConnect(db2CLP, DBAlias, userID, password, out errorMessage, out strOut, out sqlcode);

                // 2b. Attach to the DB if required
                else if (requirements == Required.Attach)
                    bError = ExecAttach(db2CLP, instanceNode, userID, password, out errorMessage, out strOut, out sqlcode);

            
            //3. Set the current schema if needed
            if (!bError && m_bConnected && !string.IsNullOrEmpty(currentSchema) && m_currentSchema != currentSchema)
            {
                // Quotes are doubled for SQL and then backslash-escaped for the command line:
                // schema a"b becomes SET CURRENT SCHEMA "a""b", and each of those quotes then gets
                // a backslash.
                startInfo.Arguments = EscapeCmd(string.Format("SET CURRENT SCHEMA \"{0}\"", currentSchema.Replace("\"", "\"\"")));
                // The schema is recorded only on success, so a failed SET is tried again on the
                // next call.
                if (!(bError = !ExecDB2(db2CLP, out errorMessage, out strOut, out sqlcode)))
                {
                    m_currentSchema = currentSchema;
                }
            }
            
            
            //4. run a command if passed
            if (!bError && !string.IsNullOrEmpty(adminCmd))
            {
                // write command to temp file and run so don't break up lines...
                string tmpFile = tempDataDirectory + "\\Server" + db2ServerNumber + ".tmp";
                // The terminator is appended only when it is missing. With ';', the text SELECT 1
                // is written as SELECT 1;. An empty terminator always matches, so the text is
                // written unchanged.
                if (adminCmd.EndsWith(terminator))
                {
                    File.WriteAllText(tmpFile, adminCmd);
                }
                else
                {
                    File.WriteAllText(tmpFile, adminCmd + terminator);
                }
                // -td sets the statement terminator and -f reads the file, so multi-line text
                // stays whole. -ec makes the CLP print the SQLCODE last, and ExecDB2 parses it
                // from there.
                startInfo.Arguments = "-td" + terminator + " -ec -f\"" + tmpFile + "\"";
                bError = !ExecDB2(db2CLP, out errorMessage, out strOut, out sqlcode);

                try
                {
                    File.Delete(tmpFile);
                }
                catch { }
            }
            
            // At this point errorMessage holds the CLP's standard output and strOut its standard
            // error. The returned text is therefore stdout, a newline, then stderr.
            if (!string.IsNullOrEmpty(strOut))
            {
                // append error message, if any, to output
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage += Environment.NewLine;
                }
                errorMessage += strOut;
            }

            exitcode = db2CLP.ExitCode;
            
            if(m_bAttached)
            {
                // The instance, user and schema fields are cleared whatever the DETACH run
                // returns.
                startInfo.Arguments = "DETACH";
                db2CLP.Start();
                db2CLP.WaitForExit();
                m_bAttached = false;
                m_database = String.Empty;
                m_instance = String.Empty;
                m_userID = String.Empty;
                m_currentSchema = String.Empty;
            }

            char [] crlf = {'\r', '\n'};
            // Example: a newline, A, two carriage returns, a newline, B, a newline becomes A, a
            // carriage return, a newline, B.
            errorMessage = errorMessage.Trim(crlf);
            errorMessage = errorMessage.Replace("\r\r", "\r");
            lastUsed = DateTime.Now;
            inUse = false;
            db2CLP.Dispose();
            return(new DB2CLPResult(errorMessage, bError, exitcode, sqlcode));
        }

		/// <summary>
		/// Puts a backslash before each double quote, so quotes pass command-line parsing and reach
		/// db2 inside the statement.
		/// </summary>
		private static string EscapeCmd(string cmd)
		{
			return cmd.Replace("\"", "\\\"");
		}

		/// <summary>
		/// Builds a fresh, unstarted process for db2 with both streams redirected, because ExecDB2
		/// reads them. ExecCmd restarts this same object for each step with new Arguments.
		/// </summary>
		private static Process GetDB2Process()
		{
            Process db2CLP = new Process();
			ProcessStartInfo startInfo = new ProcessStartInfo("db2");
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardError = true;
			startInfo.RedirectStandardOutput = true;
			startInfo.CreateNoWindow = true;
			startInfo.WorkingDirectory = db2Directory;
			if (!startInfo.EnvironmentVariables.ContainsKey("DB2CODEPAGE"))
			{
				// 1208 is utf8
				startInfo.EnvironmentVariables.Add("DB2CODEPAGE", "1208");
			}

			db2CLP.StartInfo = startInfo;
			return db2CLP;
		}

        /// <summary>
        /// Returns true on failure. A run that succeeds but whose output contains SQL30082 still
        /// fails, and the session fields are left untouched.
        /// </summary>
        private bool ExecConnect(Process db2CLP, String DBAlias, String userID, String password, out string strResult, out string strError, out int sqlcode)
        {
			ProcessStartInfo startInfo = db2CLP.StartInfo;
			bool bError;
            startInfo.Arguments = EscapeCmd("CONNECT TO " + DBAlias + " USER " + userID + " USING '" + password + "'");
			if (!(bError = !ExecDB2(db2CLP, out strResult, out strError, out sqlcode)))
            {
                if (strResult.Contains("SQL30082"))
                {
                    // security processing failed (bad user or password)
					bError = true;
                }
                else
                {
                    m_bConnected = true;
                    m_database = DBAlias;
                    m_userID = userID;
					// The schema starts as the user ID, so a later request for exactly that schema
					// skips SET CURRENT SCHEMA.
					m_currentSchema = userID;
                }
            }
            return bError;
        }

        /// <summary>
        /// Returns true on failure. Without a user ID, ATTACH carries no credentials. A success
        /// sets m_bAttached, which makes ExecCmd detach at the end of the call.
        /// </summary>
        private bool ExecAttach(Process db2CLP, string instanceNode, String userID, String password, out string strResult, out string strError, out int sqlcode)
        {
			ProcessStartInfo startInfo = db2CLP.StartInfo;
			bool bError;
            //attach instanceNode
            String attachString = "ATTACH TO " + instanceNode;
            
            if (!string.IsNullOrEmpty(userID))
            {
                attachString += " USER " + userID + " USING '" + password + "'";
            }

            startInfo.Arguments = EscapeCmd(attachString);
            if (!(bError = !ExecDB2(db2CLP, out strResult, out strError, out sqlcode)))
            {
				m_bAttached = true;
	            m_instance = instanceNode;
				m_userID = userID;
            }
            
            return bError;
        }

		/// <summary>
		/// Returns true on failure and clears the session fields only on success.
		/// </summary>
		private bool ExecReset(Process db2CLP, out string strResult, out string strError, out int sqlcode)
		{
			ProcessStartInfo startInfo = db2CLP.StartInfo;
			startInfo.Arguments = "CONNECT RESET";
			bool bError;
			if (!(bError = !ExecDB2(db2CLP, out strResult, out strError, out sqlcode)))
			{
				m_bConnected = false;
				m_database = String.Empty;
				m_instance = String.Empty;
				m_userID = String.Empty;
				m_currentSchema = String.Empty;
			}
			return bError;
		}

		/// <summary>
		/// Returns true on success, the reverse of its callers. strResult gets standard output with
		/// the trailing SQLCODE line cut off, strError gets standard error, and sqlcode gets the
		/// parsed code or 0.
		/// </summary>
		private static bool ExecDB2(Process db2CLP, out string strResult, out string strError, out int sqlcode)
		{
			db2CLP.Start();
			// Standard error is read alongside, so a full error pipe cannot block the CLP
			var error = db2CLP.StandardError.ReadToEndAsync();
			string output = db2CLP.StandardOutput.ReadToEnd();
			strError = error.Result;
			db2CLP.WaitForExit();

			sqlcode = 0;
			strResult = string.Empty;
			int pos;
			if (!string.IsNullOrEmpty(output))
			{
				string sqlMessage = output.TrimEnd();
				if ((pos = sqlMessage.LastIndexOf('\n')) >= 0)
				{
					// Example: for output whose last line is 0, the text after the last newline
					// parses as sqlcode 0, and the output is cut at pos while keeping its final
					// newline. A single-line numeric output has pos -1, so the number stays in
					// strResult.
					sqlMessage = sqlMessage.Substring(pos += 1);
				}

				if (int.TryParse(sqlMessage, out sqlcode))
				{
					// strip sqlcode from end of result string...
					if (pos > 0)
					{
						output = output.Substring(0, pos);
					}
				}
				strResult = output;
			}

			// A negative exit code or a negative SQLCODE fails at once, before any message scan.
			if (db2CLP.ExitCode < 0 || sqlcode < 0)
			{
				// no point in continuing - or failed to execute command, or server failed to connect
				return false;
			}

			if (string.IsNullOrEmpty(strResult))
			{
				// will have result if not success - could be failure from sql server or processing error
				return true;
			}

            // determine failure by scanning for DB2???E or SQL????
			bool bError = true;
            int pos1 = strResult.IndexOf("DB2");
			pos = pos1;
			int code;
			// The first DB2 followed by four digits decides the result: an E as the eighth
			// character means failure. So DB21034E gives false and DB20000I gives true.
			if (pos1 >= 0 && strResult.Length >= pos + 8 && int.TryParse(strResult.Substring(pos + 3, 4), out code))
			{
                bError = (strResult[pos + 7] != 'E');
            }
            else
            {
                int pos2 = strResult.IndexOf("SQL");
				pos = pos2;
                // When there is no such DB2 code, only an SQL code of 2019 gives false; any other
                // text gives true.
                if(pos2 >= 0 && strResult.Length >= pos + 8 && int.TryParse(strResult.Substring(pos + 3, 4), out code) && code == 2019) // SQL2019
                {
                    bError = false;
                }
            }

			return bError;
		}

        private void OnTerminate(EventArgs e)
        {
            if (Terminate != null)
                Terminate(this, e);
        }
        #region Class Methods

        /// <summary>
        /// A zero initial lease time makes the remoting lease never expire, so an idle server
        /// object is not collected.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
              
            }
            return lease;
        }

        #endregion

    }
}
