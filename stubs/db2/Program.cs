// Stand-in for the DB2 command line processor (db2), over the stand-in instance. It keeps the
// CONNECT/ATTACH state of its parent process between calls, as the CLP's back end does. It takes
// CONNECT TO/USER/USING, CONNECT RESET, ATTACH TO, DETACH, TERMINATE, SET CURRENT SCHEMA, and
// -td<t> -ec -f<file>, whose statements it answers but does not execute. Exit 4 on an error.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DB2StandIn;
using Quest.Data.DB2.Admin;

namespace DB2StandIn.Clp
{
    /// <summary>
    /// Keeps the CONNECT and ATTACH names between runs in a temp file keyed by the parent process
    /// id, which it reads from /proc/self/stat. Where that file is absent, the read throws before
    /// any command is handled.
    /// </summary>
    internal static class Program
    {
        private const string Done = "DB20000I  The {0} command completed successfully.";

        private static int Main(string[] args)
        {
            string parent = File.ReadAllText("/proc/self/stat").Split(' ')[3];
            string stateFile = Path.Combine(Path.GetTempPath(), "db2clp-" + parent + ".state");
            string[] state = File.Exists(stateFile) ? File.ReadAllLines(stateFile) : new[] { "", "" };
            string connected = state[0], attached = state[1];
            Instance instance = Instance.Current;
            int exit = 0;

            try
            {
                string command = string.Join(" ", args).Trim();
                Match match;
                if (args.Length > 0 && args[0].StartsWith("-td"))
                {
                    string terminator = args[0].Substring(3);
                    bool showCode = args.Contains("-ec");
                    string file = args.First(a => a.StartsWith("-f")).Substring(2);
                    foreach (string statement in File.ReadAllText(file).Split(new[] { terminator }, StringSplitOptions.None).Where(s => s.Trim().Length > 0))
                    {
                        int sqlcode = connected.Length > 0 || attached.Length > 0 ? 0 : -1024;
                        Console.WriteLine(sqlcode == 0 ? string.Format(Done, "SQL") : Sql.Message(sqlcode));
                        if (showCode)
                            Console.WriteLine(sqlcode);
                        if (sqlcode < 0)
                            exit = 4;
                    }
                }
                else if ((match = Regex.Match(command, @"^(CONNECT|ATTACH)\s+TO\s+(\S+)(?:\s+USER\s+(\S+)\s+USING\s+(.*))?$", RegexOptions.IgnoreCase)).Success)
                {
                    bool connect = match.Groups[1].Value.ToUpperInvariant() == "CONNECT";
                    if (connect)
                        instance.DatabaseOf(match.Groups[2].Value);
                    else
                        instance.CheckNode(match.Groups[2].Value);
                    instance.CheckUser(match.Groups[3].Value, match.Groups[4].Value);
                    string name = match.Groups[2].Value.ToUpperInvariant();
                    if (connect)
                        connected = name;
                    else
                        attached = name;
                    Console.WriteLine();
                    Console.WriteLine(connect ? "   Database Connection Information" : "   Instance Attachment Information");
                    Console.WriteLine();
                    Console.WriteLine(connect ? " Database server        = DB2/LINUX" : " Instance server        = DB2/LINUX");
                    Console.WriteLine((connect ? " SQL authorization ID   = " : " Authorization ID       = ")
                        + (match.Groups[3].Success ? match.Groups[3].Value : Environment.UserName).ToUpperInvariant());
                    Console.WriteLine((connect ? " Local database alias   = " : " Local instance alias   = ") + name);
                    Console.WriteLine();
                }
                else if (Regex.IsMatch(command, @"^CONNECT\s+RESET$", RegexOptions.IgnoreCase))
                {
                    connected = "";
                    Console.WriteLine(Done, "SQL");
                }
                else if (Regex.IsMatch(command, @"^(DETACH|TERMINATE)$", RegexOptions.IgnoreCase))
                {
                    attached = "";
                    if (command.ToUpperInvariant() == "TERMINATE")
                        connected = "";
                    Console.WriteLine(Done, command.ToUpperInvariant());
                }
                else if (Regex.IsMatch(command, @"^SET\s+CURRENT\s+SCHEMA\s", RegexOptions.IgnoreCase) && connected.Length == 0)
                {
                    throw Sql.Error(-1024);
                }
                else
                {
                    // Any other command prints the success line and changes nothing, whereas the
                    // real CLP would run it or reject it as invalid.
                    Console.WriteLine(Done, "SQL");
                }
            }
            catch (AdminApiException e)
            {
                Console.WriteLine(e.Message);
                exit = 4;
            }

            if (connected.Length == 0 && attached.Length == 0)
                File.Delete(stateFile);
            else
                File.WriteAllLines(stateFile, new[] { connected, attached });
            return exit;
        }
    }
}
