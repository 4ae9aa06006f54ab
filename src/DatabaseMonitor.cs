/*
 * Returns a snapshot of the database named when the monitor was built, using the admin API
 * connection that BaseMonitor sets up. The API is attached to its context for the call and
 * detached in finally, and admin API errors become DatabaseException.
 */
using System;
using Quest.Toad.Db;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  using ErrorCode = System.Int32;
  using ReturnCode = System.Int32;

  public sealed class DatabaseMonitor : BaseMonitor
  {
    public DatabaseMonitor(string currdatabase, string username, string password)
      : base(currdatabase, username, password)
    {

    }

    public string GetDatabaseSnapshot()
    {
      string snapshot = null;

      try
      {
        m_api.AttachToContext();

        snapshot = m_api.GetDatabaseSnapshot(m_currentDatabase);
      }
      catch (AdminApiException ex)
      {
        throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
      }
      finally
      {
        m_api.DetachFromContext();
      }

      return snapshot;
    }
  }
}
