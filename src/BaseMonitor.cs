using System;
using Quest.Toad.Db;
using Quest.Toad.Exceptions;
using Quest.Toad.Util;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  /// <summary>
  /// Reads the monitor switches once, at construction, and keeps the admin API for subclasses;
  /// callers must call Dispose so the final Detach runs.
  /// </summary>
  public class BaseMonitor : IDisposable
  {
    public BaseMonitor(string currdatabase, string username, string password)
    {
      m_currentDatabase = currdatabase;

      string instanceName = GetInstanceNode(currdatabase);

      m_api = new AdminApi();

      try
      {
        m_api.Attach(instanceName, username, password);

        m_monSwitches = m_api.GetMonitorSwitches();

        // The switches are read while attached and the context is released straight away; each
        // subclass call attaches to it again.
        m_api.DetachFromContext();
      }
      catch (AdminApiException ex)
      {
        // No object is left to dispose, so the attachment is released here.
        m_api.Detach();
        throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
      }
    }

    private static string GetInstanceNode(string currdatabase)
    {
      // Get the instance NodeName that holds the requested database...
      DB2NodeCollection adminNode = new DB2NodeCollection(true, true);
      // Builds a full node and database scan, LDAP included, on every call, so each monitor
      // constructor pays for a complete directory read.
      DatabasesCollection dbscoll = adminNode.Databases;

      string instanceName = null; // May stay null (for a remote db2 instance, for example)...
      foreach (System.Collections.DictionaryEntry de in dbscoll)
      {
        Database db = de.Value as Database;

        // Only the stored alias is trimmed, so currdatabase must already be trimmed and match case
        // exactly.
        if (db.AliasName.Trim() == currdatabase)
        {
          instanceName = db.NodeName.Trim();
          string dbname = db.DatabaseName.Trim();

          break;
        }
      }

      // There should always be an instance name.  If the instance name is null or empty
      // check the environment variable.  If there is no value there, then null won't work...
      if (string.IsNullOrEmpty(instanceName))
      {
        instanceName = System.Environment.GetEnvironmentVariable("DB2INSTANCE");
      }

      // Can still be null when there is no match and DB2INSTANCE is not set.
      return instanceName;
    }

    public bool UOWSwitchOn
    {
      get
      {
        // Each switch property tests one bit of the value returned by GetMonitorSwitches; for
        // example, 5 means the UOW and Table switches are on.
        return ((m_monSwitches & 1) != 0);
      }
    }

    public bool StatementSwitchOn
    {
      get
      {
        return ((m_monSwitches & 2) != 0);
      }
    }

    public bool TableSwitchOn
    {
      get
      {
        return ((m_monSwitches & 4) != 0);
      }
    }

    public bool BufferpoolSwitchOn
    {
      get
      {
        return ((m_monSwitches & 8) != 0);
      }
    }

    public bool LockSwitchOn
    {
      get
      {
        return ((m_monSwitches & 16) != 0);
      }
    }

    public bool SortSwitchOn
    {
      get
      {
        return ((m_monSwitches & 32) != 0);
      }
    }

    public bool TimestampSwitchOn
    {
      get
      {
        return ((m_monSwitches & 64) != 0);
      }
    }

    #region IDisposable Members

    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_api != null)
        {
          // Reattaches to the context first, because the constructor and every snapshot call leave
          // it detached.
          m_api.AttachToContext();
          m_api.Detach();
          m_api = null;
        }
      }
    }

    public void Dispose()
    {
      Dispose(true);
    }


    #endregion

    protected AdminApi m_api;
    protected string m_currentDatabase;
    private ushort m_monSwitches;
  }
}
