using System;

using Quest.Data.DB2.Admin;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// DB2 Instance quiesce
	/// </summary>
	public sealed class InstanceControl : Object
    {
		private SqlCommunicationArea m_communicationArea;
		private AdminApi m_api;

		private string m_instance;
		private string m_userName;

		public InstanceControl(string instance, string userName)
		{
		    m_communicationArea = new SqlCommunicationArea();

			m_api = new AdminApi();

			// An empty or null instance name falls back to the DB2INSTANCE environment variable.
			if (!string.IsNullOrEmpty(instance)) {
			    m_instance = instance;
            } else { 
			    m_instance = Environment.GetEnvironmentVariable("DB2INSTANCE");
            }

			m_userName = userName;
		}

        /// <summary>
        /// Obtain exclusive access to the instance. Only call if there is
        /// exactly one partition.  Does not do node work.
        /// </summary>
        /// <param name="password">password to instance (assumes same as local)</param>
        /// <param name="immediate">roll back outstanding transaction and disconnect users</param>
        /// <param name="force">terminate user applications</param>
        /// <param name="timeout">length of time to wait before rolling back</param>
        /// <param name="allowUser">user with DBADM authority that will retain access</param>
        /// <param name="allowGroup">group with DBADM authority that will retain access</param>
		public void Quiesce(string password, bool immediate, bool force, 
                            int timeout, string allowUser, string allowGroup)
		{
			try 
			{
				// Attach is inside the try so the finally always detaches, even if the quiesce
				// fails.
				m_api.Attach(m_instance, m_userName, password);
				// Empty allow user or group strings go to the API as null.
				m_api.QUiesceInstance(m_instance, immediate, force, timeout, 
                                      string.IsNullOrEmpty(allowUser) ? null : allowUser, 
                                      string.IsNullOrEmpty(allowGroup) ? null : allowGroup, 
                                      m_communicationArea);
				// The quiesce result is reported through the communication area, so it must be
				// checked to surface a failure.
				m_api.CheckSQLCAErrorMessage(m_communicationArea);
			}
			catch (AdminApiException e)
			{
				throw new DatabaseException(e.Message,  e.ErrorCode, Global.CurrentConnection, e.InnerException);
			}
			finally 
			{
				m_api.Detach();
			}
		}
    }
}
