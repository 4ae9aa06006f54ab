using System;
using System.Text;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  /// <summary>
  /// Read-only view over one catalogued database directory entry; every property reads straight
  /// through to the scan data passed in, so nothing is cached or copied here.
  /// </summary>
  [Serializable]
  public sealed class Database
  {
    public Database(DatabaseDirectoryScanData nodeDirectoryData)
		{
      m_DatabaseData = nodeDirectoryData;
		}

    /// <summary>
    /// Builds one "Label value" line per property, in a fixed order, each ending with the platform
    /// newline; a null property value prints as an empty string after the label.
    /// </summary>
    public string AllProperty
    {
      get
      {
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat("AliasName {1}{0}", AliasName, Environment.NewLine);
        sb.AppendFormat("DatabaseName {1}{0}", DatabaseName, Environment.NewLine);
        sb.AppendFormat("DrivePath {1}{0}", DrivePath, Environment.NewLine);
        sb.AppendFormat("DatabaseSubdirectory {1}{0}", DatabaseSubdirectory, Environment.NewLine);
        sb.AppendFormat("NodeName {1}{0}", NodeName, Environment.NewLine);
        sb.AppendFormat("Release {1}{0}", Release, Environment.NewLine);
        sb.AppendFormat("Comment {1}{0}", Comment, Environment.NewLine);
        sb.AppendFormat("EntryType {1}{0}", EntryType, Environment.NewLine);
        sb.AppendFormat("AuthenticationType {1}{0}", AuthenticationType, Environment.NewLine);
        sb.AppendFormat("GlobalDatabaseName {1}{0}", GlobalDatabaseName, Environment.NewLine);

        return sb.ToString();
      }
    }

    public string AliasName
    {
      get
      {
        return m_DatabaseData.AliasName;
      }
    }

    public string DatabaseName
    {
      get
      {
        return m_DatabaseData.DatabaseName;
      }
    }

    public string DrivePath
    {
      get
      {
        return m_DatabaseData.DrivePath;
      }
    }

    public string DatabaseSubdirectory
    {
      get
      {
        return m_DatabaseData.DatabaseSubdirectory;
      }
    }

    public string NodeName
    {
      get
      {
        return m_DatabaseData.NodeName;
      }
    }

    public string Release
    {
      get
      {
        return m_DatabaseData.Release;
      }
    }

    public string Comment
    {
      get
      {
        return m_DatabaseData.Comment;
      }
    }

    /// <summary>
    /// Narrowed to a byte, so any entry type value above 255 keeps only its low eight bits.
    /// </summary>
    public byte EntryType
    {
      get
      {
        return (byte)m_DatabaseData.EntryType;
      }
    }

    public ushort AuthenticationType
    {
      get
      {
        return m_DatabaseData.AuthenticationType;
      }
    }

    public string GlobalDatabaseName
    {
      get
      {
        return m_DatabaseData.GlobalDatabaseName;
      }
    }

    private DatabaseDirectoryScanData m_DatabaseData;
  }
}
