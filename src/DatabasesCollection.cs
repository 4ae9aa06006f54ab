/*
 * Collects the cataloged databases from a DB2 directory scan, keyed by alias name. The static
 * constructor calls InitAdminApi.Init before the type is first used. When the constructor is asked
 * to scan, getDatabases creates and attaches an application context, opens the scan and reads the
 * number of entries it reports. It then closes the scan and destroys the context, each inside its
 * own finally so cleanup runs in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Collections;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  [Serializable]
  public sealed class DatabasesCollection : ICollection
  {
    static DatabasesCollection()
    {
      InitAdminApi.Init();
    }

    public DatabasesCollection(bool openDatabasesScan, bool includeLDAP) 
    {
      m_DatabasesList = new HybridDictionary();

      if (openDatabasesScan)
      {
        getDatabases(includeLDAP);
      }
    }

    internal void addDatabaseEntry(Database database)
    {
      // HybridDictionary.Add throws on a duplicate or null alias; during a scan that exception
      // lands in the empty catch, which stops the read with the earlier entries kept.
      m_DatabasesList.Add(database.AliasName, database);
    }

    private void addDatabaseEntry(DatabaseDirectoryScanData node)
    {
      addDatabaseEntry(new Database(node));
    }

    private void getDatabases(bool includeLDAP)
    {
      AdminApi adminApi = new AdminApi();
      SqlCommunicationArea SQLCA = new SqlCommunicationArea();
      int numEntries = 0;
      IntPtr applicationContext = IntPtr.Zero;

      adminApi.CreateAndAttachToApplicationContext(ref applicationContext, SQLCA);
      try
      {
        adminApi.CheckSQLCAErrorMessage(SQLCA);

        adminApi.OpenDirectoryScan(null, ref numEntries, includeLDAP, SQLCA);
        try
        {
          try
          {
            DatabaseDirectoryScanData databaseDirectoryScanData;

            for (int i = 0; i < numEntries; i++)
            {
              databaseDirectoryScanData = adminApi.GetNextDatabaseDirectoryEntry();
              // Null entries are skipped but still count, so the loop runs exactly numEntries
              // times.
              if (databaseDirectoryScanData != null)
                addDatabaseEntry(databaseDirectoryScanData);
            }

            // A return code listed in m_LDAPErrors is let through so the databases already read
            // are kept; any other failure throws into the empty catch below, which keeps them too.
            if (!m_LDAPErrors.Contains(SQLCA.ReturnCode))
              adminApi.CheckSQLCAErrorMessage(SQLCA);
          }
          catch
          {
            //We catch this and do nothing because any subset of the 
            //cataloged databases can have issues.  We just want to
            //get what we can.
          }
        }
        finally
        {
          adminApi.CloseDirectoryScan();
        }
      }
      finally
      {
        // This runs even after a failed scan, and an error from destroying the context is still
        // checked and can escape the constructor.
        adminApi.DetachAndDestroyApplicationContext(applicationContext, SQLCA);
        adminApi.CheckSQLCAErrorMessage(SQLCA);
      }
    }

    public string AllProperty
    {
      get
      {
        StringBuilder sb = new StringBuilder();

        // Asterisk lines separate the database blocks, so an empty collection yields a single
        // separator line.
        sb.AppendLine("****************************************");

        Database database;

        foreach (DictionaryEntry de in m_DatabasesList)
        {
          database = de.Value as Database;

          sb.AppendLine(database.AllProperty);

          sb.AppendLine("****************************************");
        }

        return sb.ToString();
      }
    }

    public void Clear()
    {
      m_DatabasesList.Clear();
    }

    public bool IsSynchronized
    {
      get
      {
        return m_DatabasesList.IsSynchronized;
      }
    }

    public int Count
    {
      get
      {
        return m_DatabasesList.Count;
      }
    }

    public void CopyTo(Array array, int index)
    {
      m_DatabasesList.CopyTo(array, index);
    }

    public Object SyncRoot
    {
      get
      {
        return m_DatabasesList.SyncRoot;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return m_DatabasesList.GetEnumerator();
    }

    private static List<int> m_LDAPErrors = new List<int>(
      new int[] {
                  -3260, 
                  -3264,
                  -3265,
                  -3266,
                  -3267,
                  -3268,
                  -3269,
                  -3270,
                  -3271,
                  -3276,
                  -3279,
                  -3282,
                  -3285
        }
      );

    private HybridDictionary m_DatabasesList;
  }
}
