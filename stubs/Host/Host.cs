// Stand-in for the host application that loads this library: the members of its Util, Db,
// Exceptions, Settings and Elevation namespaces that src/ calls, in their plainest working form.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quest.Toad.Db
{
    /// <summary>The host's open connection; a library run has none.</summary>
    public class Connection
    {
    }
}

namespace Quest.Toad.Util
{
    public static class Global
    {
        /// <summary>Text for the user; the host would translate it, the stand-in gives it back.</summary>
        public static string GetString(Type owner, string text)
        {
            return text;
        }

        public static Db.Connection CurrentConnection { get; set; }

        /// <summary>The running program's folder.</summary>
        public static string ApplicationDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'); }
        }

        /// <summary>A writable folder for the application's files.</summary>
        public static string ApplicationDataDirectory
        {
            get { return Path.GetTempPath().TrimEnd('/', '\\'); }
        }

        public static class AssemblyLoader
        {
            /// <summary>The loaded assembly of that name, or null.</summary>
            public static Assembly GetAssembly(string name)
            {
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            }
        }

        public static class Settings
        {
            /// <summary>Seconds after which an idle CLP helper is ended on an unelevated Vista.</summary>
            public static int ElevationTimeout { get; set; }
        }
    }
}

namespace Quest.Toad.Exceptions
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string message, int errorCode, Db.Connection connection, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Quest.Toad.Settings
{
    public static class ModuleSettings
    {
        /// <summary>A module's setting, from the program's appSettings under "module.name".</summary>
        public static object GetSetting(string module, string name)
        {
            return ConfigurationManager.AppSettings[module + "." + name];
        }
    }
}

namespace Quest.Toad.Elevation
{
    public static class ElevationTools
    {
        public static bool IsReallyVista()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        public static bool IsElevated()
        {
            return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}
