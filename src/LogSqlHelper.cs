/*
 * Buffers SQL timing records, each a pair of statement text and cost, in a queue and writes them
 * in batches to T_BAS_SQLTIMECOST. A call that pushes the count past threshold queues a background
 * flush, and a 20-minute timer queues one for whatever is left. Both flushes swap the queue for an
 * empty one under the static lock, then bulk-insert the detached queue. On public cloud nothing is
 * buffered.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.LogService
{
    public class LogSqlHelper : ILogSqlHelper
    {
        /// <summary>
        /// A flush starts once the count exceeds this value, so with the default of 100 the 101st
        /// queued record triggers it.
        /// </summary>
        public int threshold { get;  set; }
        public Queue<string[]> sqlComsumLst { get; set; }
        /// <summary>
        /// Static, so every instance shares this one lock while each instance keeps its own queue.
        /// </summary>
        static object locker = new object();
        /// <summary>
        /// Captured from the first Persistence call and used later by the timer flush, which has no
        /// context of its own.
        /// </summary>
        private Context curCtx { get; set; }
        private DateTime curTime { get; set; }

        public LogSqlHelper()
        {
            threshold = 100;
            sqlComsumLst = new Queue<string[]>();
            curTime = DateTime.Now;

            //增加一个定时器，数据量到20分钟对应时间可能还未到达阈值100的，数据强制入库
            var timer = new System.Timers.Timer(1000 * 60 * 20);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so ForcedClear runs
            // every 1,200,000 ms.
            timer.Elapsed += ForcedClear;
            timer.Start();
        }

        public void Persistence(Context _ctx, string[] strArray)
        {
            bool isPublicCloud = DataCenterService.IsPublicCloud();//公有云不记录执行语句时间
            if (isPublicCloud)
            {
                return;
            }
            if (curCtx == null)
            {
                curCtx = _ctx;
            }
            lock (locker)//锁住队列后入队
            {
                sqlComsumLst.Enqueue(strArray);
            }
            //超过阈值插入一次数据库
            if (sqlComsumLst.Count > threshold)
            {
                // The swap happens inside the queued task, so records added between this check and
                // the moment the task runs go into the same batch.
                MainWorker.QuequeTask(_ctx, () => {
                    //保留当前数据到中间变量，并清空容器
                    Queue<string[]> consumCollection = new Queue<string[]>();

                    lock (locker)
                    {
                        // Taking the whole queue and replacing it keeps the lock short. Callers
                        // enqueue into the new queue while the old one is written.
                        consumCollection = sqlComsumLst;
                        sqlComsumLst = new Queue<string[]>();
                    }

                    //数据持久化入数据库
                    ExcuteNoQuery(_ctx, consumCollection);
                }, (AsynResult result) => {
                    // Completion callback: the message text is built only to decide whether to
                    // log, and the task's exception is what gets logged.
                    var error = new StringBuilder();
                    if (result.Exception != null)
                    {
                        error.AppendLine(result.Exception.Message);
                    }
                    if (result.Exception != null && result.Exception.InnerException != null)
                    {
                        error.AppendLine(result.Exception.InnerException.Message);
                    }
                    if (error.Length>0)
                    {
                        LoggerWithContext.Error(_ctx, "SQLConSumCollection", "Kingdee.BOS.App.LogService.LogSqlHelper", result.Exception);
                    }
                });
            }
        }

        /// <summary>定时清除逻辑，防止数据量一直上不到100，但是数据早就超过20分钟了</summary>
        private void ForcedClear(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skips the flush when nothing is queued, so an idle helper queues no empty inserts.
            if (sqlComsumLst.Count() > 0)//未满100，确定队列是否含数据
            {
                //已队列方式进行
                MainWorker.QuequeTask(curCtx, () =>
                {
                    //保留当前数据到中间变量，并清空容器
                    Queue<string[]> consumCollection = new Queue<string[]>();

                    lock (locker)
                    {
                        consumCollection = sqlComsumLst;
                        sqlComsumLst = new Queue<string[]>();
                    }

                    //数据持久化入数据库
                    ExcuteNoQuery(curCtx, consumCollection);
                }, (AsynResult result) => {    //result返回成功或者失败结果，主要记录异常
                    var error = new StringBuilder();
                    if (result.Exception != null)
                    {
                        error.AppendLine(result.Exception.Message);
                    }
                    if (result.Exception != null && result.Exception.InnerException != null)
                    {
                        error.AppendLine(result.Exception.InnerException.Message);
                    }
                    if (error.Length > 0)
                    {
                        Logger.Error("SQLConSumCollection", "Kingdee.BOS.App.LogService.LogSqlHelper", result.Exception);
                    }
                });
                //记录时间
                curTime = DateTime.Now;
            }
        }

        /// <summary>执行入库</summary>
        private static void ExcuteNoQuery(Context _ctx, Queue<string[]> lst)
        {
            // Builds a four-column table named T_BAS_SQLTIMECOST with one row per record, then
            // bulk-inserts it.
            using (var dt = new DataTable("T_BAS_SQLTIMECOST"))
            {
                DataColumn dc = new DataColumn();
                dc.DataType = Type.GetType("System.String");
                dc.ColumnName = "FID";
                dt.Columns.Add(dc);
                dc = new DataColumn();
                dc.DataType = Type.GetType("System.String");
                dc.ColumnName = "FSQL";
                dt.Columns.Add(dc);
                dc = new DataColumn();
                dc.DataType = Type.GetType("System.DateTime");
                dc.ColumnName = "FEXCUTETIME";
                dt.Columns.Add(dc);
                dc = new DataColumn();
                dc.DataType = Type.GetType("System.Int32");
                dc.ColumnName = "FTIMECOST";
                dt.Columns.Add(dc);

                DataRow dr;
                foreach (string[] log in lst)
                {
                    dr = dt.NewRow();
                    // Each row gets a new GUID. FEXCUTETIME records the flush time, not the time
                    // the statement ran.
                    dr["FID"] = Guid.NewGuid();
                    dr["FSQL"] = log[0];
                    dr["FEXCUTETIME"] = DateTime.Now;
                    // log[1] goes into an Int32 column, so it must be a string the column can
                    // convert to an integer.
                    dr["FTIMECOST"] = log[1];
                    dt.Rows.Add(dr);
                }
                //清除缓存
                lst.Clear();
                //批量写入数据库
                DBUtils.BulkInserts(_ctx, dt);
            }
        }
    }
}
