// Stand-in for the DB2 admin API's data classes (Quest.Data.DB2.Admin): the scan and query records,
// the SQL communication area and the API's exception, with the members that src/ uses.
using System;

namespace Quest.Data.DB2.Admin
{
    [Serializable]
    public class SqlCommunicationArea
    {
        /// <summary>SQLCODE of the last call: negative for an error, positive for a warning.</summary>
        public int ReturnCode { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class AdminApiException : Exception
    {
        public AdminApiException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    [Serializable]
    public class NodeDirectoryScanData
    {
        public string NodeName { get; set; }
        public string LocalLuName { get; set; }
        public string PartnerLuName { get; set; }
        public string Mode { get; set; }
        public string Comment { get; set; }
        public ushort NetBIOSAdapter { get; set; }
        public string APPNNetworkID { get; set; }
        public ushort ProtocolType { get; set; }
        public string CPICSymDestName { get; set; }
        public ushort CPICSecurityType { get; set; }
        public string TCPIPHostName { get; set; }
        public string TCPIPServiceName { get; set; }
        public string IPXSPXFileserverName { get; set; }
        public string IPXSPXObjectName { get; set; }
        public string LOCALInstanceName { get; set; }
        public string ComputerName { get; set; }
        public string SystemName { get; set; }
        public string RemoteInstanceName { get; set; }
        public ushort CatalogNodeType { get; set; }
        public ushort OSType { get; set; }
        public string ChangePasswordLuName { get; set; }
        public string TRANSactionProgramName { get; set; }
        public string LANAdapterAddress { get; set; }
    }

    [Serializable]
    public class DatabaseDirectoryScanData
    {
        public string AliasName { get; set; }
        public string DatabaseName { get; set; }
        public string DrivePath { get; set; }
        public string DatabaseSubdirectory { get; set; }
        public string NodeName { get; set; }
        public string Release { get; set; }
        public string Comment { get; set; }
        public ushort EntryType { get; set; }
        public ushort AuthenticationType { get; set; }
        public string GlobalDatabaseName { get; set; }
    }

    [Serializable]
    public class DcsDirectoryScanData
    {
        public string LocalName { get; set; }
        public string TargetName { get; set; }
        public string Comment { get; set; }
    }

    [Serializable]
    public class TablespaceData
    {
        public string LifeLSN { get; set; }
        public uint InternalPoolID { get; set; }
        public string Name { get; set; }
        public uint Flags { get; set; }
        public uint TablespaceState { get; set; }
        public uint TotalPages { get; set; }
        public uint UseablePages { get; set; }
        public uint PageSize { get; set; }
        public uint ExtentSize { get; set; }
        public uint PrefetchSize { get; set; }
        public uint NumberOfContainers { get; set; }
        public uint NumberOfQueiscers { get; set; }
        public uint StatTotalPages { get; set; }
        public uint StatUseablePages { get; set; }
        public uint StatUsedPages { get; set; }
        public uint StatFreePages { get; set; }
        public uint StatHighWaterMark { get; set; }
    }

    [Serializable]
    public class TablespaceContainerData
    {
        public uint ContainerID { get; set; }
        public uint TablespaceNumber { get; set; }
        public uint TablespaceID { get; set; }
        public string ContainerName { get; set; }
        public uint UnderDBDirectory { get; set; }
        public uint ContainerType { get; set; }
        public uint TotalPages { get; set; }
        public uint UseablePages { get; set; }
        public uint OK { get; set; }
    }

    /// <summary>One configuration parameter with its values; flags are null where it has none.</summary>
    [Serializable]
    public class ConfigurationParameter
    {
        public string Name { get; set; }
        public string Token { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentFlags { get; set; }
        public string DelayedValue { get; set; }
        public string DelayedFlags { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultFlags { get; set; }
        public string Modifiable { get; set; }
    }

    [Serializable]
    public class ConfigurationParameterSetInfo
    {
        public string ParamName { get; set; }
        public uint ParamToken { get; set; }
        public string ParamValue { get; set; }
        public string ParamFlags { get; set; }
        public bool ParamDelayed { get; set; }
    }
}
