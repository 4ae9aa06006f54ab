/*
 * Represents one entry of the DB2 node directory and exposes its scanned fields read-only. It also
 * holds the databases catalogued on that node. DB2NodeCollection creates each node and then either
 * calls mapDatabases with the full database list or calls addDatabase directly for local
 * databases. ProtocolType turns the numeric protocol into a label, and AllProperty renders every
 * field as text.
 */
using System;
using System.Collections;
using System.Text;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
    [Serializable] 
    public sealed class DB2Node
	{
        #region Class Variables

        /// <summary>
        /// Holds the scan data given to the constructor, which is never replaced. Every property
        /// except Databases and AllProperty reads from it.
        /// </summary>
        private NodeDirectoryScanData m_NodeDirectoryData;
		/// <summary>
		/// Created empty in the constructor and grown only through addDatabase.
		/// </summary>
		private DatabasesCollection m_DataBasesCollection;

        #endregion

        #region Class Methods

		/// <summary>
		/// A database is kept only when its node name equals this node's and the type pairing
		/// holds. Entry type 52 goes only with catalog node type 36, and any other entry type only
		/// with other catalog types. So a type 52 database naming node N joins N only if N is type
		/// 36. Every value must be a Database, or the cast throws InvalidCastException.
		/// </summary>
		internal void mapDatabases(DatabasesCollection databaseCollection)
		{
			Database databaseData;
			foreach(DictionaryEntry entry in databaseCollection)
			{
				databaseData = (Database)entry.Value;
				// Names compare exactly, including case and trailing spaces.
				if(databaseData.NodeName == m_NodeDirectoryData.NodeName)
				{
					if((databaseData.EntryType == 52 && m_NodeDirectoryData.CatalogNodeType == 36) || 
					   (databaseData.EntryType != 52 && m_NodeDirectoryData.CatalogNodeType != 36))
					{
						addDatabase(databaseData);
					}
				}
			}
		}

		internal void addDatabase(Database database)
		{
			m_DataBasesCollection.addDatabaseEntry(database);
		}

        #endregion

        #region Constructors

		/// <summary>
		/// A null argument is accepted here and fails later, at the first member that reads the
		/// scan data.
		/// </summary>
		public DB2Node(NodeDirectoryScanData nodeDirectoryData)
		{	
			m_NodeDirectoryData = nodeDirectoryData;
			m_DataBasesCollection = new DatabasesCollection(false, false);
		}
        #endregion

        #region Class Properties

        /// <summary>
        /// This name is matched in mapDatabases and used as the dictionary key in
        /// DB2NodeCollection.
        /// </summary>
        public string NodeName
        {
            get { return m_NodeDirectoryData.NodeName; }
        }

        /// <summary>
        /// Returns the node's own collection rather than a copy, so callers see later additions.
        /// </summary>
        public DatabasesCollection Databases
        {
            get { return m_DataBasesCollection; }
        }

		public string LocalLuName
		{
			get {return m_NodeDirectoryData.LocalLuName;}
		}

		public string PartnerLuName
		{
			get {return m_NodeDirectoryData.PartnerLuName;}
		}

		public string Mode
		{
			get {return m_NodeDirectoryData.Mode;}
		}

		public string Comment
		{
			get {return m_NodeDirectoryData.Comment;}
		}

		public UInt16 Adapter
		{
			get {return m_NodeDirectoryData.NetBIOSAdapter;}
		}

		public string APPNNetworkID
		{
			get {return m_NodeDirectoryData.APPNNetworkID;}
		}

		public string ProtocolType
		{
			get 
			{
				// Codes 0 to 8 map to the AdminConstant labels, so protocol 3 reports TCPIP. Any
				// other value, such as 9 or -1, reports Unknown.
				int protocolType = m_NodeDirectoryData.ProtocolType;
				switch (protocolType)
				{
					case AdminConstant.SQL_PROTOCOL_APPC:
						return AdminConstant.str_SQL_PROTOCOL_APPC;
					case AdminConstant.SQL_PROTOCOL_NETB:
						return AdminConstant.str_SQL_PROTOCOL_NETB;
					case AdminConstant.SQL_PROTOCOL_APPN:
						return AdminConstant.str_SQL_PROTOCOL_APPN;
					case AdminConstant.SQL_PROTOCOL_TCPIP:
						return AdminConstant.str_SQL_PROTOCOL_TCPIP;
					case AdminConstant.SQL_PROTOCOL_CPIC:
						return AdminConstant.str_SQL_PROTOCOL_CPIC;
					case AdminConstant.SQL_PROTOCOL_IPXSPX:
						return AdminConstant.str_SQL_PROTOCOL_IPXSPX;
					case AdminConstant.SQL_PROTOCOL_LOCAL:
						return AdminConstant.str_SQL_PROTOCOL_LOCAL;
					case AdminConstant.SQL_PROTOCOL_NPIPE:
						return AdminConstant.str_SQL_PROTOCOL_NPIPE;
					case AdminConstant.SQL_PROTOCOL_SOCKS:
						return AdminConstant.str_SQL_PROTOCOL_SOCKS;
					default:
						return AdminConstant.str_SQL_PROTOCOL_UNKNOWN;
				}
			}
		}

		public string CPICSymDestName
		{
			get {return m_NodeDirectoryData.CPICSymDestName;}
		}

		public UInt16 CPICSecurityType
		{
			get {return m_NodeDirectoryData.CPICSecurityType;}
		}

		public string TCPIPHostName
		{
			get {return m_NodeDirectoryData.TCPIPHostName;}
		}

		public string TCPIPServiceName
		{
			get {return m_NodeDirectoryData.TCPIPServiceName;}
		}

		public string IPXSPXFileserverName
		{
			get {return m_NodeDirectoryData.IPXSPXFileserverName;}
		}

		public string IPXSPXObjectName
		{
			get {return m_NodeDirectoryData.IPXSPXObjectName;}
		}

		public string LOCALInstanceName
		{
			get {return m_NodeDirectoryData.LOCALInstanceName;}
		}

		public string ComputerName
		{
			get {return m_NodeDirectoryData.ComputerName;}
		}

		public string SystemName
		{
			get {return m_NodeDirectoryData.SystemName;}
		}

		public string RemoteInstanceName
		{
			get {return m_NodeDirectoryData.RemoteInstanceName;}
		}

		public byte CatalogNodeType
		{
			get {return (byte) m_NodeDirectoryData.CatalogNodeType;}
		}

		public UInt16 OSType
		{
			get {return m_NodeDirectoryData.OSType;}
		}

		public string ChangePasswordLuName
		{
			get {return m_NodeDirectoryData.ChangePasswordLuName;}
		}

		public string TRANSactionProgramName
		{
			get {return m_NodeDirectoryData.TRANSactionProgramName;}
		}

		public string LANAdapterAddress
		{
			get {return m_NodeDirectoryData.LANAdapterAddress;}
		}

		public String AllProperty
		{
			get
			{
				// Writes one line per property in a fixed order, as label, space, value, each
				// ending in Environment.NewLine. Adapter appears under the label NetBIOSAdapter,
				// and a null value prints nothing after its label.
				StringBuilder buf = new StringBuilder();
				buf.AppendFormat("NodeName {0}{1}", NodeName, Environment.NewLine);
				buf.AppendFormat("LocalLuName {0}{1}", LocalLuName, Environment.NewLine);
				buf.AppendFormat("PartnerLuName {0}{1}", PartnerLuName, Environment.NewLine);
				buf.AppendFormat("Mode {0}{1}", Mode, Environment.NewLine);
				buf.AppendFormat("Comment {0}{1}", Comment, Environment.NewLine);
				buf.AppendFormat("NetBIOSAdapter {0}{1}", Adapter, Environment.NewLine);
				buf.AppendFormat("APPNNetworkID {0}{1}", APPNNetworkID, Environment.NewLine);
				buf.AppendFormat("ProtocolType {0}{1}", ProtocolType, Environment.NewLine);
				buf.AppendFormat("CPICSymDestName {0}{1}", CPICSymDestName, Environment.NewLine);
				buf.AppendFormat("CPICSecurityType {0}{1}", CPICSecurityType, Environment.NewLine);
				buf.AppendFormat("TCPIPHostName {0}{1}", TCPIPHostName, Environment.NewLine);
				buf.AppendFormat("TCPIPServiceName {0}{1}", TCPIPServiceName, Environment.NewLine);
				buf.AppendFormat("IPXSPXFileserverName {0}{1}", IPXSPXFileserverName, Environment.NewLine);
				buf.AppendFormat("IPXSPXObjectName {0}{1}", IPXSPXObjectName, Environment.NewLine);
				buf.AppendFormat("LOCALInstanceName {0}{1}", LOCALInstanceName, Environment.NewLine);
				buf.AppendFormat("ComputerName {0}{1}", ComputerName, Environment.NewLine);
				buf.AppendFormat("SystemName {0}{1}", SystemName, Environment.NewLine);
				buf.AppendFormat("RemoteInstanceName {0}{1}", RemoteInstanceName, Environment.NewLine);
				buf.AppendFormat("CatalogNodeType {0}{1}", CatalogNodeType, Environment.NewLine);
				buf.AppendFormat("OSType {0}{1}", OSType, Environment.NewLine);
				buf.AppendFormat("ChangePasswordLuName {0}{1}", ChangePasswordLuName, Environment.NewLine);
				buf.AppendFormat("TRANSactionProgramName {0}{1}", TRANSactionProgramName, Environment.NewLine);
				buf.AppendFormat("LANAdapterAddress {0}{1}", LANAdapterAddress, Environment.NewLine);			
				return buf.ToString();
			}
		}
        #endregion
    }
}
