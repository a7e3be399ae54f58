/*
 * Serves a log dashboard with statistics on how long operations take, in two tiers.
 * GetOperateLogDay and GetOperateLogMultiDays read raw rows from the operation log and its detail
 * table, either the live pair or the backup pair, and group them into per-day totals keyed by
 * object type and operation name. The remaining readers query T_BAS_LOGBOARDDAY, the table those
 * per-day totals are stored in, to build a two-period comparison, a per-day trend or a top-N
 * ranking. Every query goes through DBUtils with the Context passed to the constructor, so a
 * reader built on another context reads that context's database.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.OperateLogBoard;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.LogService.OperateLogBoard
{
    public class LogBoardReader
    {
        public LogBoardReader(Context ctx)
        {
            Context = ctx;
        }

        /// <summary>
        /// Set once in the constructor and passed to every DBUtils call below, so it alone decides
        /// which database each query reads.
        /// </summary>
        public Context Context { get; private set; }

        /// <summary>
        /// Queries the stored day rows twice, once for the main period and once for the comparison
        /// period, then reduces each period to one figure per requested operation. Stored rows for
        /// operations not in OperateNames are dropped. A requested operation with no rows keeps the
        /// default value of its average.
        /// </summary>
        public ObjOperatesCompAvgTime GetObjOpTimeConsumed(ObjOperatesCompPara objOpCompPara)
        {
            ObjOperatesCompAvgTime opCompAvgTime = new ObjOperatesCompAvgTime();
            opCompAvgTime.ObjectTypeId = objOpCompPara.ObjectTypeId;
            opCompAvgTime.BeginTime = objOpCompPara.BeginTime;
            opCompAvgTime.EndTime = objOpCompPara.EndTime;
            opCompAvgTime.CompareBeginTime = objOpCompPara.CompareBeginTime;
            opCompAvgTime.CompareEndTime = objOpCompPara.CompareEndTime;
            opCompAvgTime.OperateCompareTimes = new List<OperateCompareAvgTime>();
            // The flag picks the period: false binds BeginTime and EndTime, true binds
            // CompareBeginTime and CompareEndTime.
            var operAvgResult = GetOperateAvgTime(objOpCompPara, false);
            var compareAvgResult = GetOperateAvgTime(objOpCompPara, true);
            foreach (var operate in objOpCompPara.OperateNames)
            {
                var opAvgTimeAndComp = new OperateCompareAvgTime();
                opAvgTimeAndComp.OperateName = operate;
                List<OperateAvgTime> currentAvgInOperate = operAvgResult.FindAll(x => x.OperateName == operate);
                if (currentAvgInOperate != null && currentAvgInOperate.Count > 0)
                {
                    // This is a plain mean of the daily averages, so each day counts the same
                    // whatever its call count: days averaging 10 and 2 give 6, even if the first
                    // day had one call and the second had a hundred.
                    opAvgTimeAndComp.AvgTimeConsumed = currentAvgInOperate.Average(x => x.AvgTimeConsumed);
                }

                List<OperateAvgTime> currentCompAvgInOperate = compareAvgResult.FindAll(x => x.OperateName == operate);
                if (currentCompAvgInOperate != null && currentCompAvgInOperate.Count > 0)
                {
                    opAvgTimeAndComp.CompareAvgTimeConsumed = currentCompAvgInOperate.Average(x => x.AvgTimeConsumed);
                }

                opCompAvgTime.OperateCompareTimes.Add(opAvgTimeAndComp);
            }

            return opCompAvgTime;
        }

        /// <summary>
        /// Builds a grid with one entry for each day from BeginTime through EndTime inclusive, and
        /// inside each day one entry for each requested operation in the order given. Cells with no
        /// stored row stay at their default value, so the client always gets a full grid.
        /// </summary>
        public ObjOperatesAvgTime GetObjOpTimeTrend(ObjOperatesAvgTimePara objOpAvgTimePara)
        {
            ObjOperatesAvgTime opAvgTime = new ObjOperatesAvgTime();
            opAvgTime.ObjectTypeId = objOpAvgTimePara.ObjectTypeId;
            opAvgTime.OperatesDateAvgTimes = new List<OperatesDateAvgTime>();
            List<ObjOperateDayStastic> opTimeTrend = GetObjOpDateStastic(objOpAvgTimePara);
            opTimeTrend = opTimeTrend.FindAll(x => objOpAvgTimePara.OperateNames.Contains(x.OperateName));
            //这里做了数据过滤,防止选择比较多的操作时(eg:17个操作),把1点钟所有的操作都取出来,导致数据过多,耗费客户端内存.
            DateTime day = objOpAvgTimePara.BeginTime;
            while (day <= objOpAvgTimePara.EndTime)
            {
                OperatesDateAvgTime operAvgTimeDay = new OperatesDateAvgTime();
                operAvgTimeDay.SpeciDate = day;
                operAvgTimeDay.OperateAvgTimes = new List<OperateAvgTime>();
                foreach (var operate in objOpAvgTimePara.OperateNames)
                {
                    OperateAvgTime operAvgTime = new OperateAvgTime();
                    operAvgTime.OperateName = operate;
                    if (opTimeTrend != null && opTimeTrend.Count > 0)
                    {
                        // Rows arrive ordered by FDATETIME, so if a day and operation have more
                        // than one stored row, the last row read wins.
                        var singleOperDatStatic = opTimeTrend.FindLast(x => x.OperateName == operate && x.OperateDate == day);
                        if (singleOperDatStatic != null)
                        {
                            operAvgTime.AvgTimeConsumed = singleOperDatStatic.AvgTimeConsumed;
                        }
                    }

                    operAvgTimeDay.OperateAvgTimes.Add(operAvgTime);
                }

                opAvgTime.OperatesDateAvgTimes.Add(operAvgTimeDay);
                day = day.AddDays(1);
            }

            return opAvgTime;
        }

        public List<ObjOperateNumAndTime> GetObjOpTimeTop(ObjOperatesAvgTimeTopPara objOpTimeTopPara)
        {
            List<ObjOperateNumAndTime> opTimeTopNd = new List<ObjOperateNumAndTime>();
            List<ObjOperateDayStastic> dateOpStastic = GetObjOpDateStastic(objOpTimeTopPara);
            // The ranking uses the weighted average over the range. A TopNum of zero or less
            // yields an empty list. Ties keep the order in which the grouped rows were produced.
            var topN = dateOpStastic.OrderByDescending(x => x.AvgTimeConsumed).Take(objOpTimeTopPara.TopNum).ToList();
            if (topN != null && topN.Count > 0)
            {
                // Ranks start at 1 and have no gaps, even when averages tie.
                int rank = 1;
                foreach (var op in topN)
                {
                    var topnd = new ObjOperateNumAndTime();
                    topnd.ObjectTypeId = op.ObjectTypeId;
                    topnd.OperateName = op.OperateName;
                    topnd.Rank = rank;
                    topnd.AvgTimeConsumed = op.AvgTimeConsumed;
                    topnd.SumTimeConsumed = op.SumTimeConsumed;
                    topnd.NumOfTimes = op.NumOfTimes;
                    rank++;
                    opTimeTopNd.Add(topnd);
                }
            }

            return opTimeTopNd;
        }

        /// <summary>
        /// Returns every operation name ever stored, across all object types and all dates, in the
        /// order the database returns them.
        /// </summary>
        public List<string> GetOperationList()
        {
            List<string> list = new List<string>();

            string strSql = "SELECT DISTINCT(FOPERATENAME) FROM T_BAS_LOGBOARDDAY";
            using (var reader = DBUtils.ExecuteReader(Context, strSql))
            {
                while (reader.Read())
                {
                    string operation = ObjectUtils.GetString(reader["FOPERATENAME"]);
                    if (!list.Contains(operation))
                    {
                        list.Add(operation);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Reads the stored day rows for one object type, with both ends of the date range
        /// inclusive. Only the operation name and the daily average are kept; the other selected
        /// columns are not read.
        /// </summary>
        private List<OperateAvgTime> GetOperateAvgTime(ObjOperatesCompPara objOpCompPara, bool isCompare)
        {
            List<OperateAvgTime> operateAvgTimes = new List<OperateAvgTime>();
            string sqlStr = "SELECT FOBJECTTYPEID,FOPERATENAME,FDATETIME,FNUMOFTIMES,FAVGTIMECONSUMED,FSUMTIMECONSUMED"
                          + " FROM T_BAS_LOGBOARDDAY WHERE FOBJECTTYPEID=@FOBJECTTYPEID AND FDATETIME>=@FBEGINTIME AND FDATETIME<=@FENDTIME";
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FOBJECTTYPEID", KDDbType.String, objOpCompPara.ObjectTypeId));
            if (isCompare)
            {
                ps.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, objOpCompPara.CompareBeginTime));
                ps.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, objOpCompPara.CompareEndTime));
            }
            else
            {
                ps.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, objOpCompPara.BeginTime));
                ps.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, objOpCompPara.EndTime));
            }

            using (var reader = DBUtils.ExecuteReader(Context, sqlStr, ps))
            {
                while (reader.Read())
                {
                    decimal avgTimeConsumed = new decimal(0);
                    decimal.TryParse(ObjectUtils.GetString(reader["FAVGTIMECONSUMED"]), out avgTimeConsumed);
                    OperateAvgTime opAvgTime = new OperateAvgTime();
                    opAvgTime.OperateName = ObjectUtils.GetString(reader["FOPERATENAME"]);
                    opAvgTime.AvgTimeConsumed = avgTimeConsumed;
                    operateAvgTimes.Add(opAvgTime);
                }
            }

            return operateAvgTimes;
        }

        /// <summary>
        /// Returns one entry per stored row for a single object type, in date order. ObjectTypeId
        /// is copied from the parameter rather than read from the column, which is safe because the
        /// WHERE clause already pins it.
        /// </summary>
        public List<ObjOperateDayStastic> GetObjOpDateStastic(ObjOperatesAvgTimePara objOpAvgTimePara)
        {
            List<ObjOperateDayStastic> operateDayStastic = new List<ObjOperateDayStastic>();
            string sqlStr = "SELECT FOBJECTTYPEID,FOPERATENAME,FDATETIME,FNUMOFTIMES,FAVGTIMECONSUMED,FSUMTIMECONSUMED"
                          + " FROM T_BAS_LOGBOARDDAY WHERE FOBJECTTYPEID=@FOBJECTTYPEID AND FDATETIME>=@FBEGINTIME AND FDATETIME<=@FENDTIME ORDER BY FDATETIME";
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FOBJECTTYPEID", KDDbType.String, objOpAvgTimePara.ObjectTypeId));
            ps.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, objOpAvgTimePara.BeginTime));
            ps.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, objOpAvgTimePara.EndTime));
            using (var reader = DBUtils.ExecuteReader(Context, sqlStr, ps))
            {
                while (reader.Read())
                {
                    decimal avgTimeConsumed = new decimal(0);
                    decimal sumTimeConsumed = new decimal(0);
                    int numOfTimes = 0;
                    decimal.TryParse(ObjectUtils.GetString(reader["FAVGTIMECONSUMED"]), out avgTimeConsumed);
                    decimal.TryParse(ObjectUtils.GetString(reader["FSUMTIMECONSUMED"]), out sumTimeConsumed);
                    int.TryParse(ObjectUtils.GetString(reader["FNUMOFTIMES"]), out numOfTimes);
                    ObjOperateDayStastic opAvgTime = new ObjOperateDayStastic();
                    opAvgTime.ObjectTypeId = objOpAvgTimePara.ObjectTypeId;
                    opAvgTime.OperateName = ObjectUtils.GetString(reader["FOPERATENAME"]);
                    // DateTime.Parse throws on a value it cannot parse, which ends the read for
                    // the whole call. Failed numeric parses, by contrast, only become 0.
                    opAvgTime.OperateDate = DateTime.Parse(ObjectUtils.GetString(reader["FDATETIME"]));
                    opAvgTime.AvgTimeConsumed = avgTimeConsumed;
                    opAvgTime.SumTimeConsumed = sumTimeConsumed;
                    opAvgTime.NumOfTimes = numOfTimes;
                    operateDayStastic.Add(opAvgTime);
                }
            }

            return operateDayStastic;
        }

        /// <summary>
        /// Reads every object type in the range and collapses all of its days into a single entry
        /// per object type and operation. OperateDate ends up as the earliest day, because the rows
        /// are ordered by FDATETIME and only the first row sets it.
        /// </summary>
        public List<ObjOperateDayStastic> GetObjOpDateStastic(ObjOperatesAvgTimeTopPara objOpTimeTopPara)
        {
            List<ObjOperateDayStastic> operateDayStastic = new List<ObjOperateDayStastic>();
            string sqlStr = "SELECT FOBJECTTYPEID,FOPERATENAME,FDATETIME,FNUMOFTIMES,FAVGTIMECONSUMED,FSUMTIMECONSUMED"
                          + " FROM T_BAS_LOGBOARDDAY WHERE FDATETIME>=@FBEGINTIME AND FDATETIME<=@FENDTIME ORDER BY FDATETIME";
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, objOpTimeTopPara.BeginTime));
            ps.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, objOpTimeTopPara.EndTime));
            using (var reader = DBUtils.ExecuteReader(Context, sqlStr, ps))
            {
                Dictionary<ObjOperateKey, ObjOperateDayStastic> dayStasticDict = new Dictionary<ObjOperateKey, ObjOperateDayStastic>();
                while (reader.Read())
                {
                    decimal avgTimeConsumed = new decimal(0);
                    decimal sumTimeConsumed = new decimal(0);
                    int numOfTimes = 0;
                    decimal.TryParse(ObjectUtils.GetString(reader["FAVGTIMECONSUMED"]), out avgTimeConsumed);
                    decimal.TryParse(ObjectUtils.GetString(reader["FSUMTIMECONSUMED"]), out sumTimeConsumed);
                    int.TryParse(ObjectUtils.GetString(reader["FNUMOFTIMES"]), out numOfTimes);

                    var opName = ObjectUtils.GetString(reader["FOPERATENAME"]);
                    var typeId = ObjectUtils.GetString(reader["FOBJECTTYPEID"]);
                    // Rows with a blank type or operation name are skipped, so they never become a
                    // ranking key.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(typeId) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(opName))
                    {
                        continue;
                    }

                    ObjOperateKey key = new ObjOperateKey()
                    {
                        ObjectTypeId = typeId,
                        OperateName = opName
                    };
                    if (!dayStasticDict.ContainsKey(key))
                    {
                        // The first row keeps its stored average as is. It is only recomputed from
                        // the sum and count once a second row for the same key arrives.
                        dayStasticDict[key] = new ObjOperateDayStastic()
                        {
                            ObjectTypeId = typeId,
                            OperateName = opName,
                            OperateDate = DateTime.Parse(ObjectUtils.GetString(reader["FDATETIME"])),
                            AvgTimeConsumed = avgTimeConsumed,
                            SumTimeConsumed = sumTimeConsumed,
                            NumOfTimes = numOfTimes
                        };
                    }
                    else
                    {
                        var stastic = dayStasticDict[key];
                        stastic.SumTimeConsumed += sumTimeConsumed;
                        stastic.NumOfTimes += numOfTimes;
                        // The average is recomputed as total time over total calls, so it is
                        // weighted by call count: a sum of 10 over 2 calls plus a sum of 30 over 3
                        // calls gives 40 / 5 = 8. While the running count is 0, the earlier
                        // average is kept instead of dividing by zero.
                        stastic.AvgTimeConsumed = stastic.NumOfTimes != 0 ? stastic.SumTimeConsumed / stastic.NumOfTimes : stastic.AvgTimeConsumed;
                    }
                }

                operateDayStastic.AddRange(dayStasticDict.Values);
            }

            return operateDayStastic;
        }

        /// <summary>
        /// Aggregates one calendar day of raw log rows into one entry per object type and
        /// operation, each dated at midnight. Every joined row adds one call and its time.
        /// </summary>
        public List<ObjOperateDayStastic> GetOperateLogDay(DateTime time, bool isReadBK = false)
        {
            // The only thing that differs between the two table pairs is their names. Both pairs
            // are read from the database of this reader's Context.
            string baseTbl = isReadBK ? "T_BAS_OPERATELOGBK" : "T_BAS_OPERATELOG";
            string subTbl = isReadBK ? "T_BAS_OPERATELOGBK_S" : "T_BAS_OPERATELOG_S";
            List<ObjOperateDayStastic> dayStastcis = new List<ObjOperateDayStastic>();
            // The table names put into the SQL come only from the two fixed pairs above, while the
            // dates are bound as parameters.
            string sqlStr = $"SELECT L.FID,L.FOBJECTTYPEID,L.FOPERATENAME,S.FTIMECONSUMING,L.FDATETIME FROM {baseTbl} L \r\nLEFT JOIN {subTbl} S ON L.FID=S.FID\r\nWHERE L.FDATETIME>=@FBEGINTIME AND L.FDATETIME<@FENDTIME";
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, time.Date));
            // The window is half-open, from midnight to the next midnight, so each log row falls
            // into exactly one day.
            ps.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, time.Date.AddDays(1)));
            using (var reader = DBUtils.ExecuteReader(Context, sqlStr, ps))
            {
                Dictionary<ObjOperateKey, ObjOperateDayStastic> dayStasticDict = new Dictionary<ObjOperateKey, ObjOperateDayStastic>();
                while (reader.Read())
                {
                    decimal timeConsumed = new decimal(0);
                    // The LEFT JOIN gives a NULL time for a log row with no detail row. TryParse
                    // turns that into 0, but the row still counts as a call.
                    decimal.TryParse(ObjectUtils.GetString(reader["FTIMECONSUMING"]), out timeConsumed);
                    var opName = ObjectUtils.GetString(reader["FOPERATENAME"]);
                    var typeId = ObjectUtils.GetString(reader["FOBJECTTYPEID"]);

                    ObjOperateKey key = new ObjOperateKey()
                    {
                        ObjectTypeId = typeId,
                        OperateName = opName
                    };
                    if (!dayStasticDict.ContainsKey(key))
                    {
                        dayStasticDict[key] = new ObjOperateDayStastic()
                        {
                            ObjectTypeId = typeId,
                            OperateName = opName,
                            OperateDate = time.Date,
                            AvgTimeConsumed = timeConsumed,
                            SumTimeConsumed = timeConsumed,
                            NumOfTimes = 1
                        };
                    }
                    else
                    {
                        var stastic = dayStasticDict[key];
                        stastic.SumTimeConsumed += timeConsumed;
                        stastic.NumOfTimes += 1;
                        // This is a running mean over the calls so far. For example, times 100,
                        // 200 and 0 give sum 300, count 3 and average 100. The count is at least 1
                        // here, so the division is defined.
                        stastic.AvgTimeConsumed = stastic.SumTimeConsumed / stastic.NumOfTimes;
                    }
                }

                dayStastcis.AddRange(dayStasticDict.Values);
            }

            return dayStastcis;
        }

        /// <summary>
        /// Calls GetOperateLogDay once per day and concatenates the results without merging them,
        /// so an operation that occurs on several days appears once per day. If beginTime is later
        /// than endTime, the result is empty.
        /// </summary>
        public List<ObjOperateDayStastic> GetOperateLogMultiDays(DateTime beginTime, DateTime endTime, bool isReadBK = false)
        {
            List<ObjOperateDayStastic> multiDaysLog = new List<ObjOperateDayStastic>();
            // The comparison uses full timestamps, so a start time of day later than the end's
            // drops the last day. For example, 10:00 on the 1st through 09:00 on the 2nd reads
            // only the 1st.
            while (beginTime <= endTime)
            {
                List<ObjOperateDayStastic> oneDayLog = GetOperateLogDay(beginTime, isReadBK);
                multiDaysLog.AddRange(oneDayLog);
                beginTime = beginTime.AddDays(1);
            }

            return multiDaysLog;
        }

        /// <summary>
        /// Counts stored rows whose FDATETIME equals midnight of the given day, so only rows stored
        /// with a date-only value make it return true.
        /// </summary>
        public bool IsExistObjOpDayStastic(DateTime day)
        {
            int count = 0;
            string sqlStr = "SELECT COUNT(*) AS CNT FROM T_BAS_LOGBOARDDAY WHERE FDATETIME=@FDATETIME";
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(new SqlParam("@FDATETIME", KDDbType.DateTime, day.Date));
            using (var reader = DBUtils.ExecuteReader(Context, sqlStr, ps))
            {
                while (reader.Read())
                {
                    int.TryParse(ObjectUtils.GetString(reader["CNT"]), out count);
                }
            }

            return count > 0;
        }

        public DateTime GetLogBoadEarlistDate()
        {
            DateTime earlistDate = DateTime.Now;
            string sqlStr = "SELECT MIN(FDATETIME) AS FDATETIME FROM T_BAS_LOGBOARDDAY";
            using (var reader = DBUtils.ExecuteReader(Context, sqlStr))
            {
                while (reader.Read())
                {
                    DateTime.TryParse(ObjectUtils.GetString(reader["FDATETIME"]), out earlistDate);
                }
            }

            if (earlistDate == DateTime.MinValue) earlistDate = DateTime.Now;
            return earlistDate.Date;
        }
    }
}
