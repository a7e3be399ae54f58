/*
 * Builds a per-user yearly usage report in database tables during a hard-coded date window, and
 * only until one complete result exists. StartStatistics checks the clock, then asks IsTaskBeenRun
 * whether T_BAS_YEARLYREPORT already holds a row for every user who logged in during the report
 * year; if not, Statistics runs each step inside one transaction scope. StatisticsLogin clears and
 * refills T_BAS_YEARLYREPORT with one row per user, and every later step only updates rows that
 * already exist there, so it must run first. Each step chooses a SQL Server UPDATE or a MERGE
 * statement by ctx.DatabaseType and runs nothing for any other database type.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Linq;
using System.Transactions;

namespace Kingdee.BOS.App.LogService.LocalData
{
    /// <summary>
    /// Holds no fields, so all state lives in the report tables and each run reads it fresh from
    /// the database.
    /// </summary>
    class YearlyReportTask : AbstractLocalDataStatisticsTask
    {
        /// <summary>
        /// Entry point called by the scheduler; decides whether this run does any work at all.
        /// </summary>
        public override void StartStatistics(Context ctx, Schedule schedule)
        {
            // The date checks come first, so outside the window the two count queries in
            // IsTaskBeenRun are never sent. DateTime.Parse of a date-only string yields midnight,
            // so the upper bound admits only the first instant of its day.
            if (DateTime.Now >= DateTime.Parse("2018-01-29") && DateTime.Now <= DateTime.Parse("2018-03-01") && !IsTaskBeenRun(ctx))
            {
                //执行统计
                Statistics(ctx);
            }
        }

        //判断是否已经执行过统计，通过数据库判断
        private bool IsTaskBeenRun(Context ctx)
        {
            // Starts as false, so a missing row or a null count from either query means the
            // statistics are treated as not yet run.
            bool result = false;
            // Counts every row in the report table, whatever user it belongs to.
            string sql1 = @" select count(1) as counts from T_BAS_YEARLYREPORT ";
            // Counts distinct users with any monthly login row in the report year; BETWEEN
            // includes both bounds. StatisticsLogin inserts exactly one report row per such user
            // over the same range, so a finished run makes the two counts equal.
            string sql2 = @" select count(1) as counts from ( select distinct FUSERID from T_BAS_USERLOGINMONTH where FMONTH between {ts'2017-01-01 00:00:00'} and {ts'2018-01-01 00:00:00'} ) Ta ";
            DynamicObject reportCounts = DBUtils.ExecuteDynamicObject(ctx, sql1).FirstOrDefault();
            DynamicObject userCounts = DBUtils.ExecuteDynamicObject(ctx, sql2).FirstOrDefault();
            // Done when report rows are at least the user count. Example: 42 report rows against
            // 42 users returns true and the run is skipped; 40 against 42 returns false, and
            // Statistics rebuilds everything, including the rows already there.
            if (reportCounts != null && userCounts != null && reportCounts["counts"] != null && userCounts["counts"] != null && Convert.ToInt32(reportCounts["counts"]) >= Convert.ToInt32(userCounts["counts"]))
            {
                result = true;
            }


            return result;
        }

        private void Statistics(Context ctx)
        {
            // Required joins an ambient transaction if one exists or starts one. Complete is
            // reached only after all five steps return, so an exception in any step leaves the
            // scope uncompleted when it is disposed, and the earlier deletes and inserts are not
            // committed with it.
            using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                // Must stay first: it deletes and refills T_BAS_YEARLYREPORT, and the later steps
                // only update rows that join to it, so users without a login row never get report
                // values.
                StatisticsLogin(ctx);
                StatisticsForms(ctx);
                StatisticsWorkflow(ctx);
                StatisticsUnusedObjectType(ctx);
                // Runs last, and its three passes overwrite FKeyWord in a fixed order that decides
                // the final value.
                StatisticsKeyWord(ctx);
                scope.Complete();
            }
        }

        /// <summary>
        /// Rebuilds the base report rows with total login days and online duration per user, then
        /// fills the earliest login time, the latest operation time and that operation's form.
        /// </summary>
        private void StatisticsLogin(Context ctx)
        {
            //a.累计登录N天,FDays
            string deletesql = "delete from T_BAS_YEARLYREPORT";
            // Clears every row, not only the report year, so users who no longer have login data
            // in the range drop out of the report.
            DBUtils.Execute(ctx, deletesql);

            //b.累计在线N小时,FDuration
            string sql1 = @" insert into T_BAS_YEARLYREPORT(FuserId, FDays, FDuration) 
                select fuserid, sum(flogindays) as days, sum(ftotalduration) as durations 
                from (select fuserid, flogindays,ftotalduration, row_number() over(partition by fuserid, FMONTH order by fmonth asc) as frank 
                from T_BAS_USERLOGINMONTH where FMONTH between {ts'2017-01-01 00:00:00'} and {ts'2018-01-01 00:00:00'}) t 
                where frank =1 group by fuserid ";

            // ROW_NUMBER per user and month keeps one row per month before summing. Example: two
            // January rows of 3 days each plus a February row of 5 days give FDays 8, not 11.
            // Which duplicate survives is not fixed, since the ordering column is also a partition
            // key.
            DBUtils.Execute(ctx, sql1);

            //c.最早登录时间，选择的月内的FEarliest(同时满足月分表时间和每个小时内时间最靠前的那条数据)
            string earlyMsSql = @"/*dialect*/ update Td set Td.FEarliest=Te.FEARLISTTIME from T_BAS_YEARLYREPORT Td 
                inner join ( 
                select FUSERID, FEARLISTTIME from (
                select Ta.FUSERID, Ta.FEARLISTTIME, row_number() over(partition by Ta.fuserid order by Ta.fuserid) as franks 
                from T_BAS_USERLOGINMONTH Ta 
                inner join 
                (select FUSERID, Min(convert(varchar,FEARLISTTIME,14)) as MinTime 
                from T_BAS_USERLOGINMONTH group by FUSERID) Tb
                on Ta.FUSERID = Tb.FUSERID and convert(varchar,Ta.FEARLISTTIME,14) = Tb.MinTime
                    where Ta.FMONTH between Convert(datetime,'20170101',112) and Convert(datetime,'20180101',112)) Tc 
                where Tc.franks =1) Te on Td.FUserId=Te.FUSERID ";
            // Both early statements take, per user, the smallest time-of-day string over all rows
            // of T_BAS_USERLOGINMONTH, then keep the report-year rows whose FEARLISTTIME has that
            // time of day, one per user, and copy the full value into FEarliest. Zero-padded
            // 24-hour formats (style 14 in SQL Server, hh24:mi:ss here) make string order match
            // clock order. Example: 08:15:00 and 07:59:30 give '07:59:30'. If that earliest time
            // of day occurs only outside the report year, no row matches and FEarliest stays
            // unset.
            string earlyOrSql = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Td
                using( select FUSERID, FEARLISTTIME from (
                select Ta.FUSERID, Ta.FEARLISTTIME, row_number() over(partition by Ta.fuserid order by Ta.fuserid) as franks 
                from T_BAS_USERLOGINMONTH Ta 
                inner join 
                (select FUSERID, Min(to_char(FEARLISTTIME,'hh24:mi:ss')) as MinTime 
                from T_BAS_USERLOGINMONTH group by FUSERID) Tb
                on Ta.FUSERID = Tb.FUSERID and to_char(Ta.FEARLISTTIME,'hh24:mi:ss') = Tb.MinTime 
                    where Ta.FMONTH between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd') ) Tc 
                where Tc.franks =1) Te on (Td.FUserId=Te.FUSERID)
                when matched then 
                  update set Td.FEarliest=Te.FEARLISTTIME ";
            // SQL Server gets an UPDATE with a join; Oracle, DM and KINGBASE get the MERGE form.
            // For any other database type neither statement runs and the column keeps its inserted
            // value.
            if (ctx.DatabaseType == DatabaseType.MSSQL)
            {
                DBUtils.ExecuteWithTime(ctx, earlyMsSql, null, 1800);
            }
            else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
            {
                DBUtils.ExecuteWithTime(ctx, earlyOrSql, null, 1800);
            }

            //d.最晚登录时间，选择的月内的lastest(同时满足月分表时间和每个小时内时间最靠后的记录)
            string lateMsSql = @"/*dialect*/ update Td set Td.FLatest=Te.FDateTime, Td.FLateFormId=Te.FOBJECTTYPEID FROM T_BAS_YEARLYREPORT Td 
                inner join(                
                select FUSERID, FDateTime, FOBJECTTYPEID FROM (
                select Ta.FUserId, Ta.FDateTime, Ta.FOBJECTTYPEID,row_number() over(partition by Ta.FUSERID ORDER BY Ta.FUSERID) AS franks from (select FUSERID, FDATETIME, FOBJECTTYPEID from T_BAS_OPERATELOG union all select FUSERID, FDATETIME, FOBJECTTYPEID from T_BAS_OPERATELOGbk) Ta 
                inner join 
                (SELECT FUSERID, Max(convert(varchar, FDATETIME,14)) as MaxTime
                from (select FUSERID, FDATETIME from T_BAS_OPERATELOG where FObjectTypeID <> 'BOS_MainConsole' union all select FUSERID, FDATETIME from T_BAS_OPERATELOGbk where FObjectTypeID <> 'BOS_MainConsole') Tf where  FDATETIME between convert(datetime, '20170101',112) and  convert(datetime,'20180101',112) group by FUSERID) Tb
                on Ta.FUserId=Tb.FUSERID and Convert(Varchar, Ta.FDATETIME,14)=Tb.MaxTime ) Tc
                where Tc.franks=1) Te on Td.FUserId=Te.FUSERID ";
            // The late statements find the largest time-of-day across the live and backup
            // operation logs, ignoring BOS_MainConsole rows and rows outside the report year, then
            // join back to the combined logs without those filters and keep one match per user.
            // FLatest and FLateFormId are set from the same matched row, so they always agree with
            // each other. Users with no qualifying log row keep both columns unset.
            string lateOrSql = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Td
                using (
                select FUSERID, FDATETIME, FOBJECTTYPEID FROM (
                select Ta.FUserId, Ta.FDATETIME, Ta.FOBJECTTYPEID,row_number() over(partition by Ta.FUSERID ORDER BY Ta.FUSERID) AS franks from (select FUSERID, FDATETIME, FOBJECTTYPEID from T_BAS_OPERATELOG union all select FUSERID, FDATETIME, FOBJECTTYPEID from T_BAS_OPERATELOGbk) Ta 
                inner join 
                (SELECT FUSERID, Max(to_char( FDATETIME,'hh24:mi:ss')) as MaxTime
                from (select FUSERID, FDATETIME from T_BAS_OPERATELOG where FObjectTypeID <> 'BOS_MainConsole' union all select FUSERID, FDATETIME from T_BAS_OPERATELOGbk where FObjectTypeID <> 'BOS_MainConsole') Tf where FDATETIME between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd') group by FUSERID) Tb
                on Ta.FUserId=Tb.FUSERID and to_char( Ta.FDATETIME,'hh24:mi:ss')=Tb.MaxTime ) Tc
                where Tc.franks=1
                ) Te on (Td.FUserId=Te.FUSERID)
                when matched then 
                  update set Td.FLatest=Te.FDATETIME, Td.FLateFormId=Te.FOBJECTTYPEID ";
            if (ctx.DatabaseType == DatabaseType.MSSQL)
            {
                DBUtils.ExecuteWithTime(ctx, lateMsSql, null, 1800);
            }
            else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
            {
                DBUtils.ExecuteWithTime(ctx, lateOrSql, null, 1800);
            }
        }

        /// <summary>
        /// Rebuilds the top-forms table and sets each user's main working period from save
        /// operations.
        /// </summary>
        private void StatisticsForms(Context ctx)
        {
			//a.常用的5个单据 统计时间范围内的 使用月分表t_BAS_OPERACTIVETRACKMONTH；
			//删除记录
			string sql = " delete from T_BAS_YEARLYREPORTFORMS";
			// Empties T_BAS_YEARLYREPORTFORMS entirely before the insert below, so reruns do not
			// pile up rows.
			DBUtils.Execute(ctx, sql);
			//获取统计结果并更新表T_BAS_YEARLYREPORTFORMS
			string sql1 = @" insert into T_BAS_YEARLYREPORTFORMS 
                select newid(), FUSERID, FOBJECTTYPEID, counts from
                (select FUSERID, FOBJECTTYPEID, sum(fcounts) as counts, row_number() over(partition by FUSERID order by sum(fcounts) desc) franks
                from T_BAS_OPERATIVETRACKMONTH where fmonth between {ts'2017-01-01 00:00:00'} and {ts'2018-01-01 00:00:00'}
                group by FUSERID, FOBJECTTYPEID ) Ta where franks<6 ";
			// Sums monthly usage counts per user and object type, ranks each user's types by that
			// sum descending, and keeps ranks 1 to 5 (franks<6). Equal sums are ranked in no fixed
			// order, so which form takes fifth place can vary. The insert has no column list, so
			// it depends on the table's column order: new id, user, object type, count.
			DBUtils.Execute(ctx, sql1);

			//b.统计用户主要的工作时间，将时间分为0~12,12~18,18-24三个时间段，在保存的时候统计三个时间段保存进行保存的次数，
			//选取最大的一个时间段保存的时间范围进行统计。
			string msSql3 = "/*dialect*/ update Td set Td.FWorkTime=Te.FSection from T_BAS_YEARLYREPORT Td inner join\r\n" +
						  "(select FUSERID, FSECTION from\r\n" +
						  "(select FUSERID, FSection, count(1) as counts, row_number() over(partition by FUSERID order by count(1) desc) as franks from\r\n" +
						  "(select FUSERID, case when FDATETIME < '12:00:00:000' then '0' when FDATETIME >='12:00:00:000' and FDATETIME<'18:00:00:000' then '1' when FDATETIME>='18:00:00:000' then '2' end as FSection FROM \r\n" +
						  "(select FUSERID, convert(varchar,fdatetime,14) as FDATETIME  from T_BAS_OPERATELOG where FOPERATENAME='保存' or lower(FOPERATENAME)='save') Ta) Tb group by FUSERID,FSection) Tc where franks=1) Te on Td.FUSERID=Te.FUSERID ";

			// Each save operation in T_BAS_OPERATELOG is bucketed by its time-of-day string: '0'
			// before noon, '1' from noon until 18:00, '2' from 18:00 on; the bucket with most
			// saves becomes FWorkTime. Example: saves at 09:10, 10:00 and 14:30 give 2 for '0' and
			// 1 for '1', so FWorkTime is '0'. Only the live log is read and no date filter
			// applies.
			string orSql3 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Td
                using(select FUSERID, FSECTION from
                (select FUSERID, FSection, count(1) as counts, row_number() over(partition by FUSERID order by count(1) desc) as franks from
                (select FUSERID, case when FDATETIME < '12:00:00:000' then '0' when FDATETIME >='12:00:00:000' and FDATETIME<'18:00:00:000' then '1' when FDATETIME>='18:00:00:000' then '2' end as FSection FROM 
                (select FUSERID, to_char(fdatetime,'hh24:mi:ss') as FDATETIME  from T_BAS_OPERATELOG where FOPERATENAME='保存' or lower(FOPERATENAME)='save') Ta) Tb group by FUSERID,FSection) Tc where franks=1) Te 
                on (Td.FUSERID=Te.FUSERID)
                when matched then
                  update set Td.FWorkTime=Te.FSection ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql3, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql3, null, 1800);
			}
		}

		/// <summary>
		/// Sets FMsgSend and FMsgReceive to the number of t_BAS_WARNMERGEMESSAGE rows each user
		/// sent or received with FCREATETIME in the report year; users with no such messages keep
		/// the columns unset.
		/// </summary>
		private void StatisticsMsgCounter(Context ctx)
		{
			//部分客户单个用户的消息数目过多，导致统计功能超时，暂时去掉消息统计部分，如有需要时再恢复该功能
			//c. 消息统计

			string msSql = "/*dialect*/ update Tb set Tb.FMsgSend= Ta.counts from T_BAS_YEARLYREPORT Tb inner join\r\n" +
							 "(select FSENDERID, count(1) as counts from t_BAS_WARNMERGEMESSAGE \r\n" +
							 "where FCREATETIME between '2017-01-01 00:00:00' and '2018-01-01 00:00:00' group by FSENDERID) Ta\r\n" +
							 "on Ta.FSENDERID=Tb.FUserId ";

			string orSql = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Tb
                using(select FSENDERID, count(1) as counts from t_BAS_WARNMERGEMESSAGE 
                where FCREATETIME between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd') group by FSENDERID) Ta
                on (Ta.FSENDERID=Tb.FUserId)
                when matched then
                  update set Tb.FMsgSend=Ta.counts";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				// The sent count goes through plain Execute, while the received count below uses
				// ExecuteWithTime with the 1800 argument like the other long statements.
				DBUtils.Execute(ctx, msSql);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.Execute(ctx, orSql);
			}

			string msSql2 = "/*dialect*/ update Tb set Tb.FMsgReceive= Ta.counts from T_BAS_YEARLYREPORT Tb inner join\r\n" +
							 "(select FRECEIVERID, count(1) as counts from t_BAS_WARNMERGEMESSAGE \r\n" +
							 "where FCREATETIME between '2017-01-01 00:00:00' and '2018-01-01 00:00:00' group by FRECEIVERID) Ta\r\n" +
							 "on Ta.FRECEIVERID=Tb.FUserId ";

			string orSql2 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Tb
                using(select FRECEIVERID, count(1) as counts from t_BAS_WARNMERGEMESSAGE 
                where FCREATETIME between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd') group by FRECEIVERID) Ta
                on (Ta.FRECEIVERID=Tb.FUserId)
                when matched then
                  update set Tb.FMsgReceive=Ta.counts ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql2, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql2, null, 1800);
			}
		}

		/// <summary>
		/// Fills three workflow figures per user from the live and history process tables: total
		/// process involvements, the originator who sent the user most processes, and the receiver
		/// the user sent most processes to.
		/// </summary>
		private void StatisticsWorkflow(Context ctx)
		{
			//流程数据统计要用到两个流程的实例表T_WF_PROCINST和T_WF_PROCINSTHIS
			string msSqlWorkFlowStatistics = "/*dialect*/ update Tg set Tg.FWorkFlowCounts=Tf.countsall from T_BAS_YEARLYREPORT Tg \r\n" +
							  "inner join \r\n" +
							  "(select Te.fuserid, sum(counts) as countsall from T_SEC_USER Te inner join \r\n" +
							  "(select FORIGINATORID, FRECEIVERID, count(1) counts from \r\n" +
							  "(select * from \r\n" +
							  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P \r\n" +
							  "INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
							  "INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID\r\n" +
							  "INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
							  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
							  ") Ta\r\n" +
							  "Union\r\n" +
							  "select * from \r\n" +
							  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P \r\n" +
							  "INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
							  "INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID\r\n" +
							  "INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
							  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
							  ") Tb\r\n" +
							  ")Tc group by FORIGINATORID, FRECEIVERID) Td \r\n" +
							  "on Te.FUSERID=Td.FORIGINATORID or Te.FUSERID=Td.FRECEIVERID group by Te.FUSERID) Tf on Tf.FUSERID=Tg.FUserId ";

			// Rows come from joining each process instance to its assignments, approval
			// assignments and approval items with both statuses '1', for the live and the history
			// tables; UNION drops rows present in both. Counting per (originator, receiver) pair
			// and summing every pair where the user is either side gives FWorkFlowCounts. Example:
			// pairs (A,B) with 3 instances and (B,C) with 2 give A 3, B 5, C 2. A pair whose
			// originator is also its receiver matches that user once, so it counts once.
			string orSqlWorkFlowStatistics = @"/*dialect*/ Merge into T_BAS_YEARLYREPORT Tg
                using(
                     select Te.fuserid, sum(counts) as countsall from T_SEC_USER Te inner join 
                         (select FORIGINATORID, FRECEIVERID, count(1) counts from 
                         (select * from 
                         (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P 
                         INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID
                         INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID
                         INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                         WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                         ) Ta
                         Union
                         select * from 
                         (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P 
                         INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID
                         INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID
                         INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                         WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                         ) Tb
                         )Tc group by FORIGINATORID, FRECEIVERID) Td 
                         on Te.FUSERID=Td.FORIGINATORID or Te.FUSERID=Td.FRECEIVERID group by Te.FUSERID
                ) Tf on ( Tf.FUSERID=Tg.FUserId)
                when matched then
                  update set Tg.FWorkFlowCounts=Tf.countsall ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSqlWorkFlowStatistics, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSqlWorkFlowStatistics, null, 1800);
			}

			//上游流程人员统计 - UpStreamCounts为次数，UpStreamId为流程发起人员
			string msSql5 = "/*dialect*/ update Te set Te.UpStreamCounts= Td.counts, Te.UpStreamId= Td.FORIGINATORID from T_BAS_YEARLYREPORT Te inner join\r\n" +
						  "(select FORIGINATORID, FRECEIVERID, count(1) counts, ROW_NUMBER() over(partition by FRECEIVERID order by count(1) desc) as franks from \r\n" +
						  "(select * from \r\n" +
						  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P \r\n" +
						  "INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
						  "INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID\r\n" +
						  "INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
						  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
						  ") Ta\r\n" +
						  "Union\r\n" +
						  "select * from \r\n" +
						  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P \r\n" +
						  "INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
						  "INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID\r\n" +
						  "INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
						  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
						  ") Tb\r\n" +
						  ")Tc group by FORIGINATORID,FRECEIVERID\r\n" +
						  ")Td on Td.FRECEIVERID=Te.FUserId and franks=1 ";

			// For each receiver the pairs are ranked by instance count, highest first, and only
			// rank 1 is joined, so UpStreamId is the originator who sent that user most processes
			// and UpStreamCounts is that count. Example: receiver B with 4 from A and 2 from C
			// gets A and 4. Equal counts leave the choice to the database's ordering.
			string orSql5 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Te
                using(select FORIGINATORID, FRECEIVERID, count(1) counts, ROW_NUMBER() over(partition by FRECEIVERID order by count(1) desc) as franks from 
                (select * from 
                (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P 
                INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID
                INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID
                INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                ) Ta
                Union
                select * from 
                (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P 
                INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID
                INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID
                INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                ) Tb
                )Tc group by FORIGINATORID,FRECEIVERID
                )Td on (Td.FRECEIVERID=Te.FUserId and franks=1)
                when matched then 
                  update set Te.UpStreamCounts=Td.counts, Te.UpStreamId=Td.FORIGINATORID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql5, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql5, null, 1800);
			}

			//下游流程人员统计
			string msSql6 = "/*dialect*/ update Te set Te.DownStreamCounts= Td.counts, Te.DownStreamId= Td.FRECEIVERID from T_BAS_YEARLYREPORT Te inner join\r\n" +
						  "(select FORIGINATORID, FRECEIVERID, count(1) counts, ROW_NUMBER() over(partition by FORIGINATORID order by count(1) desc) as franks from \r\n" +
						  "(select * from \r\n" +
						  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P \r\n" +
						  "INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
						  "INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID\r\n" +
						  "INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
						  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
						  ") Ta\r\n" +
						  "Union\r\n" +
						  "select * from \r\n" +
						  "(select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P \r\n" +
						  "INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID\r\n" +
						  "INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID\r\n" +
						  "INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID \r\n" +
						  "WHERE P.FSTATUS='1'  and I.FSTATUS='1'\r\n" +
						  ") Tb\r\n" +
						  ")Tc group by FORIGINATORID,FRECEIVERID\r\n" +
						  ")Td on Td.FORIGINATORID=Te.FUserId and franks=1 ";

			// Mirror of the upstream step: ranking is per originator, so DownStreamId is the
			// receiver who got most of the user's processes and DownStreamCounts is that count.
			string orSql6 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Te
                using(select FORIGINATORID, FRECEIVERID, count(1) counts, ROW_NUMBER() over(partition by FORIGINATORID order by count(1) desc) as franks from 
                (select * from 
                (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINST P 
                INNER JOIN T_WF_ASSIGN S ON S.FPROCINSTID=P.FPROCINSTID
                INNER JOIN T_WF_APPROVALASSIGN A ON A.FASSIGNID=S.FASSIGNID
                INNER JOIN T_WF_APPROVALITEM I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                ) Ta
                Union
                select * from 
                (select distinct P.FORIGINATORID, I.FRECEIVERID, A.FOBJECTTYPEID, P.FPROCINSTID FROM T_WF_PROCINSTHIS P 
                INNER JOIN T_WF_ASSIGNHIS S ON S.FPROCINSTID=P.FPROCINSTID
                INNER JOIN T_WF_APPROVALASSIGNHIS A ON A.FASSIGNID=S.FASSIGNID
                INNER JOIN T_WF_APPROVALITEMHIS I ON I.FAPPROVALASSIGNID = A.FAPPROVALASSIGNID 
                WHERE P.FSTATUS='1'  and I.FSTATUS='1'
                ) Tb
                )Tc group by FORIGINATORID,FRECEIVERID
                )Td on (Td.FORIGINATORID=Te.FUserId and franks=1)
                when matched then
                  update set Te.DownStreamCounts=Td.counts, Te.DownStreamId=Td.FRECEIVERID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql6, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql6, null, 1800);
			}
		}

		/// <summary>
		/// Sets FUnusedForm to one randomly chosen object type that appears in the operation logs
		/// during the report year but for which the user holds no matching permission.
		/// </summary>
		private void StatisticsUnusedObjectType(Context ctx)
		{
			//从操作日志出现过的单据中，随机选取一个用户没有权限的单据作为不常用单据

            string msSql7 = "/*dialect*/ update Td SET Td.FUnusedForm = Te.FOBJECTTYPEID from T_BAS_YEARLYREPORT Td inner join \r\n" +
                          "(select FUSERID, FOBJECTTYPEID FROM\r\n" +
                          "(select Ta.FUSERID, Ta.FOBJECTTYPEID as FOBJECTTYPEID, row_number() over(partition by Ta.fuserid order by newid()) as franks from \r\n" +
                          "(select FUSERID,obj.FOBJECTTYPEID from T_SEC_USER\r\n" +
                          "join (select distinct FOBJECTTYPEID from T_BAS_OPERATELOG \r\n" +
                          "    where FDATETIME between Convert(datetime,'20170101',112) and Convert(datetime,'20180101',112) \r\n" +
                          "union select distinct FOBJECTTYPEID from T_BAS_OPERATELOGBK \r\n" +
                          "    where FDATETIME between Convert(datetime,'20170101',112) and Convert(datetime,'20180101',112)) obj \r\n" +
                          "on obj.FOBJECTTYPEID is not null and obj.FOBJECTTYPEID <> ' ') Ta \r\n" +
                          "left join (select distinct u.FUSERID, f.FOBJECTTYPEID from T_SEC_USER u --用户\r\n" +
                          "inner join T_SEC_USERORG uo on uo.fuserid=u.FUSERID --用户分组\r\n" +
                          "inner join T_SEC_USERROLEMAP uor on uo.FENTITYID=uor.FENTITYID --用户组织关系\r\n" +
                          "inner join T_SEC_ROLE r on uor.FROLEID=r.FROLEID --角色\r\n" +
                          "inner join T_SEC_FUNCPERMISSION f on f.FROLEID=r.FROLEID --功能权限\r\n" +
                          "inner join T_SEC_FUNCPERMISSIONENTRY fe on f.FITEMID=fe.FITEMID --功能权限明细\r\n" +
                          "inner join T_META_FORMENUMITEM e1 on e1.FValue=fe.FPERMISSIONSTATUS and e1.FID='a1d6b10c-87d4-4fb0-97f8-3fa983f50c44' and e1.FSEQ=0 --枚举值表 是否有权的枚举 --0：有权\r\n" +
                          ") Tb on Ta.FUSERID=Tb.FUSERID and Ta.FOBJECTTYPEID=Tb.FOBJECTTYPEID where Tb.FOBJECTTYPEID is null ) Tc WHERE franks=1)Te on Td.FUserId=Te.FUSERID ";

            // Every user is paired with every distinct object type, not null and not a single
            // space, from the live and backup logs; the left join then removes pairs reachable
            // through user organization, role map, role, function permission and an entry whose
            // status matches one fixed enum row. Survivors are shuffled per user (newid or
            // dbms_random.value) and the first is taken, so each run can pick a different form. A
            // user holding that permission on every logged type keeps FUnusedForm unset.
            string orSql7 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Td
                using(select FUSERID, FOBJECTTYPEID FROM
                (select Ta.FUSERID, Ta.FOBJECTTYPEID as FOBJECTTYPEID, row_number() over(partition by Ta.fuserid order by dbms_random.value) as franks from 
                (select FUSERID,obj.FOBJECTTYPEID from T_SEC_USER
                join (select distinct FOBJECTTYPEID from T_BAS_OPERATELOG 
                    where FDATETIME between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd')
                union select distinct FOBJECTTYPEID from T_BAS_OPERATELOGBK 
                    where FDATETIME between to_date('2017-01-01','yyyy-MM-dd') and to_date('2018-01-01','yyyy-MM-dd')) obj 
                on obj.FOBJECTTYPEID is not null and obj.FOBJECTTYPEID <> ' ') Ta 
                left join (select distinct u.FUSERID, f.FOBJECTTYPEID from T_SEC_USER u --用户
                inner 
join T_SEC_USERORG uo on uo.fuserid=u.FUSERID --用户分组
                inner join T_SEC_USERROLEMAP uor on uo.FENTITYID=uor.FENTITYID --用户组织关系
                inner join T_SEC_ROLE r on uor.FROLEID=r.FROLEID --角色
                inner join T_SEC_FUNCPERMISSION f on f.FROLEID=r.FROLEID --功能权限
                inner join T_SEC_FUNCPERMISSIONENTRY fe on f.FITEMID=fe.FITEMID --功能权限明细
                inner join T_META_FORMENUMITEM e1 on e1.FValue=fe.FPERMISSIONSTATUS and e1.FID='a1d6b10c-87d4-4fb0-97f8-3fa983f50c44' and e1.FSEQ=0 --枚举值表 是否有权的枚举 --0：有权
                ) Tb on Ta.FUSERID=Tb.FUSERID and Ta.FOBJECTTYPEID=Tb.FOBJECTTYPEID where Tb.FOBJECTTYPEID is null ) Tc WHERE franks=1)Te on (Td.FUserId=Te.FUSERID) 
                when matched then 
                  update set Td.FUnusedForm=Te.FOBJECTTYPEID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql7, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql7, null, 1800);
			}
		}

		/// <summary>
		/// Assigns FKeyWord in three passes that each write the column, so their order decides the
		/// result.
		/// </summary>
		private void StatisticsKeyWord(Context ctx)
		{
			//第一种方案：如果存在审核日志，则是审核达人
            string msSql8 = "/*dialect*/ update Te set Te.FKeyWord = FID from T_BAS_YEARLYREPORT Te inner join \r\n" +
                          "(select FUSERID, FID from  \r\n" +
                          "(select FUSERID, FID, ROW_NUMBER() over(partition by FUSERID order by newid()) as franks from T_BAS_YEARLYREPORTKEYWORD Ta join\r\n" +
                          "(select FUSERID from (select FUSERID, count(1) counts from T_BAS_OPERATELOG where FOPERATENAME='审核' or lower(FOPERATENAME)='audit' group by FUSERID)Tb ) Tc on Ta.FType='0') Td where Td.franks=1) Tf on Te.FUserId=Tf.FUSERID";

            // Pass with FType '0': any user with at least one live-log operation named '审核' or,
            // ignoring case, 'audit' gets a random keyword of that type. The count per user is
            // computed but only the user id is used, and no date filter applies.
            string orSql8 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Te
                using(select FUSERID, FID from  
                (select FUSERID, FID, ROW_NUMBER() over(partition by FUSERID order by dbms_random.value) as franks from T_BAS_YEARLYREPORTKEYWORD Ta join
                (select FUSERID from (select FUSERID, count(1) counts from T_BAS_OPERATELOG where FOPERATENAME='审核' or lower(FOPERATENAME)='audit' group by FUSERID)Tb ) Tc on Ta.FType='0') Td where Td.franks=1) Tf 
                on (Te.FUserId=Tf.FUSERID)
                when matched then
                  update set Te.FKeyWord=Tf.FID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql8, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql8, null, 1800);
			}

			//第二种方案，如果没有审核,且有单据使用记录，则是财务专家
            string msSql9 = "/*dialect*/ update Tf set Tf.FKeyWord=FID from T_BAS_YEARLYREPORT Tf inner join \r\n" +
			"(select FUSERID, FID from\r\n" +
			"(select FUSERID, FID, row_number() over(partition by FUSERID order by newid()) as franks from T_BAS_YEARLYREPORTKEYWORD Tc join --获取type=1的随机关键词\r\n" +
			"(select FUSERID from\r\n" +
			"(select FUSERID, FOBJECTTYPEID, count(1) as counts, row_number() over( partition by FUSERID order by count(1) desc) as franks from T_BAS_OPERATELOG where FOBJECTTYPEID<>'BOS_MainConsole' group by FUSERID, FOBJECTTYPEID ) Ta where Ta.franks =1 --单据使用Top1（排除主控台）\r\n" +
			" and exists (select 1 from (select ot.FID as FFINFORM from T_META_OBJECTTYPE ot inner join T_META_SUBSYSTEM ss on ot.FSUBSYSID=ss.FID and (FTOPCLASSID='1' or FTOPCLASSID='b604ce92831b44a09f4025e73c6e141b' or FTOPCLASSID='99a03c3418e9459b99235e527402d88e' or FTOPCLASSID='575129755a0fbe') --财务领域的子系统\r\n" +
			") Tb where Ta.FOBJECTTYPEID=Tb.FFINFORM)) Td on Tc.FType='1' ) Te where franks=1)Tg on Tf.FUserId=Tg.FUSERID ";

            // Pass with FType '1': takes each user's most used object type in the live log,
            // excluding BOS_MainConsole, and checks whether its subsystem has one of four fixed
            // FTOPCLASSID values. This pass does not test whether pass one already set a keyword,
            // so a user matching both ends with a type '1' keyword. Ties for most used type are
            // ranked in no fixed order.
            string orSql9 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Tf
                using(select FUSERID, FID from
                (select FUSERID, FID, row_number() over(partition by FUSERID order by dbms_random.value) as franks from T_BAS_YEARLYREPORTKEYWORD Tc join --获取type=1的随机关键词
                (select FUSERID from
                (select FUSERID, FOBJECTTYPEID, count(1) as counts, row_number() over( partition by FUSERID order by count(1) desc) as franks from T_BAS_OPERATELOG where FOBJECTTYPEID<>'BOS_MainConsole' group by FUSERID, FOBJECTTYPEID ) Ta where Ta.franks =1 --单据使用Top1（排除主控台）
                 and exists (select 1 from (select ot.FID as FFINFORM from T_META_OBJECTTYPE ot inner join T_META_SUBSYSTEM ss on ot.FSUBSYSID=ss.FID and (FTOPCLASSID='1' or FTOPCLASSID='b604ce92831b44a09f4025e73c6e141b' or FTOPCLASSID='99a03c3418e9459b99235e527402d88e' or FTOPCLASSID='575129755a0fbe') --财务领域的子系统
                ) Tb where Ta.FOBJECTTYPEID=Tb.FFINFORM)) Td on Tc.FType='1' ) Te where franks=1)Tg on (Tf.FUserId=Tg.FUSERID)
                when matched then
                  update set Tf.FKeyWord=Tg.FID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql9, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql9, null, 1800);
			}

			//第三种方案，如果既没有审核，也没有单据使用记录，则获取type=2的随机关键词
            string msSql10 = "/*dialect*/ update Tc set Tc.FKeyWord =FID from T_BAS_YEARLYREPORT Tc inner join \r\n" +
                          "(select FUSERID, FID from\r\n" +
                          "(select FUSERID, FID, row_number() over(partition by FUSERID order by newid()) as franks from T_BAS_YEARLYREPORTKEYWORD Ta join --获取type=2的随机关键词\r\n" +
                          "T_BAS_YEARLYREPORT on Ta.FType='2' and ( FKeyWord is null or FKeyWord = '')) Tb where franks=1) Td on Tc.FUserId= Td.FUserId  ";

            // Pass with FType '2': only report rows whose FKeyWord is still null or blank, as each
            // dialect tests it, after the first two passes get a random type '2' keyword. If the
            // keyword table has no type '2' entry, those rows stay without a keyword.
            string orSql10 = @"/*dialect*/ merge into T_BAS_YEARLYREPORT Tc
                using(select FUSERID, FID from
                (select FUSERID, FID, row_number() over(partition by FUSERID order by dbms_random.value) as franks from T_BAS_YEARLYREPORTKEYWORD Ta join --获取type=2的随机关键词
                T_BAS_YEARLYREPORT on Ta.FType='2' and ( FKeyWord is null or FKeyWord = ' ')) Tb where franks=1) Td on (Tc.FUserId= Td.FUserId )
                when matched then
                  update set Tc.FKeyWord=Td.FID ";
			if (ctx.DatabaseType == DatabaseType.MSSQL)
			{
				DBUtils.ExecuteWithTime(ctx, msSql10, null, 1800);
			}
			else if (ctx.DatabaseType == DatabaseType.Oracle || ctx.DatabaseType == DatabaseType.DM || ctx.DatabaseType == DatabaseType.KINGBASE)
			{
				DBUtils.ExecuteWithTime(ctx, orSql10, null, 1800);
			}
		}
	}
}
