/*
 * Wraps tablespace container records in Container objects and keys them by container name in a
 * ContainersCollection. The collection turns them into a DataTable named Containers on demand.
 * Containers are added only through addContainer, from within the assembly. ContainersData builds
 * a fresh table on every read: it takes the column set from the first stored container and lets
 * each Container fill its own row, turning numeric type and accessibility codes into text.
 */
using System;
using System.Collections;
using System.Data;
using Quest.Data.DB2.Admin;
using System.Collections.Specialized;


namespace Quest.Toad.DB2Wrapper
{
	[Serializable]
	public sealed class ContainersCollection : System.Collections.ICollection
	{
			/// <summary>
			/// Keys by ContainerName; HybridDictionary.Add throws on a name already present or on a
			/// null name, so each container name must be unique within one collection.
			/// </summary>
			internal Container addContainer(TablespaceContainerData containerData)
			{
				Container container = new Container(containerData);
				m_ContainersList.Add(container.ContainerName,container);
				return container;
			}
			/// <summary>
			/// Rebuilt on every get, so the table is a snapshot and edits to it do not reach the
			/// collection.
			/// </summary>
			public DataTable ContainersData
			{
				get{ return getContainersData();}
			}

			public ContainersCollection()
			{
				m_ContainersList = new HybridDictionary();
			}

			public bool IsSynchronized
			{
				get{ return m_ContainersList.IsSynchronized;}
			}
			public int Count
			{
				get{ return m_ContainersList.Count;}
			}

			public void CopyTo(System.Array array, int index)
			{
				m_ContainersList.CopyTo(array, index);
			}

			public object SyncRoot
			{
				get{ return m_ContainersList.SyncRoot;}
			}

			/// <summary>
			/// Yields DictionaryEntry pairs of name and Container, not Container objects, so
			/// callers must read Value; CopyTo likewise fills the array with DictionaryEntry items.
			/// </summary>
			public System.Collections.IEnumerator GetEnumerator() 
			{
				return m_ContainersList.GetEnumerator();
			}

			/// <summary>
			/// Columns come from the first container only, so with no containers the table gets no
			/// columns and getContainersData returns an empty table. ContainerType and OK are
			/// declared as strings because fillRow writes text there instead of the uint property
			/// values.
			/// </summary>
			private void addColumns(DataTable dataTable)
			{
				IDictionaryEnumerator iterator = m_ContainersList.GetEnumerator();
				if(iterator.MoveNext())
				{
					Container container = (Container)iterator.Value;
					
					Util.addColumn(dataTable, container, "ContainerID", "Container ID");
					Util.addColumn(dataTable, container, "ContainerName", "Name");
					Util.addColumn(dataTable, Type.GetType("System.String"), 
									"ContainerType", "Type");
					Util.addColumn(dataTable, container, "TotalPages", "Total pages");
					Util.addColumn(dataTable, container, "UseablePages", "Useable pages");
					Util.addColumn(dataTable, Type.GetType("System.String"), "OK", "Accessible");
				}
			}

			private DataTable getContainersData()
			{
				DataTable dataTable = new DataTable("Containers");
				addColumns(dataTable);
				foreach(DictionaryEntry entr in m_ContainersList)
				{
					DataRow newRow = dataTable.NewRow();
					
					Container container = (Container)entr.Value;

					container.fillRow(newRow);

					dataTable.Rows.Add(newRow);

				}
				return dataTable;

			}

			private HybridDictionary m_ContainersList;
			
	}
	[Serializable]
	public sealed class Container  :System.ICloneable
	{
			internal TablespaceContainerData ContainerData
			{
				get{ return m_TablespaceContainerData; }
			}

			public uint ContainerID
			{
				get{ return m_TablespaceContainerData.ContainerID ; }
			}

			public uint TablespaceNumber
			{
				get{ return m_TablespaceContainerData.TablespaceNumber ; }
			}

			public uint TablespaceID
			{
				get{ return m_TablespaceContainerData.TablespaceID ; }
			}

			public string ContainerName
			{
				get{ return m_TablespaceContainerData.ContainerName; }
			}
			public uint UnderDBDirectory
			{
				get{ return m_TablespaceContainerData.UnderDBDirectory ; }
			}
			public uint ContainerType
			{
				get{ return m_TablespaceContainerData.ContainerType ; }
			}

			public uint TotalPages
			{
				get{ return m_TablespaceContainerData.TotalPages ; }
			}

			public uint UseablePages
			{
				get{ return m_TablespaceContainerData.UseablePages ; }
			}
			public uint OK
			{
				get{ return m_TablespaceContainerData.OK ; }
			}


			public Container(TablespaceContainerData tablespaceContainerData)
			{
				m_TablespaceContainerData = tablespaceContainerData;
			}
			
			/// <summary>
			/// Codes not listed, such as 3 or 4, give Unknown.
			/// </summary>
			private static string containerTypeToString(uint type)
			{
				string retStr = "";
				switch(type)
				{
					case 0:
						retStr = "Path";
						break;
					case 1:
						retStr = "'Raw' or 'device' spec, tag size = one page ";
						break;
					case 2:
						retStr = "'Cooked file' -> file spec, tag size = one page";
						break;
					case 5:
						retStr = "'Raw' or 'device' spec, tag size = one extent";
						break;
					case 6:
						retStr = "'Cooked file' -> file spec, tag size = one extent";
						break;

					default:
						retStr = "Unknown";
						break;

				}
				return retStr;
			}
			
			
			internal void fillRow(DataRow row)
			{
				row["ContainerID"] = ContainerID;
				row["ContainerName"] = ContainerName;
				row["ContainerType"] = containerTypeToString(ContainerType);
				row["TotalPages"] = TotalPages;
				row["UseablePages"] = UseablePages;
				// Only an OK value of exactly 1 shows Yes; 0 and any other value show No.
				if(OK == 1)
					row["OK"] = "Yes";
				else
					row["OK"] = "No";
			}


			/// <summary>
			/// Builds a new Container from the same data field without querying again.
			/// </summary>
			public object Clone()
			{
				return new Container(m_TablespaceContainerData); 
			}
			private TablespaceContainerData m_TablespaceContainerData;
	}
}
