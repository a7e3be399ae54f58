/*
 * Writes per-day operation statistics into T_BAS_LOGBOARDDAY and deletes that table's rows within
 * a time range, using the Context given at construction for every database call. Insert ids come
 * from a sequence reserved in one call for the whole batch, and all inserts are sent together
 * through ExecuteBatch.
 */
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using System.Transactions;
using System.Linq;
using Kingdee.BOS.BusinessEntity.OperateLogBoard;

namespace Kingdee.BOS.App.LogService.OperateLogBoard
{
    public class LogBoardWriter
    {
        public Context Context { get; private set; }

        /// <summary>
        /// Writer
        /// </summary>
        public LogBoardWriter(Context ctx)
        {
            this.Context = ctx;
        }

        /// <summary>
        /// 分天统计的数据写入日志看板
        /// </summary>
        /// <param name="objOpDayList"></param>
        public void BatchInsertLogBoardDay(List<ObjOperateDayStastic> objOpDayList)
        {
            if (objOpDayList == null || objOpDayList.Count < 1)
            {
                return;
            }
            List<SqlObject> sqlList = new List<SqlObject>();
            IDBService dbService = ServiceFactory.GetDBService(this.Context);
            // One id is reserved per item up front. seqId[i] pairs ids with items in list order,
            // so the array length equals the item count.
            long[] seqId = dbService.GetSequenceInt64(Context, "T_BAS_LOGBOARDDAY", objOpDayList.Count).ToArray();
            int i = 0;
            foreach (ObjOperateDayStastic item in objOpDayList)
            {
                // Values are bound as parameters rather than formatted into the SQL text.
                // ObjectTypeId and OperateName go as AnsiString, and both time figures go as
                // Decimal.
                string sqlCommand = "INSERT INTO T_BAS_LOGBOARDDAY (FID,FOBJECTTYPEID,FOPERATENAME,FDATETIME,FNUMOFTIMES,FAVGTIMECONSUMED,FSUMTIMECONSUMED) VALUES (@FID,@FOBJECTTYPEID,@FOPERATENAME,@FDATETIME,@FNUMOFTIMES,@FAVGTIMECONSUMED,@FSUMTIMECONSUMED)";
                List<SqlParam> objParam = new List<SqlParam>();
                objParam.Add(new SqlParam("@FID", KDDbType.Int64, seqId[i]));
                objParam.Add(new SqlParam("@FOBJECTTYPEID", KDDbType.AnsiString, item.ObjectTypeId));
                objParam.Add(new SqlParam("@FOPERATENAME", KDDbType.AnsiString, item.OperateName));
                objParam.Add(new SqlParam("@FDATETIME", KDDbType.DateTime, item.OperateDate));
                objParam.Add(new SqlParam("@FNUMOFTIMES", KDDbType.Int32, item.NumOfTimes));
                objParam.Add(new SqlParam("@FAVGTIMECONSUMED", KDDbType.Decimal, item.AvgTimeConsumed));
                objParam.Add(new SqlParam("@FSUMTIMECONSUMED", KDDbType.Decimal, item.SumTimeConsumed));
                sqlList.Add(new SqlObject(sqlCommand, objParam));
                i++;
            }

            DBUtils.ExecuteBatch(this.Context, sqlList);
        } /// <summary>
          /// 清除日志看板的历史数据
          /// </summary>
          /// <param name="startTime"></param>
          /// <param name="endTime"></param>
        public void ClearHistroy(DateTime startTime, DateTime endTime)
        {
            // An empty or reversed range deletes nothing; for example, start equal to end returns
            // at once.
            if(startTime >= endTime)
            {
                return;
            }
            // Passing true adds the lower bound, giving startTime < FDATETIME < endTime. Both ends
            // are exclusive, so rows stamped exactly at either bound are kept.
            SqlObject sqlObject = BuildClearHisSqlObject(startTime, endTime, true);
            DBUtils.Execute(this.Context, sqlObject.Sql, sqlObject.Param);
        }

        /// <summary>
        /// Without isStartTime, the statement deletes every row before endTime whatever startTime
        /// is. The default is false, so callers must pass true to bound the range from below.
        /// </summary>
        protected SqlObject BuildClearHisSqlObject(DateTime startTime, DateTime endTime, bool isStartTime = false)
        {
            List<SqlParam> sqlParam = new List<SqlParam>();
            string sql = "DELETE FROM T_BAS_LOGBOARDDAY WHERE FDATETIME < @ENDTIME";
            sqlParam.Add(new SqlParam("@ENDTIME", KDDbType.DateTime, endTime));
            if (isStartTime)
            {
                sql = sql + " AND FDATETIME > @STARTTIME";
                sqlParam.Add(new SqlParam("@STARTTIME", KDDbType.DateTime, startTime));
            }
            return new SqlObject(sql, sqlParam);

        }

    }


}
