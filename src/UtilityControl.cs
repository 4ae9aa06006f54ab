using System;

using Quest.Data.DB2.Admin;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// Control Utility 
	/// </summary>
	public sealed class UtilityControl
    {
		/// <summary>
		/// Shared by every call on this instance, so each call checks it straight after the API
		/// step that filled it.
		/// </summary>
		private SqlCommunicationArea m_communicationArea;
		private AdminApi m_api;

		private string m_instance;
		private string m_userName;
        private int m_defaultPartition;

		public UtilityControl(string instance, string userName, int defaultPartition)
		{
		    m_communicationArea = new SqlCommunicationArea();

			m_api = new AdminApi();

			// An empty or null instance name falls back to the DB2INSTANCE environment variable,
			// which may also be unset.
			if (!string.IsNullOrEmpty(instance)) {
			    m_instance = instance;
            } else { 
			    m_instance = Environment.GetEnvironmentVariable("DB2INSTANCE");
            }

			m_userName = userName;
            m_defaultPartition = defaultPartition;

		}
        /// <summary>
        /// Apparently needed to set node if on a node to attach
        /// </summary>
		public void SetUtilImpact(string password, int partition, int utilID, int utilPriority) 
		{
		    // Order is set node, attach, update; the finally always detaches, then undoes the node
		    // switch.
		    try 
			{
				// Set node if on a partition
				if (partition != m_defaultPartition)
				{
					m_api.SetNode((ushort)partition, m_communicationArea);
					m_api.CheckSQLCAErrorMessage(m_communicationArea);

				}
				// Need to attach explicitly because of subsequent calls
				m_api.Attach(m_instance, m_userName, password);

				// Do the actual update
				m_api.SetUtilImpact(utilID, utilPriority, (ushort)partition, m_communicationArea);
				// Checks the communication area so a failed priority change surfaces as an
				// exception.
				m_api.CheckSQLCAErrorMessage(m_communicationArea);

			}
			catch (AdminApiException e)
			{
				throw new DatabaseException(e.Message,  e.ErrorCode, Global.CurrentConnection, e.InnerException);
			}
			finally 
			{
				m_api.Detach();

				// reset node if on another partition
				if (partition != m_defaultPartition)
				{
					// Restores the default partition so later calls on this object start from it.
					m_api.ResetNode((ushort)m_defaultPartition, m_communicationArea);
					m_api.CheckSQLCAErrorMessage(m_communicationArea);
				}
			}
		}
	}
}
