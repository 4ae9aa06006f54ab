using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace Quest.Toad.DB2Wrapper
{
    /// <summary>
    /// The CLP helper process that CommandExecClient starts: arguments are the client number, the
    /// DB2 bin folder and the application data folder. It serves DB2CLPServer until it is killed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            DB2CLPServer.DB2ServerNumber = args[0];
            DB2CLPServer.DB2Directory = args[1];
            DB2CLPServer.TempDataDirectory = args[2];

            ChannelServices.RegisterChannel(new IpcServerChannel("ToadDB2CLP-" + args[0]), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(DB2CLPServer), "ToadDB2CLPProcess", WellKnownObjectMode.Singleton);
            DB2CLPServer.Ready = true;

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
