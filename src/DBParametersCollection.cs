/*
 * Loads DB2 configuration parameters, either for a database or, when isDBM is set, for the
 * instance that holds it. They are stored in a list sorted by name. Each constructor stores its
 * arguments and then calls a loader. The loader attaches an AdminApi to the instance found by
 * getInstance, optionally switches to another node, fetches the parameters as XML and detaches in
 * finally. addParametersToCollection parses that XML into ConfigParameter objects keyed by name.
 * The static SetDBParameter and SetDBMParameter write the values gathered in a
 * SetConfigurationParametersCollection. Most paths rethrow AdminApiException as DatabaseException.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using Quest.Toad.Db;
using Quest.Toad.Util;
using Quest.Toad.Exceptions;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  /// <summary>
  /// ICollection over m_DBParametersList; enumerating or copying yields DictionaryEntry pairs of
  /// name and ConfigParameter in name order, not bare ConfigParameter objects.
  /// </summary>
  [Serializable]
  public sealed class DBParametersCollection: ICollection
  {
    /// <summary>
    /// InitAdminApi.Init runs before the type is first used; DatabasesCollection's static
    /// constructor makes the same call.
    /// </summary>
    static DBParametersCollection()
    {
      InitAdminApi.Init();
    }

    /// <summary>
    /// Collects parameter changes in insertion order for the static Set methods; nothing is checked
    /// or deduplicated, so the same name may be added more than once.
    /// </summary>
    public sealed class SetConfigurationParametersCollection
    {
      public SetConfigurationParametersCollection()
      {
        m_parameters = new List<ConfigurationParameterSetInfo>();
      }

      public void addSetConfigurationParameter(string name, uint token, string value, string flags, bool isDelayed)
      {
        ConfigurationParameterSetInfo parameterInfo = new ConfigurationParameterSetInfo();

        parameterInfo.ParamName = name;
        parameterInfo.ParamToken = token;
        parameterInfo.ParamValue = value;
        parameterInfo.ParamFlags = flags;
        parameterInfo.ParamDelayed = isDelayed;

        m_parameters.Add(parameterInfo);
      }

      public ConfigurationParameterSetInfo[] Parameters
      {
        get
        {
          // ToArray returns a new array on each read, so changing that array does not add or
          // remove stored entries.
          return m_parameters.ToArray();
        }
      }

      private List<ConfigurationParameterSetInfo> m_parameters;
    }
    
    #region Instance based (Non-public) parameter listing...

    private void addConfigParameter(ConfigParameter dbconfigparam)
    {
      // The first parameter with a given name wins and later ones are dropped silently. A missing
      // Name attribute gives an empty-string key, which is kept like any other.
      if (!m_DBParametersList.ContainsKey(dbconfigparam.Name))
      {
        m_DBParametersList.Add(dbconfigparam.Name, dbconfigparam);
      }
    }

    private void getDBParameters(string databaseAlias, string userName, string password, int node, int catalogNode, Array version)
    {
      getDBParameters(databaseAlias, userName, password, false, node, catalogNode, version);
    }

    /// <summary>
    /// Passing -1 for node and catalogNode means no node switch, because the main overload only
    /// switches when both are zero or more.
    /// </summary>
    private void getDBParameters(string databaseAlias, string userName, string password, Array version)
    {
      getDBParameters(databaseAlias, userName, password, false, -1, -1, version);
    }

    private void getDBParameters(string databaseAlias, string userName, string password, bool isDBM, Array version)
    {
      getDBParameters(databaseAlias, userName, password, isDBM, -1, -1, version);
    }

    /// <summary>
    /// Main loader. The instance name comes from getInstance and is null when no cataloged alias
    /// matches databaseAlias.
    /// </summary>
    private void getDBParameters(string databaseAlias, string userName, string password, bool isDBM, int node, int catalogNode, Array version)
    {
      string snapShotXML = string.Empty;
      string instance = getInstance(databaseAlias);

      // Instance parameters need only the attachment, with no database alias and no node switch.
      if (isDBM)
      {
        using (AdminApi adminApi = new AdminApi())
        {
          try
          {
            // We attach to the instance...
            adminApi.Attach(instance, userName, password);

            // Get the snapshot...
            snapShotXML = adminApi.GetDBMParameterList(version);
          }
          catch (AdminApiException ex)
          {
            throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
          }
          finally
          {
            // Detach runs even when Attach threw, and it runs before the using block disposes the
            // AdminApi.
            adminApi.Detach();
          }
        }
      }
      else
      {
        SqlCommunicationArea SQLCA = new SqlCommunicationArea();

        using (AdminApi adminApi = new AdminApi())
        {
          try
          {
            // We attach to the instance...
            adminApi.Attach(instance, userName, password);

            // Both numbers must be zero or more. For example, node 2 with catalogNode 0 switches
            // to node 2 for the read and back to node 0 in finally. The values are cast to ushort,
            // so this check is what keeps negatives out.
            if (node >= 0 && catalogNode >= 0)
            {
              adminApi.SetNode((ushort)node, SQLCA);
              adminApi.CheckSQLCAErrorMessage(SQLCA);
            }

            snapShotXML = adminApi.GetDBParameterList(databaseAlias, userName, password, version);
          }
          catch (AdminApiException ex)
          {
            throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
          }
          finally
          {
            // This repeats the test made before the read, so a reset only follows a switch that
            // was attempted.
            if (node >= 0 && catalogNode >= 0)
            {
              adminApi.ResetNode((ushort)catalogNode, SQLCA);
              adminApi.CheckSQLCAErrorMessage(SQLCA);
            }

            adminApi.Detach();
          }
        }
      }

      // Parsing runs only after the API has been detached and disposed, so no attachment is held
      // while the XML is read.
      addParametersToCollection(snapShotXML, isDBM);
    }

    /// <summary>
    /// Subset loader: each requested name gets its own GetDBParameter call, and each result is
    /// merged right away. An empty array fetches nothing but still attaches, switches the node if
    /// asked, and detaches.
    /// </summary>
    private void getDBParameters(string databaseAlias, string userName, string password, Array version, string[] parameters, int node, int catalogNode)
    {
      string snapShotXML = string.Empty;
      SqlCommunicationArea SQLCA = new SqlCommunicationArea();
      string instance = getInstance(databaseAlias);

      using (AdminApi adminApi = new AdminApi())
      {
        try
        {
          adminApi.Attach(instance, userName, password);

          if (node >= 0 && catalogNode >= 0)
          {
            adminApi.SetNode((ushort)node, SQLCA);
            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }

          foreach (string parameter in parameters)
          {
            snapShotXML = adminApi.GetDBParameter(databaseAlias, userName, password, version, parameter);
            addParametersToCollection(snapShotXML, false);
          }
        }
        catch (AdminApiException ex)
        {
          throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
        }
        finally
        {
          if (node >= 0 && catalogNode >= 0)
          {
            adminApi.ResetNode((ushort)catalogNode, SQLCA);
            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }

          adminApi.Detach();
        }
      }
    }

    /// <summary>
    /// Instance counterpart of the subset loader; it makes no node switch, so node values given to
    /// the constructor are ignored when isDBM is true.
    /// </summary>
    private void getDBMParameters(string databaseAlias, string userName, string password, Array version, string[] parameters)
    {
      string snapShotXML = string.Empty;
      string instance = getInstance(databaseAlias);

      using (AdminApi adminApi = new AdminApi())
      {
        try
        {
          adminApi.Attach(instance, userName, password);

          foreach (string parameter in parameters)
          {
            snapShotXML = adminApi.GetDBMParameter(version, parameter);
            addParametersToCollection(snapShotXML, true);
          }
        }
        catch (AdminApiException ex)
        {
          throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
        }
        finally
        {
          adminApi.Detach();
        }
      }
    }

    private void addParametersToCollection(string snapShotXML, bool isDBM)
    {
      XmlDocument doc = new System.Xml.XmlDocument();
      // With no resolver, LoadXml fetches no external DTDs or entities.
      doc.XmlResolver = null;

      doc.LoadXml(snapShotXML);

      // Only Data elements directly under a LogicalGrouping root are read; for example
      // <LogicalGrouping><Data Name="x"/></LogicalGrouping> yields one parameter named x, with
      // every other value empty.
      XmlNodeList snapList = doc.SelectNodes("/LogicalGrouping/Data");

      ConfigParameter configParam;

      foreach (XmlElement element in snapList)
      {
        // No ConfigurationParameter source is passed; every value comes from attributes, and
        // GetAttribute returns an empty string for an absent one.
        configParam = new ConfigParameter(null);

        configParam.Name = element.GetAttribute("Name");
        configParam.Token = element.GetAttribute("Token");
        configParam.CurrentValue = element.GetAttribute("CurrentValue");
        configParam.DelayedValue = element.GetAttribute("DelayedValue");
        configParam.DefaultValue = element.GetAttribute("DefaultValue");
        configParam.Modifiable = element.GetAttribute("Modifiable");

        if (element.HasAttribute("CurrentFlags"))
        {
          configParam.CurrentFlags = element.GetAttribute("CurrentFlags");
        }
        if (element.HasAttribute("DelayedFlags"))
        {
          configParam.DelayedFlags = element.GetAttribute("DelayedFlags");
        }
        if (element.HasAttribute("DefaultFlags"))
        {
          configParam.DefaultFlags = element.GetAttribute("DefaultFlags");
        }

        addConfigParameter(configParam);
      }
    }

    /// <summary>
    /// Returns the trimmed NodeName of the first entry whose trimmed alias equals databaseName
    /// exactly. DB2INSTANCE is read only when a matching entry has an empty node name; with no
    /// match the result is null. BaseMonitor falls back to DB2INSTANCE in both cases.
    /// </summary>
    public static string getInstance(string databaseName)
    {
      // Get the instance NodeName that holds the requested database...
      DB2NodeCollection adminNode = new DB2NodeCollection(true, true);
      DatabasesCollection dbscoll = adminNode.Databases;

      string instanceName = null; // May stay null (for a remote db2 instance, for example)...
      foreach (System.Collections.DictionaryEntry de in dbscoll)
      {
        Database db = de.Value as Database;

        if (db.AliasName.Trim() == databaseName)
        {
          instanceName = db.NodeName.Trim();

          // There should always be an instance name.  If the instance name is null or empty
          // check the environment variable.  If there is no value there, then null won't work...
          if (string.IsNullOrEmpty(instanceName))
          {
            instanceName = System.Environment.GetEnvironmentVariable("DB2INSTANCE");
          }

          break;
        }
      }

      return instanceName;
    }

    /// <summary>
    /// Resolves an alias to its database name. For example, alias PAYA over database PAY returns
    /// PAY, and PAY itself also returns PAY. That is because an entry counts only when its alias
    /// matches and its database name differs; otherwise the input comes back unchanged.
    /// </summary>
    public static string getDatabaseName(string databaseNameOrAlias)
    {
      string dbname = databaseNameOrAlias; // May stay the same; could also be an alias...
      DB2NodeCollection adminNode = new DB2NodeCollection(true, true);
      DatabasesCollection dbscoll = adminNode.Databases;

      foreach (System.Collections.DictionaryEntry de in dbscoll)
      {
        Database db = de.Value as Database;

        if (db.AliasName.Trim() == databaseNameOrAlias && db.DatabaseName.Trim() != databaseNameOrAlias)
        {
          dbname = db.DatabaseName.Trim();
          break;
        }
      }

      return dbname;
    }

    #endregion

    #region Object based (static) setting of parameters...

    /// <summary>
    /// Creates a fresh application context instead of attaching to a named instance, writes the
    /// collected values, then destroys the context. AdminApiException is not wrapped here and
    /// reaches the caller as it is.
    /// </summary>
    public static void SetDBParameter(string databaseName, string userName, string password, Array version, SetConfigurationParametersCollection setParametersCollection, int node, int catalogNode)
    {
      IntPtr applicationContext = IntPtr.Zero;
      SqlCommunicationArea SQLCA = new SqlCommunicationArea();

      using (AdminApi adminApi = new AdminApi())
      {
        try
        {
          // applicationContext receives the handle that DetachAndDestroyApplicationContext
          // releases in the finally block below.
          adminApi.CreateAndAttachToApplicationContext(ref applicationContext, SQLCA);

          adminApi.CheckSQLCAErrorMessage(SQLCA);

          if (node >= 0 && catalogNode >= 0)
          {
            adminApi.SetNode((ushort)node, SQLCA);

            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }

          adminApi.SetDBParameters(databaseName, userName, password, version, setParametersCollection.Parameters);
        }
        finally
        {
          // The nested try/finally ensures the context is detached and destroyed even if resetting
          // the node throws.
          try
          {
            if (node >= 0 && catalogNode >= 0)
            {
              adminApi.ResetNode((ushort)catalogNode, SQLCA);

              adminApi.CheckSQLCAErrorMessage(SQLCA);
            }
          }
          finally
          {
            adminApi.DetachAndDestroyApplicationContext(applicationContext, SQLCA);

            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }
        }
      }
    }

    /// <summary>
    /// Instance-level write; the instance is resolved from the alias before the AdminApi is
    /// created.
    /// </summary>
    public static void SetDBMParameter(string databaseName, string userName, string password, Array version, SetConfigurationParametersCollection setParametersCollection, int node, int catalogNode)
    {
      string instance = getInstance(databaseName);
      SqlCommunicationArea SQLCA = new SqlCommunicationArea();

      using (AdminApi adminApi = new AdminApi())
      {
        try
        {
          // Here the node switch happens before Attach, while the loaders attach first and switch
          // afterwards.
          if (node >= 0 && catalogNode >= 0)
          {
            adminApi.SetNode((ushort)node, SQLCA);

            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }

          adminApi.Attach(instance, userName, password);

          adminApi.SetDBMParameters(version, setParametersCollection.Parameters);
        }
        catch (AdminApiException ex)
        {
          throw new Toad.Exceptions.DatabaseException(ex.Message, ex.ErrorCode, Global.CurrentConnection, ex.InnerException);
        }
        finally
        {
          if (node >= 0 && catalogNode >= 0)
          {
            adminApi.ResetNode((ushort)catalogNode, SQLCA);

            adminApi.CheckSQLCAErrorMessage(SQLCA);
          }

          adminApi.Detach();
        }
      }
    }

    #endregion

    public DBParametersCollection(string databaseName, string userName, string password, bool isDBM, int node, int catalogNode, Array version)
    {
      // The invariant-culture comparer keeps the name order the same under any current culture;
      // 200 is only the initial capacity.
      m_DBParametersList = new SortedList(System.Collections.Comparer.DefaultInvariant, 200);
      m_databaseName = databaseName;
      m_userName = userName;
      m_password = password;
      m_isDBM = isDBM;
      // The clone keeps Refresh working from the values given now, even if the caller later
      // replaces elements of its own array. A null version throws NullReferenceException here
      // before anything loads.
      m_version = (Array)version.Clone();

      getDBParameters(databaseName, userName, password, isDBM, node, catalogNode, version);
    }

    public DBParametersCollection(string databaseName, string userName, string password, bool isDBM, Array version)
    {
      m_DBParametersList = new SortedList(System.Collections.Comparer.DefaultInvariant, 200);
      m_databaseName = databaseName;
      m_userName = userName;
      m_password = password;
      m_isDBM = isDBM;
      m_version = (Array)version.Clone();

      getDBParameters(databaseName, userName, password, isDBM, version);
    }

    public DBParametersCollection(string databaseName, string userName, string password, Array version)
    {
      m_DBParametersList = new SortedList(System.Collections.Comparer.DefaultInvariant, 200);
      m_databaseName = databaseName;
      m_userName = userName;
      m_password = password;
      m_version = (Array)version.Clone();

      getDBParameters(databaseName, userName, password, version);
    }

    /// <summary>
    /// Loads only the named parameters; node and catalogNode are used only when isDBM is false.
    /// </summary>
    public DBParametersCollection(string databaseName, string userName, string password, Array version, string[] parameters, bool isDBM, int node, int catalogNode)
    {
      m_DBParametersList = new SortedList(System.Collections.Comparer.DefaultInvariant, 200);
      m_databaseName = databaseName;
      m_userName = userName;
      m_password = password;
      m_isDBM = isDBM;

      if (isDBM)
        getDBMParameters(databaseName, userName, password, version, parameters);
      else
        getDBParameters(databaseName, userName, password, version, parameters, node, catalogNode);
    }

    /// <summary>
    /// Reloads the full list of the same kind (database or instance) on the default node, whichever
    /// constructor, node or parameter subset was used first.
    /// </summary>
    public void Refresh()
    {
      m_DBParametersList.Clear();
      getDBParameters(m_databaseName, m_userName, m_password, m_isDBM, m_version);
    }

    public bool IsSynchronized
    {
      get
      {
        return m_DBParametersList.IsSynchronized;
      }
    }

    /// <summary>
    /// Exact-name lookup under the invariant comparer: an unknown name returns null and a null name
    /// throws ArgumentNullException.
    /// </summary>
    public ConfigParameter this[string name]
    {
      get
      {
        return (ConfigParameter)m_DBParametersList[name];
      }
    }

    public int Count
    {
      get
      {
        return m_DBParametersList.Count;
      }
    }

    public void CopyTo(Array array, int index)
    {
      m_DBParametersList.CopyTo(array, index);
    }

    public Object SyncRoot
    {
      get
      {
        return m_DBParametersList.SyncRoot;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return m_DBParametersList.GetEnumerator();
    }

    private SortedList m_DBParametersList;
    private string m_databaseName;
    private string m_userName;
    /// <summary>
    /// The credentials are kept because Refresh reloads with them.
    /// </summary>
    private string m_password;
    private Array m_version;
    private bool m_isDBM;
  }
}
