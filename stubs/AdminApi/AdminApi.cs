// Stand-in for the DB2 admin API (Quest.Data.DB2.Admin.AdminApi): the members that src/ calls,
// answered from the stand-in instance (DB2StandIn.Instance). Calls with an SQLCA report errors in
// it, the DB2 way; calls without one throw AdminApiException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DB2StandIn;

namespace Quest.Data.DB2.Admin
{
    public class AdminApi : IDisposable
    {
        private static readonly HashSet<IntPtr> s_contexts = new HashSet<IntPtr>();
        private static int s_lastContext;
        private static bool s_contextType;

        private readonly Instance m_instance = Instance.Current;
        private bool m_attached;
        private bool m_inContext = true;
        private DatabaseData m_database;
        private ushort m_node;
        private int m_scan;
        private List<NodeDirectoryScanData> m_nodeScan;
        private List<DatabaseDirectoryScanData> m_directoryScan;
        private List<Tablespace> m_tablespaces;
        private List<TablespaceContainerData> m_containers;

        public AdminApi()
        {
            m_node = m_instance.Partitions.FirstOrDefault();
        }

        private static void Run(SqlCommunicationArea sqlca, Action call)
        {
            sqlca.ReturnCode = 0;
            sqlca.Message = null;
            try
            {
                call();
            }
            catch (AdminApiException e)
            {
                sqlca.ReturnCode = e.ErrorCode;
                sqlca.Message = e.Message;
            }
        }

        private static void Warn(SqlCommunicationArea sqlca, int sqlcode)
        {
            sqlca.ReturnCode = sqlcode;
            sqlca.Message = Sql.Message(sqlcode);
        }

        private void RequireAttachment()
        {
            if (!m_attached || !m_inContext)
                throw Sql.Error(-1427);
        }

        private void RequireConnection()
        {
            if (m_database == null)
                throw Sql.Error(-1024);
        }

        /// <summary>Copies the properties that the filter passes from one record to another of its type.</summary>
        private static void Copy(object from, object to, Func<string, bool> filter)
        {
            foreach (PropertyInfo property in from.GetType().GetProperties().Where(p => filter(p.Name)))
                property.SetValue(to, property.GetValue(from, null), null);
        }

        public void CheckSQLCAErrorMessage(SqlCommunicationArea sqlca)
        {
            if (sqlca.ReturnCode < 0)
                throw new AdminApiException(sqlca.Message, sqlca.ReturnCode);
        }

        #region Application contexts

        public void SetApplicationContextType()
        {
            s_contextType = true;
        }

        /// <summary>
        /// Here a context is the next number from a static counter (1, 2, 3 and so on), kept in a
        /// static set, and creation fails with SQL1441N reason 1 unless SetApplicationContextType
        /// ran first; in DB2 a context is a pointer to storage that the client library allocates.
        /// </summary>
        public void CreateAndAttachToApplicationContext(ref IntPtr context, SqlCommunicationArea sqlca)
        {
            IntPtr created = IntPtr.Zero;
            Run(sqlca, () =>
            {
                if (!s_contextType)
                    throw Sql.Error(-1441, 1);
                lock (s_contexts)
                {
                    created = new IntPtr(++s_lastContext);
                    s_contexts.Add(created);
                }
                m_inContext = true;
            });
            context = created;
        }

