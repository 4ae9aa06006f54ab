/*
 * Collects the containers of one tablespace, for one or more partitions, into a DataTable. The
 * constructor picks one of two SQL templates and the matching parallel column-name and column-type
 * arrays from the isDov flag, builds the empty table from them, and sets the partition list to
 * {0}. Each read of Table calls getContainers, which clears the table and opens an application
 * context. For every partition it then sets the node, formats and runs the query, and converts
 * each XML Value into a typed cell. The context is detached and destroyed in a finally block.
 */
using System;
using System.Data;
using System.Xml;

using Quest.Data.DB2.Admin;
using Quest.Toad.Util;
using Quest.Toad.Exceptions;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// Container info for a tablespace with Spinfo permisions (V8.2)
	/// </summary>
	public sealed class TSContainers
	{
		/// <summary>
		/// Fixed in the constructor; it picks the SQL template and the column arrays, so the query
		/// and the table schema always agree.
		/// </summary>
		private bool m_bIsDov;
		private string m_TSName;
		private string m_dbAlias;
		private string m_userID;
		private string m_pswd;
		private DataTable m_table;
		/// <summary>
		/// Partitions are queried in array order and each one's rows are appended to the same
		/// table; the value must not be null, because getContainers iterates it with foreach.
		/// </summary>
		private int[] m_partitions;
		/// <summary>
		/// Format string taking the partition number as {0} and the escaped tablespace name as {1}.
		/// </summary>
		private string m_baseSql;
		/// <summary>
		/// Parallel to m_colTypes: entry i of both describes table column i, and the parse loop
		/// matches XML Values to columns by position alone.
		/// </summary>
		private string[] m_colNames;
		private Type[] m_colTypes;

		//base query
		private const string TSDoeSelectStmt =
        "with result (STRIPE_SET, CONTAINER_NAME, DBPARTITIONNUM,\r\n" +
        "                     CONTAINER_TYPE, TOTAL_PAGES) as\r\n" +
        "                    (select STRIPE_SET, CONTAINER_NAME, CAST({0} AS SMALLINT),\r\n" +
        "                            CONTAINER_TYPE, TOTAL_PAGES\r\n" +
        "                        from table(SNAPSHOT_CONTAINER('', -1)) as c\r\n" +
        "                        where c.TABLESPACE_NAME = '{1}')\r\n" +
        "          select * from result\r\n" +
        "            order by 1, 2, 3\r\n" +
        "            for fetch only with UR";

		//extra columns
		private const string TSDovSelectStmt =
        "with result (DBPARTITIONNUM, STRIPE_SET, CONTAINER_NAME, CONTAINER_ID,\r\n" +
        "                     CONTAINER_TYPE, TOTAL_PAGES, USABLE_PAGES, ACCESSIBLE) as \r\n" +
        "                    (select CAST({0} AS SMALLINT), STRIPE_SET, CONTAINER_NAME,\r\n" +
        "                            CONTAINER_ID, CAST(CHAR(CONTAINER_TYPE ) AS VARCHAR(32)), \r\n" +
        "                            TOTAL_PAGES, USABLE_PAGES, ACCESSIBLE\r\n" +
        "                        from table(SNAPSHOT_CONTAINER('', -1)) as c\r\n" +
        "                        where c.TABLESPACE_NAME = '{1}')\r\n" +
        "          select * from result\r\n" +
        "            order by 1, 2, 3\r\n" +
        "            for fetch only with UR";

		/// <summary>
		/// Order matches the select list of TSDoeSelectStmt; CONTAINER_TYPE is parsed as Int16
		/// here, while the other template casts it to VARCHAR and DovColTypes holds it as String.
		/// </summary>
		private static string[] DoeColNames = new string[] { "STRIPE_SET", "CONTAINER_NAME", "DBPARTITIONNUM", "CONTAINER_TYPE", "TOTAL_PAGES" };
        private static System.Type[] DoeColTypes = new System.Type[] { System.Type.GetType("System.Int64"), System.Type.GetType("System.String"), System.Type.GetType("System.Int16"), System.Type.GetType("System.Int16"), System.Type.GetType("System.Int64") };

        private static string[] DovColNames = new string[] { "DBPARTITIONNUM", "STRIPE_SET", "CONTAINER_NAME", "CONTAINER_ID",
                                            "CONTAINER_TYPE", "TOTAL_PAGES", "USABLE_PAGES", "ACCESSIBLE" };
        private static System.Type[] DovColTypes = new System.Type[] { System.Type.GetType("System.Int16"), System.Type.GetType("System.Int64"), System.Type.GetType("System.String"), 
                                            System.Type.GetType("System.Int64"), System.Type.GetType("System.String"), System.Type.GetType("System.Int64"), 
                                            System.Type.GetType("System.Int64"), System.Type.GetType("System.String") };

        /// <summary>
        /// Compared with == against m_colTypes entries, which works because Type.GetType returns
        /// the single runtime Type object for each type name.
        /// </summary>
        private static Type typeInt16 = System.Type.GetType("System.Int16");
        private static Type typeInt64 = System.Type.GetType("System.Int64");
	
		private void getContainers() 
		{
			// Cleared first so that repeated reads of Table do not pile up rows from earlier
			// calls.
			m_table.Clear();

			AdminApi api = new AdminApi();
			SqlCommunicationArea communicationArea = new SqlCommunicationArea();

			// Starts at zero and is filled by CreateAndAttachToApplicationContext through ref; the
			// same handle is passed to DetachAndDestroyApplicationContext.
			IntPtr handle = new IntPtr(0);
			api.CreateAndAttachToApplicationContext(ref handle, communicationArea);

			try 
			{
				// This check sits outside the inner catch, so an error here propagates unwrapped
				// rather than as a DatabaseException; the finally still runs.
				api.CheckSQLCAErrorMessage(communicationArea);

				try 
				{
					string sql, res;
					XmlDocument xmlDoc;
					DataRow row;
					int col;
					XmlNode node;

					//loop through set of partitions
					foreach (int partition in m_partitions)
					{
						//execute the query on the current node
						api.SetNode((ushort)partition, communicationArea);
						api.CheckSQLCAErrorMessage(communicationArea);
						// Single quotes are doubled, so O'X becomes O''X, and a null name formats
						// as empty. For example, partition 2 with USERSPACE1 gives CAST(2 AS
						// SMALLINT) and TABLESPACE_NAME = 'USERSPACE1'.
						sql = string.Format(m_baseSql, partition, m_TSName == null ? null : m_TSName.Replace("'", "''"));
                        
						//execute and get result
						res = api.ExecuteSelect(m_dbAlias, m_userID, m_pswd, sql);
						xmlDoc = new XmlDocument();
						// The result is expected to have the layout ResultSet/DataRows/Row/Value;
						// only elements with those names are read.
						xmlDoc.LoadXml(res);

						//strip xml and copy data into table
						foreach (XmlElement elem1 in xmlDoc.SelectNodes("/ResultSet/DataRows"))
						{
							foreach (XmlElement elem2 in elem1.ChildNodes)
							{
								if (elem2.Name == "Row")
								{
									row = m_table.NewRow();
									col = 0;
									//loop thru each column in the row
									foreach (XmlElement elem3 in elem2.ChildNodes)
									{
										if (elem3.Name == "Value")
										{
											node = elem3.FirstChild;
											// An empty Value element has no child; its cell stays
											// empty and col still moves on to the next column.
											if (node != null)
											{
												// On a failed parse TryParse leaves 0, so "12"
												// stores 12 and "abc" stores 0.
												if (m_colTypes[col] == typeInt16)
												{ //shorts needs to be converted from string value
													short iValue = 0;
													short.TryParse(node.Value, out iValue);
													row[col] = iValue;
												}
												else if (m_colTypes[col] == typeInt64)
												{ //longs needs to be converted from string value
													long lValue = 0;
													long.TryParse(node.Value, out lValue);
													row[col] = lValue;
												}
												else
												{ //everything else can be copied as string
													row[col] = node.Value;
												}
											}
											// Advances only for Value elements, keeping the
											// position-based column mapping aligned.
											col++;
										}
									}
									m_table.Rows.Add(row);
								}
							}
						}
					}
				}
				catch (AdminApiException e) 
				{
					// Only AdminApiException is converted; any other exception passes through
					// unchanged.
					throw new DatabaseException(e.Message, e.ErrorCode, Global.CurrentConnection, e.InnerException);
				}
			}
			finally 
			{
				// Runs on success and on failure alike, releasing the context created before the
				// try.
				api.DetachAndDestroyApplicationContext(handle, communicationArea);
				api.CheckSQLCAErrorMessage(communicationArea);
			}
		}
		
		/// <summary>
		/// Stores settings and builds the schema only; no server call happens until Table is read.
		/// </summary>
		public TSContainers(string TSName, string dbAlias, string userID, string pswd, bool isDov)
		{
			m_bIsDov = isDov; //this distinguishes extra columns query

			//process parameters
			m_TSName = TSName;
			m_dbAlias = dbAlias;
			m_userID = userID;
			m_pswd = pswd;

			//select query and columns
			if (m_bIsDov)
			{
				m_baseSql = TSDovSelectStmt;
				m_colNames = DovColNames;
				m_colTypes = DovColTypes;
			}
			else
			{
				m_baseSql = TSDoeSelectStmt;
				m_colNames = DoeColNames;
				m_colTypes = DoeColTypes;
			}

			//build table with appropriate columns
			m_table = new DataTable();
			// Adds one column per array entry, in order, so column index i lines up with
			// m_colTypes[i] during parsing.
			for (int i = 0; i < m_colNames.Length; i++)
			{
				Util.addColumn(m_table, m_colTypes[i], m_colNames[i], m_colNames[i]);
			}

			//default to one partition
			m_partitions = new int[] { 0 };
		}

		/// <summary>Partitions we want. We come looking for the current one.</summary>
		public int[] Partitions
		{
			// Replacing the array takes effect on the next read of Table.
			set { m_partitions = value; }
			get { return m_partitions; }
		}

		/// <summary>Return a DataTable with the results</summary>
		public DataTable Table
		{
			// Every get runs the full query again for all partitions and returns the same
			// DataTable instance, refilled.
			get { getContainers(); return m_table; }
		}

	}
}
