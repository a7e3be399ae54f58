/*
 * Holds shared SQL text for the collectors and a helper that reserves sequence ids. The queries
 * read SQL timing, user, role, organization and group data, and GetEntryIds asks the database
 * service for a block of new ids for a table.
 */
using Kingdee.BOS.Contracts;
using System.Linq;

namespace Kingdee.BOS.App.LogService.Collector
{
	internal static class Utils
	{
		/// <summary>
		/// Picks rows whose execute time falls on the day before today, most expensive first.
		/// </summary>
		public const string sqlConSumSql = "select FSQL,FEXCUTETIME,FTIMECOST from T_BAS_SQLTIMECOST where DATEDIFF(dd,FEXCUTETIME,dateadd(dd,-1,getdate()))=0 order by FTIMECOST desc ";
		public const string userListrole = "SELECT DISTINCT T0.FUSERID,RL.FNAME,T0.FORGID    \r\n                                            FROM T_SEC_USERORG T0 \r\n                                            JOIN T_SEC_USERROLEMAP UL ON T0.FENTITYID=UL.FENTITYID \r\n                                            JOIN T_SEC_ROLE_L RL ON UL.FROLEID=RL.FROLEID \r\n                                            WHERE RL.FLOCALEID=2052 AND T0.FUSERID IS NOT NULL AND T0.FORGID IS NOT NULL";
		public const string userListorg = "SELECT DISTINCT FORGID,FNAME FROM T_ORG_ORGANIZATIONS_L WHERE FLOCALEID=2052 and  FORGID IS NOT NULL";
		public const string userListuser = "SELECT u.FUSERACCOUNT,u.FNAME,u.FPHONE,u.FEMAIL,u.FPRIMARYGROUP,u.FUSERID,u.FDESCRIPTION,up.FPASSPORTID  \r\n            FROM T_SEC_USER u \r\n            left join T_SEC_USERPASSPORT up on u.FUSERID=up.FUSERID \r\n            WHERE u.FUSERID IS NOT NULL AND u.FUSERID not in(100,200,16394)";
		public const string userorg = "SELECT FUSERID,FORGID FROM T_SEC_USERORG";
		public const string userListgroup = "SELECT DISTINCT FPKID,FNAME FROM T_SEC_USERGROUP_L WHERE FLOCALEID=2052 and FPKID IS NOT NULL";

		/// <summary>
		/// 获取flextype表单id数量
		/// </summary>
		/// <returns></returns>
		public static long[] GetEntryIds(Context ctx, int tempTableDataCount, string table)
		{
			var srv = ServiceHelper.GetService<IDBService>();

			// Requests tempTableDataCount consecutive Int64 sequence values for the table and
			// returns them as an array.
			return srv.GetSequenceInt64(ctx, table, tempTableDataCount).ToArray();
		}
	}
}
