/*
 * Rebuilds per-user, per-day module usage from the live and backup operation logs over a date
 * window. InitExecuteDuration sets the shared window strings: two days around today, or three
 * months back until a user parameter reads "1". Every query and delete reads those strings
 * afterwards. StatisticsUsedModules queries each user's subsystems per day, groups the rows,
 * assigns sequence ids and fills a DataTable. It then deletes the window's existing rows and bulk
 * inserts the new ones in one transaction. A second path joins online detail with the usage rows,
 * fixes ids and column metadata, then does the same delete-then-insert.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.UserOnline;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.DataEntity.Entity;
using Kingdee.BOS.DataEntity.Metadata.BizEntity;
using Kingdee.BOS.DataEntity.Serialization;
using Kingdee.BOS.DataEntity.ValueConvertPlugIn;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace Kingdee.BOS.App.LogService.LocalData
{
    /// <summary>
    /// 统计在线用户使用模块情况、用户在线情况
    /// </summary>
    internal class UserOnlineStatisticsTask : AbstractLocalDataStatisticsTask
    {
        /// <summary>
        /// Both operation log tables are unioned in the usage query, so a day's usage draws on rows
        /// from either one.
        /// </summary>
        const string TABLE_OPERATELOG = "T_BAS_OPERATELOG";
        const string TABLE_OPERATELOGBK = "T_BAS_OPERATELOGBK";
        const string TABLE_OBJECTTYPE = "T_META_OBJECTTYPE";
        const string TABLE_USERONLINE_DETAIL = "T_BAS_USERONLINEDETAIL";
        const string TABLE_USER = "T_SEC_USER";
        const string TABLE_USERUSEDMODULE = "T_BAS_USERUSEDMODULES";
        const string TABLE_USERONLINE_STATISTICS = "T_BAS_USERONLINESTATISTICS";
        /// <summary>
        /// Window bounds kept as timestamp text for the SQL literals; both start empty, so
        /// InitExecuteDuration must run before any query or delete that embeds them.
        /// </summary>
        string _time_start = string.Empty;
        string _time_end = string.Empty;

        public override void StartStatistics(Context ctx, Schedule schedule)
        {
            base.StartStatistics(ctx, schedule);

            // Sets the window before StatisticsUsedModules reads it.
            InitExecuteDuration(ctx);

            StatisticsUsedModules(ctx);

            // The backfill counts as done only once a rebuild has gone through.
            ServiceHelper.GetService<IUserParameterService>().Save(ctx, "UserOnlineStatisticsTask", -1, "1");
        }
        private void InitExecuteDuration(Context ctx)
        {
            // The default window runs from midnight yesterday to midnight tomorrow; with the
            // inclusive between used in the SQL, rows dated yesterday or today, or stamped exactly
            // at midnight tomorrow, fall inside.
            _time_start = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            _time_end = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");


            // 根据用户参数，判断用户模块使用统计是否已经完成
            var parameter = "UserOnlineStatisticsTask";
            var service = ServiceHelper.GetService<IUserParameterService>();
            var result = service.Load(ctx, parameter, -1, "");
            // Until the user parameter reads "1", the window widens to three months back so the
            // first run backfills; the flag is saved after the rebuild so later runs use only the
            // two-day window.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(result) || !StringUtils.EqualsIgnoreCase(result.ToString(), "1"))
            {
                _time_start = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
                _time_end = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        private void StatisticsUsedModules(Context ctx)
        {
            // The delete and bulk insert below are meant to commit together when Complete is
            // reached; an exception before that point leaves Complete uncalled.
            using (var transaction = new KDTransactionScope(TransactionScopeOption.Required))
            {
                var query_result = QueryUserUsedModules(ctx);
                var useds_origin = ReadUserUsedModules(query_result);
                var useds_group = CombineUserUsedModules(ctx, useds_origin);
                var dataTable = PrepareUserUsedModulesDataTable();
                BuildUserUsedModulesDataTable(useds_group, dataTable);

                // The new rows are fully built before this delete runs, and the delete covers the
                // same window the query read, so a rerun replaces those days instead of adding to
                // them.
                CleanUserUsedModules(ctx);
                FillInUserUsedModules(ctx, dataTable);

                transaction.Complete();
            }
        }

        private void StatisticsUserOnline(Context ctx)
        {
            var table = QueryUserOnlineStatistics(ctx);
            // The insert's parameters are named after the columns, so ids, names and types are set
            // on the queried table first.
            FixIds4UserOnlineStatistics(ctx, table);
            FixMeta4UserOnlineStatistics(ctx, table);

            CleanUserOnlineStatistics(ctx);
            FillUserOnlineStatistics(ctx, table);
        }


        private DataSet QueryUserUsedModules(Context ctx)
        {
            // The outer distinct collapses several object types that map to the same subsystem on
            // one day into one row per user, day and subsystem; the left join keeps log entries
            // with no matching object type, giving them a null subsystem.
            var sql_use_modules = $@"select distinct FUserId, FYear, FMonth, FDay, mo.FSubSysId from
                (select distinct 
                    FUSERID, FOBJECTTYPEID, YEAR(FDATETIME) FYEAR, MONTH(FDATETIME) FMonth, DAYOFMONTH(FDATETIME) FDay
                    from {TABLE_OPERATELOG} 
                    where FDATETIME between {{ts'{_time_start}'}} and {{ts'{_time_end}'}} 
                  union 
                select distinct 
                    FUSERID, FOBJECTTYPEID, YEAR(FDATETIME) FYEAR, MONTH(FDATETIME) FMonth, DAYOFMONTH(FDATETIME) FDay 
                    from {TABLE_OPERATELOGBK} 
                    where FDATETIME between {{ts'{_time_start}'}} and {{ts'{_time_end}'}}
                ) ol 
                left join {TABLE_OBJECTTYPE} mo on ol.FOBJECTTYPEID = mo.FID ";


            return DBUtils.ExecuteDataSet(ctx, sql_use_modules);
        }

        private List<UserUsedModule> ReadUserUsedModules(DataSet dataset)
        {
            var useds_origin = new List<UserUsedModule>();
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                var used = new UserUsedModule();
                // A null subsystem arrives as DBNull, whose ToString gives an empty string, so
                // such rows carry an empty module.
                used.FUserId = Convert.ToInt64(row["FUSERID"]);
                // The date is rebuilt from its year, month and day parts, so it has no time of
                // day.
                used.FDate = DateTime.Parse($"{row["FYEAR"]}-{row["FMonth"]}-{row["FDay"]}");
                used.FSubSys = row["FSubSysId"].ToString();
                useds_origin.Add(used);
            }
            return useds_origin;
        }

        private List<UserUsedModule> CombineUserUsedModules(Context ctx, List<UserUsedModule> useds)
        {
            // Grouping uses FGroupKey from UserUsedModule, and each group becomes one output row.
            var useds_group = useds.GroupBy(used => used.FGroupKey).ToList();

            var useds_result = new List<UserUsedModule>();
            // One sequence id is reserved per group up front and handed out by index.
            List<long> ids = ServiceHelper.GetService<IDBService>().GetSequenceInt64(ctx, TABLE_USERUSEDMODULE, useds_group.Count()).ToList();
            for (int index = 0; index < useds_group.Count(); index++)
            {
                var used = new UserUsedModule();
                used.FId = ids[index];
                // GroupBy never yields an empty group, so FirstOrDefault returns an element; user
                // and date come from the group's first member.
                used.FUserId = useds_group[index].FirstOrDefault().FUserId;
                used.FDate = useds_group[index].FirstOrDefault().FDate;
                // The group's subsystems are joined with commas: members with A and B give "A,B",
                // and an empty subsystem still adds an entry.
                used.FSubSys = string.Join(",", useds_group[index].Select(g => g.FSubSys).ToList());

                useds_result.Add(used);
            }


            return useds_result;
        }

        private DataTable PrepareUserUsedModulesDataTable()
        {
            // The column names line up with the @-parameters of the insert in
            // FillInUserUsedModules.
            return new DataTable(TABLE_USERUSEDMODULE)
            {
                Columns = {
                    new DataColumn("FID", typeof(long)),
                    new DataColumn("FUSERID", typeof(long)),
                    new DataColumn("FDATE", typeof(DateTime)),
                    new DataColumn("FSUBSYS", typeof(string))
                }
            };
        }

        private void BuildUserUsedModulesDataTable(List<UserUsedModule> useds_group, DataTable dt)
        {
            foreach (var used in useds_group)
            {
                var row = dt.NewRow();
                row["FID"] = used.FId;
                row["FUSERID"] = used.FUserId;
                row["FDATE"] = used.FDate;
                row["FSUBSYS"] = used.FSubSys;
                dt.Rows.Add(row);
            }
        }

        private void CleanUserUsedModules(Context ctx)
        {
            var sql_clean_user_used_modules = $" delete {TABLE_USERUSEDMODULE} where FDate between {{ts'{_time_start}'}} and {{ts'{_time_end}'}} ";
            DBUtils.Execute(ctx, sql_clean_user_used_modules);
        }

        private void FillInUserUsedModules(Context ctx, DataTable dt)
        {
            var sql_insert = $" insert into {TABLE_USERUSEDMODULE}(FID, FUSERID, FDATE, FSUBSYS) values(@FID, @FUSERID, @FDATE, @FSUBSYS) ";
            DBUtils.BulkInserts(ctx, sql_insert, "", dt);
        }


        private DataTable QueryUserOnlineStatistics(Context ctx)
        {
            // Detail rows in the window are summed per user, date and app groups, then full outer
            // joined with module rows on user and date. A side with no match gets 0 duration,
            // empty app groups or empty modules. A user with several app-group values on one date
            // yields one row for each value, all carrying the same modules. FId starts as 0 and is
            // replaced in FixIds4UserOnlineStatistics.
            var sql_user_online_statistics = $@" select 0 as FId, td.FUserId, u.FUSERACCOUNT as FUserAccount, u.FNAME as FUserName, u.FFORBIDSTATUS as FIsForbidden, td.FDate, td.FOnlineDuration, td.FAppGroups, td.FSubSys as FUsedModules from 
                (
	                select 
		                case when detail.FUserId is not null then detail.FUserId else uum.FUserId end FUserId,
		                case when detail.FDate is not null then detail.FDate else uum.FDate end FDate,
		                case when detail.FOnlineDuration is not null then detail.FOnlineDuration else 0 end FOnlineDuration,
		                case when detail.FAppGroups is not null then detail.FAppGroups else '' end FAppGroups, 
		                case when uum.FSubSys is not null then uum.FSubSys else '' end FSubSys 
	                from 
	                (
		                select 
			                FUserId, FDate, sum(FOnlineDuration) as FOnlineDuration, FAppGroups
		                from (select FUserId, FDate, FOnlineDuration, FAppGroups from {TABLE_USERONLINE_DETAIL} where FDate between {{ts'{_time_start}'}} and {{ts'{_time_end}'}} ) t
		                group by FUserId, FDate, FAppGroups
	                ) detail 
	                full outer join {TABLE_USERUSEDMODULE} uum on detail.FUserId = uum.FUserId and detail.FDate = uum.FDate
                ) td
                left join {TABLE_USER} u on td.FUserId = u.FUSERID
                order by fdate desc ";



            return DBUtils.ExecuteDataSet(ctx, sql_user_online_statistics).Tables[0];
        }


        private void FixIds4UserOnlineStatistics(Context ctx, DataTable table)
        {
            int count = table.Rows.Count;
            // Ids follow the table's row order, which the query sorts by date descending.
            List<long> ids = ServiceHelper.GetService<IDBService>().GetSequenceInt64(ctx, TABLE_USERONLINE_STATISTICS, count).ToList();
            for (int index = 0; index < count; index++)
            {
                table.Rows[index]["FId"] = ids[index];
            }
        }

        private void FixMeta4UserOnlineStatistics(Context ctx, DataTable table)
        {
            table.TableName = TABLE_USERONLINE_STATISTICS;

            // Columns are renamed by position, so the select in QueryUserOnlineStatistics must
            // keep its column order; the new names match the parameters of the insert in
            // FillUserOnlineStatistics.
            table.Columns[0].ColumnName = "FID";
            table.Columns[1].ColumnName = "FUSERID";
            table.Columns[2].ColumnName = "FUSERACCOUNT";
            table.Columns[3].ColumnName = "FUSERNAME";
            table.Columns[4].ColumnName = "FISFORBIDDEN";
            table.Columns[5].ColumnName = "FDATE";
            table.Columns[6].ColumnName = "FONLINEDURATION";
            table.Columns[7].ColumnName = "FAPPGROUPS";
            table.Columns[8].ColumnName = "FUSEDMODULES";

            table.Columns[0].DataType = typeof(long);
            table.Columns[1].DataType = typeof(long);
            table.Columns[2].DataType = typeof(string);
            table.Columns[3].DataType = typeof(string);
            table.Columns[4].DataType = typeof(char);
            table.Columns[5].DataType = typeof(DateTime);
            table.Columns[6].DataType = typeof(long);
            table.Columns[7].DataType = typeof(string);
            table.Columns[8].DataType = typeof(string);
        }

        private void CleanUserOnlineStatistics(Context ctx)
        {
            // Uses the same window as the detail query, so the rows for those dates are removed
            // before the new ones are inserted.
            var sql_clean_user_online_statistics = $" delete from {TABLE_USERONLINE_STATISTICS} where FDate between {{ts'{_time_start}'}} and {{ts'{_time_end}'}} ";
            DBUtils.Execute(ctx, sql_clean_user_online_statistics);
        }

        private void FillUserOnlineStatistics(Context ctx, DataTable table)
        {
            var table_name = TABLE_USERONLINE_STATISTICS;
            var sql_insert = $@" insert into {table_name}(FID
                , FUSERID
                , FUSERACCOUNT
                , FUSERNAME
                , FISFORBIDDEN
                , FDATE
                , FONLINEDURATION
                , FAPPGROUPS
                , FUSEDMODULES
            ) 
                values(@FID
                , @FUSERID
                , @FUSERACCOUNT
                , @FUSERNAME
                , @FISFORBIDDEN
                , @FDATE
                , @FONLINEDURATION
                , @FAPPGROUPS
                , @FUSEDMODULES)";

            DBUtils.BulkInserts(ctx, sql_insert, "", table);
        }
    }
}
