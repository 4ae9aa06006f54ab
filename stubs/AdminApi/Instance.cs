// Stand-in for a DB2 instance: the data that the admin API and the db2 CLP stand-ins answer from,
// read once per process from the XML file that DB2_INSTANCE_FILE names (else instance.xml beside
// this assembly); changes made through the API last for that process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Quest.Data.DB2.Admin;

namespace DB2StandIn
{
    public class User
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
    }

    public class Application
    {
        public uint AgentId { get; set; }
        public string AuthorizationId { get; set; }
        public string ApplicationName { get; set; }
        public string DatabaseName { get; set; }
        public string Status { get; set; }
    }

    public class Container
    {
        public ushort Partition { get; set; }
        public int StripeSet { get; set; }
        public TablespaceContainerData Data { get; set; }
    }

    public class Tablespace
    {
        public TablespaceData Data { get; set; }
        public List<Container> Containers { get; set; }
    }

    public class DatabaseData
    {
        public string Name { get; set; }
        public string Codeset { get; set; }
        public string Territory { get; set; }
        public List<Tablespace> Tablespaces { get; set; }
        public List<ConfigurationParameter> Configuration { get; set; }
        /// <summary>Rows of admin views and table functions, each under its source's name.</summary>
        public List<KeyValuePair<string, Dictionary<string, string>>> Rows { get; set; }
    }

    public class Instance
    {
        private static readonly object s_lock = new object();
        private static Instance s_current;

        public string Name { get; set; }
        public ushort MonitorSwitches { get; set; }
        public bool Quiesced { get; set; }
        public List<ushort> Partitions { get; set; }
        public List<User> Users { get; set; }
        public List<NodeDirectoryScanData> Nodes { get; set; }
        public List<DatabaseDirectoryScanData> Directory { get; set; }
        public List<DcsDirectoryScanData> Dcs { get; set; }
        public List<DatabaseData> Databases { get; set; }
        public List<ConfigurationParameter> Configuration { get; set; }
        public List<Application> Applications { get; set; }

        public static Instance Current
        {
            get
            {
                lock (s_lock)
                {
                    if (s_current == null)
                    {
                        string file = Environment.GetEnvironmentVariable("DB2_INSTANCE_FILE");
                        if (string.IsNullOrEmpty(file))
                            file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Instance).Assembly.CodeBase).LocalPath), "instance.xml");
                        s_current = Load(XElement.Load(file));
                    }
                    return s_current;
                }
            }
        }

        private static Instance Load(XElement root)
        {
            Instance instance = Read<Instance>(root);
            instance.Partitions = root.Elements("Partition").Select(e => (ushort)(int)e.Attribute("Number")).ToList();
            instance.Users = root.Elements("User").Select(Read<User>).ToList();
            instance.Nodes = root.Elements("Node").Select(Read<NodeDirectoryScanData>).Select(Blank).ToList();
            instance.Directory = root.Elements("DirectoryEntry").Select(Read<DatabaseDirectoryScanData>).Select(Blank).ToList();
            instance.Dcs = root.Elements("Dcs").Select(Read<DcsDirectoryScanData>).Select(Blank).ToList();
            instance.Configuration = root.Elements("Parameter").Select(Read<ConfigurationParameter>).ToList();
            instance.Applications = root.Elements("Application").Select(Read<Application>).ToList();
            instance.Databases = root.Elements("Database").Select(d =>
            {
                DatabaseData database = Read<DatabaseData>(d);
                database.Configuration = d.Elements("Parameter").Select(Read<ConfigurationParameter>).ToList();
                database.Rows = d.Elements("Row").Select(r => new KeyValuePair<string, Dictionary<string, string>>(
                    (string)r.Attribute("Source"),
                    r.Attributes().Where(a => a.Name != "Source").ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.OrdinalIgnoreCase))).ToList();
                database.Tablespaces = d.Elements("Tablespace").Select(t => new Tablespace
                {
                    Data = Read<TablespaceData>(t),
                    Containers = t.Elements("Container").Select(c =>
                    {
                        Container container = Read<Container>(c);
                        container.Data = Read<TablespaceContainerData>(c);
                        return container;
                    }).ToList()
                }).ToList();
                return database;
            }).ToList();
            return instance;
        }

        /// <summary>A new T whose properties take the values of the element's attributes of the same name.</summary>
        private static T Read<T>(XElement element) where T : new()
        {
            T item = new T();
            foreach (XAttribute attribute in element.Attributes())
            {
                PropertyInfo property = typeof(T).GetProperty(attribute.Name.LocalName);
                if (property != null)
                    property.SetValue(item, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture), null);
            }
            return item;
        }

        /// <summary>Directory entries, as DB2 gives them, hold blank text where the file gives none.</summary>
        private static T Blank<T>(T entry)
        {
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.GetValue(entry, null) == null))
                property.SetValue(entry, "", null);
            return entry;
        }

        /// <summary>An XML element whose attributes are the item's properties that have a value.</summary>
        public static XElement Write(string name, object item)
        {
            return new XElement(name, item.GetType().GetProperties()
                .Where(p => p.GetValue(item, null) != null)
                .Select(p => new XAttribute(p.Name, Convert.ToString(p.GetValue(item, null), CultureInfo.InvariantCulture))));
        }

        /// <summary>The instance itself, or a catalogued node; null or empty means the local instance.</summary>
        public void CheckNode(string node)
        {
            if (!string.IsNullOrEmpty(node) && !Same(node, Name) && !Nodes.Any(n => Same(n.NodeName, node)))
                throw Sql.Error(-1097);
        }

        /// <summary>No user means the caller's own credentials, as for a local attachment.</summary>
        public void CheckUser(string user, string password)
        {
            // Passwords are compared with the plain text in the instance file; DB2 instead hands
            // authentication to the operating system or a security plug-in.
            if (!string.IsNullOrEmpty(user) && !Users.Any(u => Same(u.Name, user) && u.Password == password))
                throw Sql.Error(-30082);
        }

        public DatabaseData DatabaseOf(string alias)
        {
            DatabaseDirectoryScanData entry = Directory.FirstOrDefault(d => Same(d.AliasName, alias));
            DatabaseData database = entry == null ? null : Databases.FirstOrDefault(d => Same(d.Name, entry.DatabaseName));
            if (database == null)
                throw Sql.Error(-1013, alias);
            return database;
        }

        public string GroupOf(string user)
        {
            User found = Users.FirstOrDefault(u => Same(u.Name, user));
            return found == null ? null : found.Group;
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>DB2's messages, by SQLCODE.</summary>
    public static class Sql
    {
        /// <summary>
        /// The reason codes in the SQL6031N and SQL30082N texts are fixed, whereas DB2 fills in the
        /// reason that applies.
        /// </summary>
        private static readonly Dictionary<int, string> s_messages = new Dictionary<int, string>
        {
            { 100, "SQL0100W  No row was found for FETCH, UPDATE or DELETE; or the result of a query is an empty table.  SQLSTATE=02000" },
            { -204, "SQL0204N  \"{0}\" is an undefined name.  SQLSTATE=42704" },
            { -1013, "SQL1013N  The database alias name or database name \"{0}\" could not be found.  SQLSTATE=42705" },
            { -1024, "SQL1024N  A database connection does not exist.  SQLSTATE=08003" },
            { -1027, "SQL1027N  The node directory cannot be found." },
            { 1057, "SQL1057W  The system database directory is empty." },
            { -1097, "SQL1097N  The node name was not found in the node directory." },
            { -1153, "SQL1153N  The utility with ID \"{0}\" does not exist." },
            { 1312, "SQL1312W  The DCS directory is empty." },
            { -1427, "SQL1427N  An instance attachment does not exist." },
            { -1441, "SQL1441N  Invalid parameter.  Reason code \"{0}\"." },
            { -1442, "SQL1442N  The context is not in use or is not used by the current thread." },
            { -5121, "SQL5121N  The configuration parameter \"{0}\" is not valid." },
            { -6031, "SQL6031N  Error in the db2nodes.cfg file at line number \"{0}\".  Reason code \"12\"." },
            { -30082, "SQL30082N  Security processing failed with reason \"24\" (\"USERNAME AND/OR PASSWORD INVALID\").  SQLSTATE=08001" },
        };

        public static string Message(int sqlcode, params object[] args)
        {
            return string.Format(s_messages[sqlcode], args);
        }

        public static AdminApiException Error(int sqlcode, params object[] args)
        {
            return new AdminApiException(Message(sqlcode, args), sqlcode);
        }
    }
}
