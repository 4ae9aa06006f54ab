/*
 * Wraps one DCS directory scan entry and exposes its local name, target name and comment
 * read-only.
 */
using System;
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
    [Serializable] 
    public sealed class Dcs
	{
        #region Class Variables

		private DcsDirectoryScanData m_DcsData;
        #endregion

		public Dcs(DcsDirectoryScanData dcsData)
		{
			m_DcsData = dcsData;
		}

        #region Class Properties
		public string AllProperty
		{
			// Index 0 is the newline, so the text is LocalName, TargetName and Comment lines, each
			// followed by its value and a newline.
			get {return String.Format("LocalName {1}{0}TargetName {2}{0}Comment {3}{0}",
				  Environment.NewLine,
				  LocalName,
				  TargetName,
				  Comment);}
		}

		public string LocalName
		{
			get {return m_DcsData.LocalName;}
		}

		public string TargetName
		{
			get {return m_DcsData.TargetName;}
		}
		public string Comment
		{
			get {return m_DcsData.Comment;}
		}
        #endregion
    }
}
