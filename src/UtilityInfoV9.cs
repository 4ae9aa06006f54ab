/*
 * Runs a caller-supplied select statement and loads the rows into a DataTable with a fixed
 * 18-column schema of utility and progress fields. The constructor stores the alias, credentials
 * and statement, and builds the columns from two parallel static arrays. Each read of the
 * DataTable property calls getUtilities. That method clears the table, resolves instance
 * information for the alias, attaches, executes the select and walks the returned XML. It maps
 * each Value to the column at the same position and converts the text by that column's type. The
 * literal NULL becomes DBNull.
 */
using System;
using System.Data;
using System.Xml;

using Quest.Data.DB2.Admin;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// Utility info
	/// </summary>
	public sealed class UtilityInfoV9
	{
	    // column names
        private static string[] UtilityColNames = new string[] { "UTILITY_DBNAME", "DBPARTITIONNUM", "UTILITY_ID", "UTILITY_TYPE", 
                                                "UTILITY_PRIORITY", "UTILITY_DESCRIPTION", "UTILITY_STATE", 
                                                "UTILITY_START_TIME", "UTILITY_INVOKER_TYPE", "PROGRESS_LIST_ATTR", 
                                                "PROGRESS_LIST_CUR_SEQ_NUM", "PROGRESS_SEQ_NUM", "PROGRESS_UTILITY_STATE", 
                                                "PROGRESS_DESCRIPTION", "PROGRESS_START_TIME", "PROGRESS_WORK_METRIC", 
                                                "PROGRESS_TOTAL_UNITS", "PROGRESS_COMPLETED_UNITS" };
        /// <summary>
        /// Parallel to UtilityColNames: index 1 (DBPARTITIONNUM) is Int16, index 4
        /// (UTILITY_PRIORITY) and indexes 10 and 11 are Int32, indexes 16 and 17 are Int64, and
        /// every other column, start times included, is held as the raw string.
        /// </summary>
        private static Type[] UtilityColTypes = new Type[] { System.Type.GetType("System.String"), System.Type.GetType("System.Int16"), System.Type.GetType("System.String"), System.Type.GetType("System.String"), 
                      System.Type.GetType("System.Int32"), System.Type.GetType("System.String"), System.Type.GetType("System.String"), 
                      System.Type.GetType("System.String"), System.Type.GetType("System.String"), System.Type.GetType("System.String"), 
                      System.Type.GetType("System.Int32"), System.Type.GetType("System.Int32"), System.Type.GetType("System.String"), 
                      System.Type.GetType("System.String"), System.Type.GetType("System.String"), System.Type.GetType("System.String"), 
                      System.Type.GetType("System.Int64"), System.Type.GetType("System.Int64") };

        /// <summary>
        /// Compared with == against UtilityColTypes entries; this works because Type.GetType
        /// returns the single runtime Type object for each name.
        /// </summary>
        private static Type typeInt16 = System.Type.GetType("System.Int16");
        private static Type typeInt32 = System.Type.GetType("System.Int32");
        private static Type typeInt64 = System.Type.GetType("System.Int64");

        // values
	    private string m_dbAlias;
		/// <summary>
		/// The same user and password are used both to attach and to run the select.
		/// </summary>
		private string m_userID;
		private string m_pswd;

        // Native select stmt
        private string m_selectStmt;

        // The table we create to return results
        private DataTable m_dt;

        /// <summary>
        /// Attaches to the instance found for m_dbAlias before running m_selectStmt; the finally
        /// detaches, and the using block then disposes the api.
        /// </summary>
        private void getUtilities()
        {
			// Cleared so repeated reads of DataTable do not accumulate rows.
			m_dt.Clear();

            SqlCommunicationArea communicationArea = new SqlCommunicationArea();

            // Establish server connection information
            string serverInfo = DBParametersCollection.getInstance(m_dbAlias);

            // Disposal runs after the finally's Detach, even when an exception leaves the block.
            using (AdminApi api = new AdminApi())
            {
                try
                {
                    // The target is the instance string from DBParametersCollection.getInstance,
                    // not the alias itself.
                    api.Attach(serverInfo, m_userID, m_pswd);
                    // execute the select
                    string res = api.ExecuteSelect(m_dbAlias, m_userID, m_pswd, m_selectStmt);

                    // parse the result
                    XmlDocument xmlDoc = new XmlDocument();
                    // Expects the layout ResultSet/DataRows/Row/Value; elements with other names
                    // are ignored.
                    xmlDoc.LoadXml(res);

                    // strip xml and copy resulting rows
                    foreach (XmlElement elem1 in xmlDoc.SelectNodes("/ResultSet/DataRows"))
                    {
                        foreach (XmlElement elem2 in elem1.ChildNodes)
                        {
                            // Each Row element becomes one table row, even when some of its Values
                            // are empty.
                            if (elem2.Name == "Row")
                            {
                                // Reset per row, because cells are matched to columns by their
                                // position among the Value elements.
                                int col = 0;
                                DataRow row = m_dt.NewRow();

                                //loop thru each column in the row
                                foreach (XmlElement elem3 in elem2.ChildNodes)
                                {
                                    if (elem3.Name == "Value")
                                    {
                                        XmlNode node = elem3.FirstChild;
                                        // An empty Value element has no child; its cell stays empty
                                        // and col still moves on to the next column.
                                        if (node != null)
                                        {
                                            // Null can be next number or decimal
                                            if (node.Value.Trim().Equals("NULL"))
                                            {
                                                // Checked before type parsing so that a trimmed NULL
                                                // on a numeric column is stored as DBNull instead of
                                                // the 0 that a failed TryParse would give.
                                                row[col] = DBNull.Value;
                                            }
                                            else if (UtilityColTypes[col] == typeInt16)
                                            {
                                                short iVal = 0;
                                                short.TryParse(node.Value, out iVal);
                                                // On a failed parse TryParse leaves 0; " 7" fails
                                                // because of the space, while "7" stores 7.
                                                row[col] = iVal;
                                            }
                                            else if (UtilityColTypes[col] == typeInt32)
                                            {
                                                int iVal = 0;
                                                int.TryParse(node.Value, out iVal);
                                                // The same rule applies to Int32 columns such as
                                                // UTILITY_PRIORITY: unparsable text stores 0.
                                                row[col] = iVal;
                                            }
                                            else if (UtilityColTypes[col] == typeInt64)
                                            {
                                                long lValue = 0;
                                                long.TryParse(node.Value, out lValue);
                                                // Int64 columns such as PROGRESS_TOTAL_UNITS store 0
                                                // when the text cannot be parsed.
                                                row[col] = lValue;
                                            }
                                            else
                                            {
                                                // String columns keep the text exactly as returned,
                                                // untrimmed.
                                                row[col] = node.Value;
                                            }
                                        }
                                        // Advances only for Value elements, so the nth Value fills
                                        // column n.
                                        col++;
                                    }
                                }

                                // The row is added after all of its Values are read; cells with no
                                // Value content keep their default.
                                m_dt.Rows.Add(row);
                            }
                        }
                    }
                }
                catch (AdminApiException e)
                {
                    // Only AdminApiException is converted; XML and other exceptions pass through
                    // unchanged.
                    throw new DatabaseException(e.Message, e.ErrorCode, Global.CurrentConnection, e.InnerException);
                }
                finally
                {
                    // Detaches whether the select succeeded or threw.
                    api.Detach();
                }
            }
        }

		/// <summary>
		/// Stores values and builds the schema without contacting the server; selectStmt must
		/// return its columns in UtilityColNames order, because values are matched by position.
		/// </summary>
		public UtilityInfoV9(string dbAlias, string userID, string pswd, string selectStmt)
		{
			m_dbAlias = dbAlias;
			m_userID = userID;
			m_pswd = pswd;
            m_selectStmt = selectStmt;
            
            m_dt = new DataTable();

            for (int i = 0; i < UtilityColNames.Length; i++)
            {
                // Columns are added by name and type in array order, which fixes the index used in
                // parsing.
                m_dt.Columns.Add(UtilityColNames[i], UtilityColTypes[i]);
            }
		}

		/// <summary>
		/// Get data from server and return a Data table.
		/// </summary>
		public DataTable DataTable
		{
			// Every get runs the query again and returns the same DataTable instance, refilled.
			get { getUtilities(); return m_dt; }
		}

    }
}
