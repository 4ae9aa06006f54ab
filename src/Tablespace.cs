/*
 * Presents one tablespace record as typed properties, decoded text and a one-row DataTable, and
 * holds the containers that belong to it. The owning collection constructs it from a fetched
 * record, then calls getContainers with an open admin API session, which fills Containers through
 * the tablespace container query. Flags are split into a type in the low four bits and a content
 * kind in the next four. The state word is decoded bit by bit into a readable explanation.
 * TablespaceData builds its table on first read and returns the same table afterwards.
 */
using System;
using System.Data;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
	[Serializable]
	public sealed class Tablespace 
	{
		/// <summary>
		/// Needs an api already attached and connected. The open call reports how many records
		/// exist, and exactly that many are fetched, each checked before it is added. The close
		/// runs in finally so the query is closed even when a fetch or check fails, and the check
		/// after it covers the close itself.
		/// </summary>
		internal void getContainers(AdminApi api,uint poolID)
		{
			uint cClientAppRecNum = 0;
			SqlCommunicationArea sqlca = new SqlCommunicationArea();
			api.OpenTablespaceContainerQuery(poolID, ref cClientAppRecNum,sqlca);
			try
			{
				api.CheckSQLCAErrorMessage(sqlca);
				for(int i = 0 ; i < cClientAppRecNum; i++)
				{
					TablespaceContainerData tablespaceContainerData = new TablespaceContainerData();
					api.FetchTablespaceContainerQuery(tablespaceContainerData, sqlca);
					api.CheckSQLCAErrorMessage(sqlca);
					m_Containers.addContainer(tablespaceContainerData);
				}
			}
			finally
			{
				api.CloseTablespaceContainerQuery(sqlca);
			}
			api.CheckSQLCAErrorMessage(sqlca);
		}

		/// <summary>
		/// Uses the same low four flag bits as TablespaceType, where 1 maps to System Managed
		/// Space.
		/// </summary>
		private bool IsItSMS
		{
			get
			{
				return ((m_TablespaceData.Flags & 15) == 1);
			}
		}
		
		private void addColumns(DataTable dataTable)
		{
			Util.addColumn(dataTable, this, "InternalPoolID", "Tablespace ID");
			Util.addColumn(dataTable, this, "Name", "Name");
			Util.addColumn(dataTable, this, "TablespaceType", "Type");
			Util.addColumn(dataTable, this, "TablespaceContent", "Contents");
			Util.addColumn(dataTable, Type.GetType("System.String"), "State", "State");
			Util.addColumn(dataTable, this, "DetailedExplanation", "Detailed explanation");
			Util.addColumn(dataTable, this, "StatTotalPages", "Total pages");
			Util.addColumn(dataTable, this, "StatUseablePages", "Useable pages");
			Util.addColumn(dataTable, this, "StatUsedPages", "Used pages");
			Util.addColumn(dataTable,Type.GetType("System.String"), "StatFreePages", "Free pages");
			Util.addColumn(dataTable, Type.GetType("System.String"),"StatHighWaterMark", "High water mark");
			Util.addColumn(dataTable, this, "PageSize", "Page size (bytes)");
			Util.addColumn(dataTable, this, "ExtentSize", "Extent size (pages)");
			Util.addColumn(dataTable, this, "PrefetchSize", "Prefetch size (pages)");
			Util.addColumn(dataTable, this, "NumberOfContainers", "Number of containers");
			// The same NumberOfQueiscers test guards the write in setRowValues, so the row never
			// targets a column that was not added.
			if(NumberOfQueiscers > 0)
				Util.addColumn(dataTable, this, "NumberOfQueiscers", "Number of queiscers");
		}



		private void setRowValues(DataRow row)
		{
			row["InternalPoolID"] = InternalPoolID ;
            row["Name"] = Name;
			row["TablespaceType"] = TablespaceType;
			row["TablespaceContent"] = TablespaceContent;
			// Hex with at least four digits: a state of 36 gives 0x0024, while 131072 gives
			// 0x20000.
			row["State"] = String.Format("0x{0:X4}",State);
			row["DetailedExplanation"] = DetailedExplanation;
			row["StatTotalPages"] = StatTotalPages;
			row["StatUseablePages"] = StatUseablePages;
			row["StatUsedPages"] = StatUsedPages;
			// Free pages and high water mark are stored as text so SMS tablespaces can carry Not
			// applicable, which is why both columns are declared as strings.
			if(IsItSMS)
			{
				row["StatFreePages"] = "Not applicable";
				row["StatHighWaterMark"] = "Not applicable";
			}
			else
			{
				row["StatFreePages"] = StatFreePages.ToString();
				row["StatHighWaterMark"] = StatHighWaterMark.ToString() ;
			}
			row["PageSize"] = PageSize;
			row["ExtentSize"] = ExtentSize;
			row["PrefetchSize"] = PrefetchSize;
			row["NumberOfContainers"] = NumberOfContainers;
			if(NumberOfQueiscers > 0)
				row["NumberOfQueiscers"] = NumberOfQueiscers;
			

		}
		private DataTable initDataTable()
		{
			DataTable dataTable = new DataTable("Tablespace");
			addColumns(dataTable);
			DataRow newRow = dataTable.NewRow();
			
			setRowValues(newRow);

			dataTable.Rows.Add(newRow);
			return dataTable;
            
		}
		/// <summary>
		/// Built once and cached in m_dataTable; later reads return the same table object.
		/// </summary>
		private DataTable tablespaceData()
		{
			if(m_dataTable == null){
				m_dataTable  = initDataTable();
			}
			return m_dataTable;
		}
		/// <summary>
		/// Returns the explanation when any bit of state is set in the tablespace state, otherwise
		/// an empty string.
		/// </summary>
		private string checkState(uint state, string explanation)
		{
			string expl = string.Empty;
			if((m_TablespaceData.TablespaceState & state )> 0)
			{
				expl = explanation;
			}
			return expl;
		}

		/// <summary>
		/// Texts are appended without separators: a state of 36 (4 plus 32) yields Quiesced:
		/// EXCLUSIVEBackup pending. Zero yields Normal, and a nonzero state with no listed bit set,
		/// such as 262144, yields Unknown.
		/// </summary>
		private string getDetailedExplanation()
		{
			string decodedStr = "";
			if(m_TablespaceData.TablespaceState == 0)
			{
				decodedStr = "Normal";
			}

			decodedStr += checkState(1, "Quiesced: SHARE");
			decodedStr += checkState(2, "Quiesced: UPDATE");
			decodedStr += checkState(4, "Quiesced: EXCLUSIVE");
			decodedStr += checkState(8, "Load pending");
			decodedStr += checkState(16, "Delete pending");
			decodedStr += checkState(32, "Backup pending");
			decodedStr += checkState(64, "Roll forward in progress");
			decodedStr += checkState(128, "Roll forward pending");
			decodedStr += checkState(256, "Restore pending");
			decodedStr += checkState(512, "Disable pending" );
			decodedStr += checkState(1024, "Reorg in progress");
			decodedStr += checkState(2048, "Backup in progress");
			decodedStr += checkState(4096, "Storage must be defined");
			decodedStr += checkState(8192, "Restore in progress");
			decodedStr += checkState(16384, "Offline and not accessible");
			decodedStr += checkState(32768, "Only action is to drop");
			decodedStr += checkState(65536, "No write is allowed");
			decodedStr += checkState(131072, "Load in progress");
			decodedStr += checkState(33554432, "Storage may be defined");
			decodedStr += checkState(67108864, "StorDef is in 'final' state");
			decodedStr += checkState(134217728, "StorDef was changed prior to rollforward");
			decodedStr += checkState(268435456, "DMS rebalancer is active");
			decodedStr += checkState(536870912, "TBS deletion in progress");
			decodedStr += checkState(1073741824, "TBS creation in progress");
			if(decodedStr.Trim().Length == 0)
			{
				decodedStr += "Unknown";
			}
			
			return decodedStr;

		}
		public Tablespace(TablespaceData tablespaceData)
		{
			m_TablespaceData = tablespaceData;	
			// Starts empty; only getContainers adds to it.
			m_Containers = new ContainersCollection();
		}
		/// <summary>
		/// Name is also the key under which the owning collection stores this tablespace.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}

		public ContainersCollection Containers
		{
			get{ return m_Containers;}
		}

		public DataTable TablespaceData
		{
			get{ return tablespaceData(); }
		}

		public string LifeLSN
		{
			get{ return m_TablespaceData.LifeLSN; }
		}
		public uint InternalPoolID
		{
			get{ return m_TablespaceData.InternalPoolID; }
		}
		public string Name
		{
			get{ return m_TablespaceData.Name; }
		}

		public string TablespaceType
		{
			get 
			{
				// Flags 0x22 gives 2 here, Database Managed Space, and 32 in TablespaceContent,
				// Long data only.
				switch( m_TablespaceData.Flags & 15)
				{
					case 1:
						return "System Managed Space";
					case 2:
						return "Database Managed Space";
					default:
						return "Unknown";
						
				}
			}
		}
		public string TablespaceContent
		{
			get 
			{
				string content = "";
				// Masking with 240 keeps bits 4 to 7, so a combined value such as 48 falls to
				// Unknown.
				switch(m_TablespaceData.Flags & 240 )
				{
					case 0:
						content = "Any data";
						break;
					case 16:
						content = "System temporary data";
						break;
					case 32:
						content = "Long data only";
						break;
					case 64:
						content = "User temporary data";
						break;
					case 131072:
						content = "Temp table space is reserved for completion of reorg recovery";
					break;
					default:
						content = "Unknown";
						break;
						
				}
				return content;
			}
		}

		public uint State
		{
			get{ return m_TablespaceData.TablespaceState; }
		}

		public string DetailedExplanation
		{
			get { return getDetailedExplanation();}
		}

		public uint TotalPages
		{
			get{ return m_TablespaceData.TotalPages; }
		}

		public uint UseablePages
		{
			get{ return m_TablespaceData.UseablePages; }
		}
		public uint PageSize
		{
			get{ return m_TablespaceData.PageSize; }
		}
		public uint ExtentSize
		{
			get{ return m_TablespaceData.ExtentSize; }
		}
		public uint PrefetchSize
		{
			get{ return m_TablespaceData.PrefetchSize; }
		}
		public uint NumberOfContainers
		{
			get{ return m_TablespaceData.NumberOfContainers; }
		}
		public uint NumberOfQueiscers
		{
			get{ return m_TablespaceData.NumberOfQueiscers; }
		}
		public uint StatTotalPages
		{
			get{ return m_TablespaceData.StatTotalPages; }
		}
		public uint StatUseablePages
		{
			get{ return m_TablespaceData.StatUseablePages; }
		}
		public uint StatUsedPages
		{
			get{ return m_TablespaceData.StatUsedPages; }
		}
		public uint StatFreePages
		{
			get{ return m_TablespaceData.StatFreePages; }
		}
		public uint StatHighWaterMark
		{
			get{ return m_TablespaceData.StatHighWaterMark; }
		}
		

		/// <summary>
		/// Filled lazily by tablespaceData and never cleared.
		/// </summary>
		private DataTable m_dataTable;
		private TablespaceData m_TablespaceData;
		private ContainersCollection m_Containers;
	}
}
