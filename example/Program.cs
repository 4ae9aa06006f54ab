/*
 * Enumerates the catalogued nodes as key/value pairs, casting each value to DB2Node and listing
 * the Database entries under it, then does the same for the DCS directory. Last, it sends a single
 * statement through CommandExec.ExecCmd and prints the text that call returns. Without arguments,
 * the sample alias and credentials are used.
 */
using System;
using System.Collections;
using Quest.Toad.DB2Wrapper;

namespace Example
{
    /// <summary>
    /// Prints the node directory with each node's databases and the DCS directory, then runs one
    /// CLP command on a database. Arguments: database alias, user, password (the sample's by default).
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string alias = args.Length > 0 ? args[0] : "SAMPLE";
            string user = args.Length > 1 ? args[1] : "db2admin";
            string password = args.Length > 2 ? args[2] : "db2pass";

            Console.WriteLine("Node directory:");
            foreach (DictionaryEntry entry in new DB2NodeCollection(true, false))
            {
                DB2Node node = (DB2Node)entry.Value;
                // An entry whose node has an empty NodeName is shown as the local instance,
                // without its key or protocol; every other entry shows its key and ProtocolType.
                Console.WriteLine("  {0} ({1})", node.NodeName.Length == 0 ? "local" : (string)entry.Key, node.NodeName.Length == 0 ? "this instance" : node.ProtocolType);
                foreach (DictionaryEntry database in node.Databases)
                    Console.WriteLine("    {0} -> {1}", database.Key, ((Database)database.Value).DatabaseName);
            }

            Console.WriteLine("DCS directory:");
            foreach (DictionaryEntry entry in new DcsCollection())
                Console.WriteLine("  {0} -> {1}", entry.Key, ((Dcs)entry.Value).TargetName);

            try
            {
                Console.WriteLine("CLP: VALUES CURRENT SCHEMA on {0}:", alias);
                Console.WriteLine(CommandExec.ExecCmd("VALUES CURRENT SCHEMA", DB2CLPServer.Required.Connection, alias, string.Empty, user, password, user));
            }
            finally
            {
                // This sits in finally, so the kill runs whether ExecCmd returns or throws.
                CommandExec.KillAllCLPProcesses();
            }
        }
    }
}