        public void DetachAndDestroyApplicationContext(IntPtr context, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                lock (s_contexts)
                {
                    if (!s_contexts.Remove(context))
                        throw Sql.Error(-1442);
                }
            });
        }

        public void AttachToContext()
        {
            m_inContext = true;
        }

        public void DetachFromContext()
        {
            m_inContext = false;
        }

        #endregion

        #region Attachment, connection and partition

        /// <summary>
        /// This stub only checks the name and credentials against the loaded instance data and sets
        /// two flags; in DB2, attaching opens a session with that instance.
        /// </summary>
        public void Attach(string instance, string userName, string password)
        {
            m_instance.CheckNode(instance);
            m_instance.CheckUser(userName, password);
            m_attached = true;
            m_inContext = true;
        }

        public void Detach()
        {
            m_attached = false;
        }

        /// <summary>
        /// Only the alias and credentials are checked, and the database is remembered; DB2 opens a
        /// connection to the database at this point.
        /// </summary>
        public void Connect(string databaseAlias, string userName, string password)
        {
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            m_instance.CheckUser(userName, password);
            m_database = database;
        }

        public void Disconnect()
        {
            m_database = null;
        }

        public void SetNode(ushort node, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                if (!m_instance.Partitions.Contains(node))
                    throw Sql.Error(-6031, 0);
                m_node = node;
            });
        }

        public void ResetNode(ushort node, SqlCommunicationArea sqlca)
        {
            SetNode(node, sqlca);
        }

        public void Dispose()
        {
            m_attached = false;
            m_database = null;
        }

        #endregion

        #region Directories

        public string GetDatabaseCodeset(string databaseAlias)
        {
            return m_instance.DatabaseOf(databaseAlias).Codeset;
        }

        public void OpenNodeDirectoryScan(ref int numEntries, bool includeLDAP, SqlCommunicationArea sqlca)
        {
            m_nodeScan = m_instance.Nodes.Where(n => includeLDAP || n.CatalogNodeType != 36).ToList();
            int count = m_nodeScan.Count;
            Run(sqlca, () =>
            {
                if (count == 0)
                    throw Sql.Error(-1027);
            });
            numEntries = count;
            m_scan = 0;
        }

        public NodeDirectoryScanData GetNextNodeDirectoryEntry()
        {
            return m_scan < m_nodeScan.Count ? m_nodeScan[m_scan++] : null;
        }

        public void CloseNodeDirectoryScan()
        {
            m_scan = 0;
        }

        public void OpenDirectoryScan(string path, ref int numEntries, bool includeLDAP, SqlCommunicationArea sqlca)
        {
            m_directoryScan = m_instance.Directory.Where(d => includeLDAP || d.EntryType != 52).ToList();
            int count = m_directoryScan.Count;
            Run(sqlca, () =>
            {
                if (count == 0)
                    Warn(sqlca, 1057);
            });
            numEntries = count;
            m_scan = 0;
        }

        public DatabaseDirectoryScanData GetNextDatabaseDirectoryEntry()
        {
            return m_scan < m_directoryScan.Count ? m_directoryScan[m_scan++] : null;
        }

        public void CloseDirectoryScan()
        {
            m_scan = 0;
        }

        public void OpenDcsScan(ref int numEntries, SqlCommunicationArea sqlca)
        {
            int count = m_instance.Dcs.Count;
            Run(sqlca, () =>
            {
                if (count == 0)
                    Warn(sqlca, 1312);
            });
            numEntries = count;
        }

        public void GetDcsDirectoryEntries(ref int numEntries, DcsDirectoryScanData[] entries, SqlCommunicationArea sqlca)
        {
            int count = Math.Min(Math.Min(numEntries, entries.Length), m_instance.Dcs.Count);
            Run(sqlca, () =>
            {
                for (int i = 0; i < count; i++)
                    entries[i] = m_instance.Dcs[i];
            });
            numEntries = count;
        }

        public void CloseDcsScan(SqlCommunicationArea sqlca)
        {
            Run(sqlca, () => { });
        }

        #endregion

        #region Tablespaces

        public void OpenTableSpaceQuery(ref int numTablespaces, SqlCommunicationArea sqlca)
        {
            int count = 0;
            Run(sqlca, () =>
            {
                RequireConnection();
                m_tablespaces = m_database.Tablespaces.ToList();
                count = m_tablespaces.Count;
            });
            numTablespaces = count;
        }

        public void FetchTableSpaceQuery(TablespaceData tablespace, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                RequireConnection();
                if (m_tablespaces == null || m_tablespaces.Count == 0)
                {
                    Warn(sqlca, 100);
                    return;
                }
                Tablespace next = m_tablespaces[0];
                m_tablespaces.RemoveAt(0);
                Copy(next.Data, tablespace, name => !name.StartsWith("Stat"));
                tablespace.NumberOfContainers = (uint)next.Containers.Count(c => c.Partition == m_node);
            });
        }

        public void GetTableSpaceStatistics(TablespaceData tablespace, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                RequireConnection();
                Tablespace found = m_database.Tablespaces.FirstOrDefault(t => t.Data.InternalPoolID == tablespace.InternalPoolID);
                if (found == null)
                    Warn(sqlca, 100);
                else
                    Copy(found.Data, tablespace, name => name.StartsWith("Stat"));
            });
        }

        public void CloseTableSpaceQuery(SqlCommunicationArea sqlca)
        {
            Run(sqlca, () => m_tablespaces = null);
        }

        /// <summary>The containers of the tablespace on the current partition.</summary>
        public void OpenTablespaceContainerQuery(uint poolID, ref uint numContainers, SqlCommunicationArea sqlca)
        {
            uint count = 0;
            Run(sqlca, () =>
            {
                RequireConnection();
                m_containers = m_database.Tablespaces.Where(t => t.Data.InternalPoolID == poolID)
                    .SelectMany(t => t.Containers).Where(c => c.Partition == m_node).Select(c => c.Data).ToList();
                count = (uint)m_containers.Count;
            });
            numContainers = count;
        }

        public void FetchTablespaceContainerQuery(TablespaceContainerData container, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                RequireConnection();
                if (m_containers == null || m_containers.Count == 0)
                {
                    Warn(sqlca, 100);
                    return;
                }
                Copy(m_containers[0], container, name => true);
                m_containers.RemoveAt(0);
            });
        }

        public void CloseTablespaceContainerQuery(SqlCommunicationArea sqlca)
        {
            Run(sqlca, () => m_containers = null);
        }

        #endregion

        #region Select

        /// <summary>
        /// Answers a select from the rows of the source it names (for SNAPSHOT_CONTAINER, the
        /// database's containers on the current partition), keeping the rows that meet its
        /// COLUMN = 'literal' conditions, with the columns of its WITH list, else of its select list.
        /// </summary>
        public string ExecuteSelect(string databaseAlias, string userName, string password, string sql)
        {
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            m_instance.CheckUser(userName, password);

            // Unlike DB2, which evaluates the whole statement, this stub uses only the first name
            // after FROM, every COLUMN = 'literal' test wherever it appears (each one narrows the
            // rows) and the column names. Other predicates, joins, ordering and expressions have
            // no effect.
            Match source = Regex.Match(sql, @"\bfrom\s+(?:table\s*\(\s*)?([\w.]+)", RegexOptions.IgnoreCase);
            IEnumerable<Dictionary<string, string>> rows;
            if (Instance.Same(source.Groups[1].Value, "SNAPSHOT_CONTAINER"))
            {
                rows = database.Tablespaces.SelectMany(t => t.Containers.Where(c => c.Partition == m_node).Select(c =>
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "TABLESPACE_NAME", t.Data.Name }, { "CONTAINER_NAME", c.Data.ContainerName },
                        { "CONTAINER_ID", c.Data.ContainerID.ToString() }, { "CONTAINER_TYPE", c.Data.ContainerType.ToString() },
                        { "TOTAL_PAGES", c.Data.TotalPages.ToString() }, { "USABLE_PAGES", c.Data.UseablePages.ToString() },
                        { "ACCESSIBLE", c.Data.OK.ToString() }, { "STRIPE_SET", c.StripeSet.ToString() },
                        { "DBPARTITIONNUM", c.Partition.ToString() },
                    })).ToList();
            }
            else
            {
                rows = database.Rows.Where(r => Instance.Same(r.Key, source.Groups[1].Value)).Select(r => r.Value).ToList();
                if (!rows.Any())
                    throw Sql.Error(-204, source.Groups[1].Value);
            }

            foreach (Match condition in Regex.Matches(sql, @"([\w.]+)\s*=\s*'((?:[^']|'')*)'"))
            {
                string column = condition.Groups[1].Value.Split('.').Last();
                string value = condition.Groups[2].Value.Replace("''", "'");
                rows = rows.Where(r => r.ContainsKey(column) && r[column] == value).ToList();
            }

            Match with = Regex.Match(sql, @"^\s*with\s+\w+\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
            string selectList = with.Success ? with.Groups[1].Value
                : Regex.Match(sql, @"^\s*select\s+(.*?)\s+from\s", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            List<string> columns = Regex.Split(selectList, @",(?![^(]*\))")
                .Select(item => Regex.Match(item, @"(\w+|\*)\W*$").Groups[1].Value).ToList();
            if (columns.SequenceEqual(new[] { "*" }))
                columns = rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            return new XElement("ResultSet", new XElement("DataRows", rows.Select(r => new XElement("Row",
                columns.Select(c => new XElement("Value", r.ContainsKey(c) ? r[c] : "NULL")))))).ToString();
        }

        #endregion

        #region Configuration

        private static XElement Parameters(IEnumerable<ConfigurationParameter> parameters)
        {
            return new XElement("LogicalGrouping", parameters.Select(p => Instance.Write("Data", p)));
        }

        private static ConfigurationParameter Find(List<ConfigurationParameter> parameters, string name, uint token)
        {
            ConfigurationParameter found = parameters.FirstOrDefault(p =>
                string.IsNullOrEmpty(name) ? p.Token == token.ToString() : Instance.Same(p.Name, name));
            if (found == null)
                throw Sql.Error(-5121, string.IsNullOrEmpty(name) ? token.ToString() : name);
            return found;
        }

        /// <summary>A delayed change sets the delayed value only; an immediate one sets both.</summary>
        private static void Set(List<ConfigurationParameter> parameters, ConfigurationParameterSetInfo[] changes)
        {
            List<ConfigurationParameter> targets = changes.Select(c => Find(parameters, c.ParamName, c.ParamToken)).ToList();
            for (int i = 0; i < changes.Length; i++)
            {
                ConfigurationParameter target = targets[i];
                target.DelayedValue = changes[i].ParamValue;
                if (target.DelayedFlags != null && changes[i].ParamFlags != null)
                    target.DelayedFlags = changes[i].ParamFlags;
                if (!changes[i].ParamDelayed)
                {
                    target.CurrentValue = changes[i].ParamValue;
                    if (target.CurrentFlags != null && changes[i].ParamFlags != null)
                        target.CurrentFlags = changes[i].ParamFlags;
                }
            }
        }

        public string GetDBParameterList(string databaseAlias, string userName, string password, Array version)
        {
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            m_instance.CheckUser(userName, password);
            return Parameters(database.Configuration).ToString();
        }

        public string GetDBParameter(string databaseAlias, string userName, string password, Array version, string parameter)
        {
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            m_instance.CheckUser(userName, password);
            return Parameters(new[] { Find(database.Configuration, parameter, 0) }).ToString();
        }

        public string GetDBMParameterList(Array version)
        {
            RequireAttachment();
            return Parameters(m_instance.Configuration).ToString();
        }

        public string GetDBMParameter(Array version, string parameter)
        {
            RequireAttachment();
            return Parameters(new[] { Find(m_instance.Configuration, parameter, 0) }).ToString();
        }

        public void SetDBParameters(string databaseAlias, string userName, string password, Array version, ConfigurationParameterSetInfo[] parameters)
        {
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            m_instance.CheckUser(userName, password);
            Set(database.Configuration, parameters);
        }

        public void SetDBMParameters(Array version, ConfigurationParameterSetInfo[] parameters)
        {
            RequireAttachment();
            Set(m_instance.Configuration, parameters);
        }

        #endregion

        #region Monitor and control

        public ushort GetMonitorSwitches()
        {
            RequireAttachment();
            return m_instance.MonitorSwitches;
        }

        public string GetDatabaseSnapshot(string databaseAlias)
        {
            RequireAttachment();
            DatabaseData database = m_instance.DatabaseOf(databaseAlias);
            return new XElement("DatabaseSnapshot",
                new XAttribute("InputDatabaseAlias", databaseAlias),
                new XAttribute("DatabaseName", database.Name),
                new XAttribute("Codeset", database.Codeset ?? ""),
                new XAttribute("Territory", database.Territory ?? ""),
                new XAttribute("Status", m_instance.Quiesced ? "Quiesced" : "Active"),
                new XAttribute("ApplicationsConnected", m_instance.Applications.Count(a => Instance.Same(a.DatabaseName, database.Name))),
                new XAttribute("Tablespaces", database.Tablespaces.Count),
                new XAttribute("Partitions", m_instance.Partitions.Count)).ToString();
        }

        public string GetApplicationSnapshot()
        {
            RequireAttachment();
            return new XElement("ApplicationSnapshot", m_instance.Applications.Select(a => Instance.Write("Application", a))).ToString();
        }

        /// <summary>
        /// Matching applications are removed from the list at once, whereas DB2 carries out a force
        /// asynchronously.
        /// </summary>
        public void ForceApplication(uint[] agentIds, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                RequireAttachment();
                m_instance.Applications.RemoveAll(a => agentIds.Contains(a.AgentId));
            });
        }

        /// <summary>With force, the applications of every user but the allowed user or group end.</summary>
        public void QUiesceInstance(string instance, bool immediate, bool force, int timeout, string allowUser, string allowGroup, SqlCommunicationArea sqlca)
        {
            // The instance, immediate and timeout arguments are ignored here; in DB2 they name the
            // instance and decide whether the quiesce waits for units of work to finish.
            Run(sqlca, () =>
            {
                RequireAttachment();
                m_instance.Quiesced = true;
                if (force)
                    m_instance.Applications.RemoveAll(a => !(allowUser != null && Instance.Same(a.AuthorizationId, allowUser))
                        && !(allowGroup != null && Instance.Same(m_instance.GroupOf(a.AuthorizationId), allowGroup)));
            });
        }

        /// <summary>Sets the priority of a utility on the partition, in the utility view's rows.</summary>
        public void SetUtilImpact(int utilityId, int priority, ushort partition, SqlCommunicationArea sqlca)
        {
            Run(sqlca, () =>
            {
                RequireAttachment();
                Dictionary<string, string> utility = m_instance.Databases.SelectMany(d => d.Rows)
                    .Where(r => r.Value.ContainsKey("UTILITY_ID") && r.Value["UTILITY_ID"] == utilityId.ToString()
                        && r.Value.ContainsKey("DBPARTITIONNUM") && r.Value["DBPARTITIONNUM"] == partition.ToString())
                    .Select(r => r.Value).FirstOrDefault();
                if (utility == null)
                    throw Sql.Error(-1153, utilityId);
                utility["UTILITY_PRIORITY"] = priority.ToString();
            });
        }

        #endregion
    }
}
