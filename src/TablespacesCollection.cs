/*
 * Loads the tablespaces reported by the admin API's tablespace query, each with its statistics and
 * containers, into a collection keyed by name. The three-argument constructor loads at once. The
 * four-argument one only stores the connection details and leaves the collection empty until
 * Refresh, which clears and reloads. Enumeration yields DictionaryEntry pairs whose Value is a
 * Tablespace.
 */
using System;
using System.Collections;
using Quest.Data.DB2.Admin;
using System.Collections.Specialized;


namespace Quest.Toad.DB2Wrapper
{
	[Serializable]
	public sealed class TablespacesCollection : System.Collections.ICollection
	{
			/// <summary>
			/// Runs InitAdminApi.Init once, before the first instance or static member of this type
			/// is used.
			/// </summary>
			static TablespacesCollection()
			{
				InitAdminApi.Init();
			}

			private Tablespace addTablespace(TablespaceData tablespaceData)
			{
				Tablespace tablespace = new Tablespace(tablespaceData);
				m_TablespacesList.Add(tablespace.Name,tablespace);
				return tablespace;
			}
			/// <summary>
			/// Acquires context, connection and query in that order and releases them in reverse
			/// through nested finally blocks. Containers are queried while the tablespace query is
			/// still open, using the same api. A duplicate tablespace name makes Add throw, and
			/// everything opened is still closed.
			/// </summary>
			private void getTablespaces(string databaseName, string userName, string password)
			{
                
				AdminApi api = new AdminApi();
				SqlCommunicationArea sqlca = new SqlCommunicationArea();
				
				int cClientAppRecNum = 0;
				IntPtr hApplicationContext = new IntPtr();
				api.CreateAndAttachToApplicationContext(ref hApplicationContext,sqlca);
				try
				{
					api.CheckSQLCAErrorMessage(sqlca);
					api.Connect(databaseName, userName, password);
					try
					{
						api.OpenTableSpaceQuery(ref cClientAppRecNum,sqlca);
						try
						{
							api.CheckSQLCAErrorMessage(sqlca);
							for(int i=0; i < cClientAppRecNum; i++)
							{
								TablespaceData tablespaceData = new TablespaceData();
								api.FetchTableSpaceQuery(tablespaceData,sqlca);
								api.CheckSQLCAErrorMessage(sqlca);
								api.GetTableSpaceStatistics(tablespaceData,sqlca);
								api.CheckSQLCAErrorMessage(sqlca);
								Tablespace tablespace = addTablespace(tablespaceData);
								tablespace.getContainers(api,tablespaceData.InternalPoolID);
							}
						}
						finally
						{
							api.CloseTableSpaceQuery(sqlca);
						}
						api.CheckSQLCAErrorMessage(sqlca);
						
					}
					finally
					{
						api.Disconnect();
					}
				}
				finally
				{

					api.DetachAndDestroyApplicationContext(hApplicationContext,sqlca);
					api.CheckSQLCAErrorMessage(sqlca);
				}
			}
		/// <summary>
		/// Does no loading; Count stays 0 until Refresh.
		/// </summary>
		public TablespacesCollection(string databaseName, string userName, string password, bool flag)
		{
			m_TablespacesList = new HybridDictionary();
			m_databaseName = databaseName;
			m_userName = userName;
			m_password = password;
		}

		public TablespacesCollection (string databaseName, string userName, string password)
		{
			m_TablespacesList = new HybridDictionary();
			m_databaseName = databaseName;
			m_userName = userName;
			m_password = password;
			getTablespaces(databaseName, userName, password);
		}

		public void Refresh()
		{
			// If the reload throws partway, the collection keeps the tablespaces added before the
			// failure.
			m_TablespacesList.Clear();
			getTablespaces(m_databaseName, m_userName, m_password);
		}


		public bool IsSynchronized
		{
			get{ return m_TablespacesList.IsSynchronized;}
		}
		public int Count
		{
			get{ return m_TablespacesList.Count;}
		}

		public void CopyTo(System.Array array, int index)
		{
			m_TablespacesList.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get{ return m_TablespacesList.SyncRoot;}
		}

		public System.Collections.IEnumerator GetEnumerator() 
		{
			return m_TablespacesList.GetEnumerator();
		}
		
		private HybridDictionary m_TablespacesList;
		private string m_databaseName;
		private string m_userName;
		private string m_password;
	}
}
