/*
 * Collects row counts for a configured list of tables as background telemetry, only on the first
 * day of a month and at most once per 24 hours per database. CollectInBackground first asks
 * IsReady, which uses a static per-DBId timestamp dictionary shared by all instances. It then
 * reads table names from the first config's JSON array and counts the rows of each existing table.
 * Each count becomes one JSON UserBehavior. The direct-collection member does nothing and
 * AdjustContent passes content through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.LogService
{
    class BaseDataCollector : IInfoCollector
    {
		#region IInfoCollector 成员

		/// <summary>
		/// Returns false on any day but the 1st. Otherwise it returns false if this DBId has a
		/// stored time less than 24 hours old. A true result stores the current time, so a second
		/// call on the same day returns false.
		/// </summary>
		private bool IsReady(Context ctx)
		{
			DateTime day = DateTime.Now;
			if (day.Day != 1)
			{
				return false;
			}
			// The out argument reuses day, replacing today's date with the stored run time for
			// this database.
			if (dicDateTime.TryGetValue(ctx.DBId, out day))
			{
				if (day.AddDays(1.0) > DateTime.Now)
				{
					return false;
				}
				dicDateTime[ctx.DBId] = DateTime.Now;
			}
			else
			{
				dicDateTime.Add(ctx.DBId, DateTime.Now);
			}
			return true;
		}

		public InfoCollectorEnum InfoCollector
		{
			get{
				return InfoCollectorEnum.BasedataAmount;
			}
		}

		public bool IsCollectByManager
		{
			get{
				return false;
			}
		}

		public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
		{
			
		}

		public object AdjustContent(object content)
		{
			return content;
		}


		/// <summary>
		/// Static, so it is shared by every instance; it maps DBId to the time of the last run that
		/// IsReady allowed.
		/// </summary>
		static Dictionary<string, DateTime> dicDateTime = new Dictionary<string, DateTime>();
		public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
		{
			if (!IsReady(ctx))
			{
				return new List<UserBehavior>();
			}
			List<UserBehavior> list = new List<UserBehavior>();
			// With no config the readiness time has already been recorded, so this month's run is
			// used up with nothing collected.
			if (configs.Count == 0)
			{
				return list;
			}
			CollectorConfig collectorConfig = configs[0];
			JSONArray tableNames=collectorConfig.Config;
			for (int i = 0; i < tableNames.Count; i++)
			{
				// Entries that are not strings become null and are skipped, as are names of tables
				// missing from the database.
				string tableName = tableNames[i] as string;
				int totleCount = 0;
				if (tableName != null && DBUtils.IsExistTable(ctx, tableName))
				{
					using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, string.Format("select count(*) from {0}",tableName)))
					{
						if (dataReader.Read())
						{
							// The count is the first column of the single result row; a table
							// whose query returns no row adds no behavior.
							totleCount = Convert.ToInt32(dataReader[0]);
							JSONObject jsonBasedataAmount = new JSONObject();
							jsonBasedataAmount.Add("table",tableName);
							jsonBasedataAmount.Add("totleCount",totleCount.ToString());
							jsonBasedataAmount.Add("CustomName",ctx.CustomName);
							jsonBasedataAmount.Add("dbid", ctx.DBId);
							jsonBasedataAmount.Add("datetime", DateTime.Now);
							UserBehavior item = new UserBehavior
							{
								InfoCollector = InfoCollectorEnum.BasedataAmount,
								Content = jsonBasedataAmount.ToJSONString()
							};
							list.Add(item);
						}
					}
				}
			}
			return list;
		}

		#endregion
	}
}
