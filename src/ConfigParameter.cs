/*
 * Holds one configuration parameter: its name, token, current, delayed and default values with
 * their flags, and its modifiable setting. It also presents these as a single-row DataTable for
 * grid binding. ParameterData builds that table on first access: addColumns defines the columns
 * through Util.addColumn, then setRowValues copies the fields into one row. The table is cached,
 * so setter calls made after the first read do not show up in it. The three flag fields start as
 * empty strings, while the other string fields start null.
 */
using System;
using System.Data;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
  /*
   * This class contains a data table which is used for data
   * binding to the control DataGrid.
   */
  [Serializable]
  public sealed class ConfigParameter
  {
    public ConfigParameter(ConfigurationParameter parameterData)
    {
      m_DBParameterData = parameterData;
    }

    private void addColumns(DataTable dataTable)
    {
      // The first string is the column name that setRowValues later indexes by; the three flag
      // columns all pass "Auto" as the second string.
      Util.addColumn(dataTable, this, "Name", "Name");
      Util.addColumn(dataTable, this, "Token", "Token");
      Util.addColumn(dataTable, this, "CurrentValue", "Current");
      Util.addColumn(dataTable, this, "CurrentFlags", "Auto");

      Util.addColumn(dataTable, this, "DelayedValue", "Delayed");
      Util.addColumn(dataTable, this, "DelayedFlags", "Auto");

      Util.addColumn(dataTable, this, "DefaultValue", "Default");
      Util.addColumn(dataTable, this, "DefaultFlags", "Auto");

      Util.addColumn(dataTable, this, "Modifiable", "Modifiable");
    }

    private void setRowValues(DataRow row)
    {
      // Every name used here has to exist in the table built by addColumns; the DataRow indexer
      // throws ArgumentException for an unknown column name.
      row["Name"] = m_paramName;
      row["Token"] = m_paramToken;
      row["CurrentValue"] = m_paramCurrentValue;
      row["CurrentFlags"] = m_paramCurrentFlags;

      row["DelayedValue"] = m_paramDelayedValue;
      row["DelayedFlags"] = m_paramDelayedFlags;

      row["DefaultValue"] = m_paramDefaultValue;
      row["DefaultFlags"] = m_paramDefaultFlags;

      row["Modifiable"] = m_paramModifiable;
    }

    private DataTable initDataTable()
    {
      DataTable dataTable = new DataTable("ConfigParameters");

      addColumns(dataTable);

      DataRow row = dataTable.NewRow();

      setRowValues(row);

      dataTable.Rows.Add(row);

      return dataTable;
    }

    private DataTable parameterData()
    {
      // m_dataTable stays null until the first read; from then on the same DataTable instance is
      // returned every time.
      if (m_dataTable == null)
        m_dataTable = initDataTable();

      return m_dataTable;
    }

    public override string ToString()
    {
      // This is what we want the list box
      // to display for each item.
      return Name;
    }

    public DataTable ParameterData
    {
      get
      {
        return parameterData();
      }
    }

    public string Name
    {
      get
      {
        return m_paramName;
      }
      set
      {
        m_paramName = value;
      }
    }

    public string Token
    {
      get
      {
        return m_paramToken;
      }
      set
      {
        m_paramToken = value;
      }
    }

    public string CurrentValue
    {
      get
      {
        return m_paramCurrentValue;
      }
      set
      {
        m_paramCurrentValue = value;
      }
    }

    public string DelayedValue
    {
      get
      {
        return m_paramDelayedValue;
      }
      set
      {
        m_paramDelayedValue = value;
      }
    }

    public string DefaultValue
    {
      get
      {
        return m_paramDefaultValue;
      }
      set
      {
        m_paramDefaultValue = value;
      }
    }

    public string Modifiable
    {
      get
      {
        return m_paramModifiable;
      }
      set
      {
        m_paramModifiable = value;
      }
    }

    public string CurrentFlags
    {
      get
      {
        return m_paramCurrentFlags;
      }
      set
      {
        m_paramCurrentFlags = value;
      }
    }

    public string DelayedFlags
    {
      get
      {
        return m_paramDelayedFlags;
      }
      set
      {
        m_paramDelayedFlags = value;
      }
    }

    public string DefaultFlags
    {
      get
      {
        return m_paramDefaultFlags;
      }
      set
      {
        m_paramDefaultFlags = value;
      }
    }

    private DataTable m_dataTable;
    private ConfigurationParameter m_DBParameterData;
    private string m_paramName;
    private string m_paramToken;
    private string m_paramCurrentValue;
    private string m_paramDelayedValue;
    private string m_paramDefaultValue;
    private string m_paramModifiable;
    /// <summary>
    /// The flags default to empty because addParametersToCollection only assigns them when the XML
    /// element carries the matching attribute.
    /// </summary>
    private string m_paramCurrentFlags = string.Empty;
    private string m_paramDelayedFlags = string.Empty;
    private string m_paramDefaultFlags = string.Empty;
  }
}
