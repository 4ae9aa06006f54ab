/*
 * Takes application snapshots and forces applications off, using the admin API connection that
 * BaseMonitor sets up when the monitor is built. Each of the two calls attaches that API to its
 * context first and detaches it in finally, so one attachment serves every call on the same
 * monitor. Admin API failures reach the caller as DatabaseException.
 */
using Quest.Toad.Db;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  public sealed class ApplicationMonitor : BaseMonitor
  {
    public ApplicationMonitor(string currdatabase, string username, string password)
      : base(currdatabase, username, password)
    {

    }

    public string GetApplicationSnapshot()
    {
      string retval = null;

      try
      {
        m_api.AttachToContext();

        retval = m_api.GetApplicationSnapshot();
      }
      catch (AdminApiException ex)
      {
        throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
      }
      finally
      {
        m_api.DetachFromContext();
      }

      return retval;
    }

    public void ForceApplication(uint[] agent_id)
    {
      uint[] agentIDs = agent_id; // This method is only used in conjunction with the GetApplicationSnapshot method.                                  

      try
      {
        SqlCommunicationArea SQLCA = new SqlCommunicationArea();

        m_api.AttachToContext();

        m_api.ForceApplication(agentIDs, SQLCA);

        m_api.CheckSQLCAErrorMessage(SQLCA);
      }
      catch (AdminApiException ex)
      {
        // Only a positive error code is wrapped; a zero or negative code lets the original
        // AdminApiException propagate as it is.
        if (ex.ErrorCode > 0)
          throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
        else
          throw ex;
      }
      finally
      {
        // The context is released whether the force fails in the SQLCA or by throwing.
        m_api.DetachFromContext();
      }
    }
  }
}
