/*
 * Builds a dictionary of DB2Node objects from a node directory scan and, when asked, shares the
 * scanned databases out among them by node name. The constructor and Refresh run the same
 * sequence: scan the nodes, then map the databases. Databases with a blank node name go under a
 * node keyed by the empty string. The database list is cached and rebuilt only when it is missing
 * or empty.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using Quest.Data.DB2.Admin;
using System.Collections.Generic;

namespace Quest.Toad.DB2Wrapper
{
    [Serializable]
    public sealed class DB2NodeCollection: ICollection
	{
		private static List<int> m_LDAPErrors = new List<int>(new int[] { -3260, -3264, -3265, -3266, -3267, -3268, -3269,
			-3270, -3271, -3276, -3279, -3282, -3285 });
        private HybridDictionary m_NodesList;
		private DatabasesCollection m_DatabaseCollection;

		private void addNodeEntry(NodeDirectoryScanData nodeDirectoryData)
		{
			DB2Node nodeEntry = new DB2Node(nodeDirectoryData);
			// A repeated name is accepted only for catalog node type 36, and is stored under the
			// name plus an asterisk. Any other repeated name makes HybridDictionary.Add throw
			// ArgumentException.
			if(nodeDirectoryData.CatalogNodeType == 36 && m_NodesList.Contains(nodeDirectoryData.NodeName))
			{
				m_NodesList.Add(nodeDirectoryData.NodeName + "*", nodeEntry);
			}
			else
			{
				m_NodesList.Add(nodeDirectoryData.NodeName, nodeEntry);
			}
		}

		private void getNodes(bool includeLDAP)
		{
			AdminApi api = new AdminApi();
			SqlCommunicationArea sca = new SqlCommunicationArea();
			int numEntriesRequested = 0;
			// numEntriesRequested comes back as the number of entries to fetch, and null entries
			// are skipped. An exception ends the loop but keeps the nodes added so far, and the
			// scan is closed either way.
			api.OpenNodeDirectoryScan(ref numEntriesRequested, includeLDAP, sca);
			try
			{
				for (int i = 0; i < numEntriesRequested; i++)
				{
					NodeDirectoryScanData data;
					if((data = api.GetNextNodeDirectoryEntry()) != null)
					{
						addNodeEntry(data);
					}
				}
			}
			catch
			{
			}
			finally
			{
				api.CloseNodeDirectoryScan();
			}
		}

		private void mapDatabases(bool databasesScan, bool includeLDAP)
		{
			if(databasesScan)
			{
				DatabasesCollection databases = getDatabases(includeLDAP);
				foreach(DictionaryEntry nodeEntry in m_NodesList)
				{
					((DB2Node)nodeEntry.Value).mapDatabases(databases);
				}
				checkForLocal(databases);
			}
		}

		private void checkForLocal(DatabasesCollection databases)
		{
			NodeDirectoryScanData nodeData = new NodeDirectoryScanData();
			nodeData.NodeName = "";
			DB2Node localNode = null;
			Database db;
			foreach(DictionaryEntry entry in databases)
			{
				db = (Database) entry.Value;
				if(db.NodeName.Trim().Length == 0)
				{
					// The empty-named node is created at the first database with a blank node
					// name, so it does not exist when no such database does.
					if(localNode==null)
					{
						localNode = new DB2Node(nodeData);
						m_NodesList.Add(nodeData.NodeName, localNode);
					}
					localNode.addDatabase(db);
				}
			}						
		}

		private DatabasesCollection getDatabases(bool includeLDAP)
		{
			// A cached collection that is not empty is returned as it is, whatever includeLDAP it
			// was built with. The true passed by Databases only affects a rebuild.
			if(m_DatabaseCollection==null || m_DatabaseCollection.Count == 0)
			{
				m_DatabaseCollection = new DatabasesCollection(true, includeLDAP);
			}
			return m_DatabaseCollection;
		}

        #region Constructors

		public DB2NodeCollection(bool databasesScan, bool includeLDAP)
		{
			m_NodesList = new HybridDictionary();
			getNodes(includeLDAP);
			mapDatabases(databasesScan, includeLDAP);
		}
		#endregion

		public void Refresh(bool databasesScan, bool includeLDAP)
		{
			// Emptying the cache makes getDatabases build a fresh collection at the next mapping.
			if (m_DatabaseCollection != null)
				m_DatabaseCollection.Clear();
			m_NodesList.Clear();
			getNodes(includeLDAP);
			mapDatabases(databasesScan, includeLDAP);
		}

		public DatabasesCollection Databases
		{
			get {return getDatabases(true);}
		}

        #region Class Properties
		public DB2Node this[Object key]
		{
			// Returns null for a missing key.
			get {return(m_NodesList[key] as DB2Node);}
		}

		public String AllProperty
		{
			get 
			{
				StringBuilder buf = new StringBuilder();
				buf.AppendLine("****************************************");
				foreach (DictionaryEntry entry in m_NodesList)
				{
					buf.AppendLine(((DB2Node)entry.Value).AllProperty);
					buf.AppendLine("****************************************");
				}
				return buf.ToString();
			}
		}
        #endregion
        #region Class Methods

		#region ICollection Members
		public bool IsSynchronized
		{
			get {return m_NodesList.IsSynchronized;}
		}

		public int Count
		{
			get {return m_NodesList.Count;}
		}

		public void CopyTo(Array array, int index)
		{			
			m_NodesList.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get {return m_NodesList.SyncRoot;}
		}
		#endregion 

		#region IEnumerable Members
		public IEnumerator GetEnumerator()
		{
			return m_NodesList.GetEnumerator();
		}
		#endregion

        #endregion
	}
}
