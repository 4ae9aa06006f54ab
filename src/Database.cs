/*
 * Wraps one database directory entry from a directory scan and exposes its fields read-only. Each
 * property reads through to the stored scan data when it is accessed and applies no trimming, so
 * callers such as the lookups in DBParametersCollection trim AliasName, NodeName and DatabaseName
 * themselves. AllProperty turns the entry into a text dump for display.
 */
using System;
using System.Text;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  [Serializable]
  public sealed class Database
  {
    public Database(DatabaseDirectoryScanData nodeDirectoryData)
		{
      m_DatabaseData = nodeDirectoryData;
		}

    public string AllProperty
    {
      get
      {
        StringBuilder sb = new StringBuilder();

        // The ten fields come out in this fixed order, one "label value" line each, and each line
        // is ended by Environment.NewLine; for example alias MYDB gives the line "AliasName MYDB".
        sb.AppendFormat("AliasName {0}{1}", AliasName, Environment.NewLine);
        sb.AppendFormat("DatabaseName {0}{1}", DatabaseName, Environment.NewLine);
        sb.AppendFormat("DrivePath {0}{1}", DrivePath, Environment.NewLine);
        sb.AppendFormat("DatabaseSubdirectory {0}{1}", DatabaseSubdirectory, Environment.NewLine);
        sb.AppendFormat("NodeName {0}{1}", NodeName, Environment.NewLine);
        sb.AppendFormat("Release {0}{1}", Release, Environment.NewLine);
        sb.AppendFormat("Comment {0}{1}", Comment, Environment.NewLine);
        sb.AppendFormat("EntryType {0}{1}", EntryType, Environment.NewLine);
        sb.AppendFormat("AuthenticationType {0}{1}", AuthenticationType, Environment.NewLine);
        sb.AppendFormat("GlobalDatabaseName {0}{1}", GlobalDatabaseName, Environment.NewLine);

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

    /// <summary>
    /// The constructor sets this once; if it was given null, every property getter throws
    /// NullReferenceException on first access.
    /// </summary>
    private DatabaseDirectoryScanData m_DatabaseData;
  }
}
