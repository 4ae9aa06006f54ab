/*
 * Sets the admin API's application context type through a throwaway AdminApi instance.
 */
using Quest.Data.DB2.Admin;

namespace Quest.Toad.DB2Wrapper
{
	public sealed class InitAdminApi
	{
		public static void Init()
		{
			Quest.Data.DB2.Admin.AdminApi api = new Quest.Data.DB2.Admin.AdminApi();
			api.SetApplicationContextType();
		}
	}
}
