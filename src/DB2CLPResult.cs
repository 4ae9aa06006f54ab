/*
 * Carries the outcome of one CLP call: the combined output text, an error flag, the process exit
 * code and the SQLCODE read from the output. It serializes through ISerializable by hand, writing
 * each of the four values under a fixed name and reading them back by name.
 */
using System;
using System.Runtime.Serialization;

namespace Quest.Toad.DB2Wrapper
{
	[Serializable]
	public class DB2CLPResult : ISerializable
	{
		//object variables
		private string m_result;
		private bool m_bError;
        private int m_exitCode;
        private int m_sqlcode;

		public string Result
		{
			get {return m_result;}
			set {m_result = value;}
		}
		
		public bool Error
		{
			get {return m_bError;}
			set {m_bError= value;}
		}

        public int ExitCode
        {
            get { return m_exitCode; }
            set { m_exitCode = value; }
        }

        public int SQLCode
        {
            get { return m_sqlcode; }
            set { m_sqlcode = value; }
        }

		public DB2CLPResult(String result, bool bError, int exitCode, int sqlcode)
		{
			m_result = result;
			m_bError = bError;
            m_exitCode = exitCode;
            m_sqlcode = sqlcode;
		}

		/////////////////////////////////////////////
		//serialization
		/////////////////////////////////////////////
		public DB2CLPResult(SerializationInfo sinfo, StreamingContext context)
		{   
			// Entries are matched by name, so their order does not matter. Unknown names are
			// skipped, and any value missing from the stream keeps its default of null, false or
			// 0.
			SerializationInfoEnumerator enumerator = sinfo.GetEnumerator();
			for(; enumerator.MoveNext();)
			{ 
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "Result":
						this.Result = (String)sinfo.GetString(entry.Name);
						break;

					case "Error":
						this.Error = (bool)sinfo.GetBoolean(entry.Name);
						break;

					case "ExitCode":
						this.ExitCode = (int)sinfo.GetInt32(entry.Name);
						break;

					case "SQLCode":
						this.SQLCode = (int)sinfo.GetInt32(entry.Name);
						break;
				}
			}
		}
		void ISerializable.GetObjectData(SerializationInfo sinfo, StreamingContext context)
		{
			// SetType with this class makes deserialization come back through the name-matching
			// constructor above.
			sinfo.SetType(typeof(DB2CLPResult));
			sinfo.AddValue("Result", this.Result);
			sinfo.AddValue("Error", this.Error);
            sinfo.AddValue("ExitCode", this.ExitCode);
            sinfo.AddValue("SQLCode", this.SQLCode);
		}

        #region Constructors

        public DB2CLPResult()
		{
		}

        #endregion
    }
}
