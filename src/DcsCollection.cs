/*
 * Loads the DCS directory once at construction through the admin API and keeps the entries in a
 * dictionary keyed by local name. The static constructor sets the API's application context type
 * before any instance is built. getDcs then creates an application context, opens a scan and reads
 * all entries. Nested finally blocks close the scan and release the context even when a step
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
    /// <summary>
    /// Used to Store all of the DCS entries
    ///   ICollection : To enable C# iterating
    /// </summary>
    [Serializable] 
    public sealed class DcsCollection: ICollection
	{
        #region Class Variables

        private HybridDictionary m_DcsList;
        #endregion

		static DcsCollection()
		{
			InitAdminApi.Init();
		}

        #region Constructors

		public DcsCollection()
		{
			m_DcsList = new HybridDictionary();
			getDcs();
		}
        #endregion

        #region Class Methods

		internal void addDcsEntry(Dcs dcs)
		{
			// A repeated local name keeps the first entry, and later ones are dropped.
			if(!m_DcsList.Contains(dcs.LocalName))
			{
				m_DcsList.Add(dcs.LocalName, dcs);
			}

		}

		private void addDcsEntry(DcsDirectoryScanData dcs)
		{
			addDcsEntry(new Dcs(dcs));
		}

		private void getDcs()
		{
			AdminApi api = new AdminApi();
			SqlCommunicationArea sca = new SqlCommunicationArea();
			int numEntriesRequested = 0;
			IntPtr applicationHandle = IntPtr.Zero;
			api.CreateAndAttachToApplicationContext(ref applicationHandle, sca);
			try
			{
				api.CheckSQLCAErrorMessage(sca);
				api.OpenDcsScan(ref numEntriesRequested, sca);		
				try
				{
					api.CheckSQLCAErrorMessage(sca);
					// The array is sized from the count OpenDcsScan returned. If
					// GetDcsDirectoryEntries brings the count back as zero, nothing is added.
					DcsDirectoryScanData[] scanData = new DcsDirectoryScanData[numEntriesRequested];
					api.GetDcsDirectoryEntries(ref numEntriesRequested, scanData, sca);
					if(numEntriesRequested != 0)
						foreach(DcsDirectoryScanData dcs in scanData)
						{
							addDcsEntry(dcs);
						}
				}
				finally
				{
					api.CloseDcsScan(sca);	
				}
				api.CheckSQLCAErrorMessage(sca);
			}
			finally
			{
				api.DetachAndDestroyApplicationContext(applicationHandle, sca);
				api.CheckSQLCAErrorMessage(sca);
			}
		}

        #endregion

        #region Class Properties
		public String AllProperty
		{
			get 
			{
				StringBuilder buf = new StringBuilder();
				buf.AppendLine("****************************************");
				Dcs dcs;
				foreach (DictionaryEntry entry in m_DcsList)
				{
					// Values are always Dcs objects, because only addDcsEntry fills the list.
					dcs = (entry.Value as Dcs);
					buf.AppendLine(dcs.AllProperty);
					buf.AppendLine("****************************************");
				}
				return buf.ToString();
			}
		}
	
		/// <summary>
		/// Only the list is emptied and nothing rescans, so the collection stays empty until a new
		/// instance is built.
		/// </summary>
		public void Clear()
		{
			m_DcsList.Clear();
		}
        #endregion
        #region Class Methods

		#region ICollection Members
		public bool IsSynchronized
		{
			get {return m_DcsList.IsSynchronized;}
		}
		public int Count
		{
			get {return m_DcsList.Count;}
		}
		public void CopyTo(Array array, int index)
		{			
			m_DcsList.CopyTo(array, index);
		}
		public object SyncRoot
		{
			get {return m_DcsList.SyncRoot;}
		}
		#endregion 

		#region IEnumerable Members
		public IEnumerator GetEnumerator()
		{
			return m_DcsList.GetEnumerator();
		}
		#endregion

        #endregion
	}
}
