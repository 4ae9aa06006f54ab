/*
 * Holds the protocol labels used by DB2Node.ProtocolType and a few static helpers. The helpers are
 * a database codeset lookup through one shared AdminApi and two ways to add read-only columns to a
 * DataTable.
 */
using System;
using System.Data;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
	/// <summary>
	/// Each numeric protocol code sits beside its display label. Codes 0 to 8 are covered, and
	/// Unknown serves any other value.
	/// </summary>
	internal sealed class AdminConstant
	{
		#region constants

		// Protocol types
		public const int SQL_PROTOCOL_APPC   =          0;
		public const string str_SQL_PROTOCOL_APPC         = "APPC";
		public const int SQL_PROTOCOL_NETB   =          1;
		public const string str_SQL_PROTOCOL_NETB         = "NETBIOS";
		public const int SQL_PROTOCOL_APPN   =          2;
		public const string str_SQL_PROTOCOL_APPN         = "APPN";
		public const int SQL_PROTOCOL_TCPIP  =          3;
		public const string str_SQL_PROTOCOL_TCPIP        = "TCPIP";
		public const int SQL_PROTOCOL_CPIC   =          4;
		public const string str_SQL_PROTOCOL_CPIC         = "APPC using CPIC";
		public const int SQL_PROTOCOL_IPXSPX =          5;
		public const string str_SQL_PROTOCOL_IPXSPX       = "IPX/SPX";
		public const int SQL_PROTOCOL_LOCAL  =          6;
		public const string str_SQL_PROTOCOL_LOCAL        = "Local IPC";
		public const int SQL_PROTOCOL_NPIPE  =          7;
		public const string str_SQL_PROTOCOL_NPIPE        = "Named Pipe";
		public const int SQL_PROTOCOL_SOCKS  =          8;
		public const string str_SQL_PROTOCOL_SOCKS        = "TCP/IP using SOCKS";
		public const string str_SQL_PROTOCOL_UNKNOWN       = "Unknown";

		#endregion
	}

	public sealed class Util
	{
		private static AdminApi s_api;

        #region Class Methods

		/// <summary>
		/// The shared AdminApi has its application context type set once, before the first
		/// GetDatabaseCodeset call.
		/// </summary>
		static Util()
		{
			s_api = new AdminApi();
			s_api.SetApplicationContextType();
		}

		public static String GetDatabaseCodeset(String databaseName)
		{
			return s_api.GetDatabaseCodeset(databaseName);
		}

		public static void addColumn(DataTable dataTable, Type t, string propertyName, string caption)
		{
			DataColumn dataColumn=new DataColumn();
			dataColumn.DataType = t;
			dataColumn.ColumnName = propertyName;
			dataColumn.Caption = caption;
			dataColumn.ReadOnly = true;
			// Columns.Add throws when the table already has a column with this name.
			dataTable.Columns.Add(dataColumn);
		}

		public static void addColumn(DataTable dataTable, object o, string propertyName, string caption)
		{
			DataColumn dataColumn=new DataColumn();
			// The type comes from the public property named propertyName on the runtime type of o.
			// If no such property exists, GetProperty returns null and this line throws
			// NullReferenceException.
			dataColumn.DataType = o.GetType().GetProperty(propertyName).PropertyType; 
			dataColumn.ColumnName = propertyName; 
			dataColumn.Caption = caption;
			dataColumn.ReadOnly = true;
			dataTable.Columns.Add(dataColumn);
		}

        #endregion
	}
}
