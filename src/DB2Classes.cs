/*
 * Supplies three fixed error messages for a CLP command that cannot be routed. Each message is
 * passed through Global.GetString together with this type, and the caller gets what that lookup
 * returns.
 */
using Quest.Toad.Util;

namespace Quest.Toad.DB2Wrapper
{
	public sealed class DB2Classes
	{
        #region Class Methods

        public static string CmdClientInstanceError()
        {
            return Global.GetString(typeof(DB2Classes), "Command execution fails. Unable to determine required DB2 instance name for attach.");
        }
        public static string CmdClientExecError()
        {
            return Global.GetString(typeof(DB2Classes), "Command execution fails. Unable to route command to DB2 CLP Process.");
        }
        public static string CmdClientStartCLPError()
        {
            return Global.GetString(typeof(DB2Classes), "Command execution fails. Insufficient authority to start DB2 CLP Process.");
        }
        #endregion
    }
}
