/*
 * Writes operate-log rows into the main database and, on a schedule, moves older rows out of it.
 * Live writes enter through WriteLog, BatchWriteLog or the async Excute and end in DoWriteLogCore,
 * which fills the log table and its sub table outside any ambient transaction. Run is the
 * scheduled entry: it calls BackupLog, which reads the backup rule from a user parameter through
 * GetOperateLogRule. Depending on that rule, rows are moved into the backup table, exported month
 * by month to Excel files on disk or on the file server, or copied into a separate log database.
 * The log-database path keeps lookup copies of organization, subsystem, object-type and
 * environment names there, and progress is recorded in the lastbkdate, backuprightnow and
 * forcefilebackup settings; GetLogCount and GetLoginfo read the stored rows back.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ExcelToolHelper;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Transactions;
using System.Runtime.Remoting.Messaging;
using System.Web;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// 日志服务
    /// </summary>
    public class Log : ILogService, IScheduleService, IAsyncService
    {
        #region ILogService Members

        /// <summary>
        /// Entry point for a single log object. It passes through QueueLogObject and FlushLogQueue,
        /// which write it at once as a one-item batch. The caller therefore waits for the insert
        /// but never receives its exceptions.
        /// </summary>
        public void WriteLog(Kingdee.BOS.Context ctx, LogObject logObject)
        {
            QueueLogObject(ctx, logObject);
        }

        /// <summary>
        /// Wraps DoWriteLogCore so a failed insert never reaches the caller. The exception and the
        /// whole batch are serialized to JSON and sent to the error log, and the entries do not
        /// reach the table. BatchWriteLogNoCathException is the variant for callers that must see
        /// the failure.
        /// </summary>
        public void DoWriteLog(Kingdee.BOS.Context ctx, List<LogObject> logObjects)
        {
            try
            {
                DoWriteLogCore(ctx, logObjects);
            }
            catch (Exception ex)
            {
                Kingdee.BOS.Log.LoggerWithContext.Error(ctx, this.GetType().FullName, String.Format("error:{0}\r\ndata:{1}", Newtonsoft.Json.JsonConvert.SerializeObject(ex), JsonConvert.SerializeObject(logObjects)), ex);
            }
        }

        /// <summary>
        /// Fills in TimeConsuming for entries that carry no value of their own. Elapsed
        /// milliseconds are measured from a DateTime that business code may have stored in the
        /// logical call context under ThreadStopwatchInitTime. When nothing is stored, every unset
        /// entry gets 0.
        /// </summary>
        private void InitTimeConsuming(List<LogObject> logObjects)
        {
            if (logObjects == null || logObjects.Count == 0) return;
            //处理每个上机日志的费时,如果业务层通过线程上下文存了全局的初始化时间就以初始化时间计算
            double totalMilliseconds = 0;
            // Logical call-context data flows into calls made later on the same logical flow, so a
            // start time set earlier in the request is visible here. Example: stored 10:00:00.000
            // and now 10:00:01.250 give 1250 ms.
            object startTime = CallContext.LogicalGetData("ThreadStopwatchInitTime");
            if (startTime != null)
            {
                DateTime _startTime = Convert.ToDateTime(startTime);
                totalMilliseconds = DateTime.Now.Subtract(_startTime).TotalMilliseconds;
            }
            foreach (var log in logObjects)
            {
                // Only null values are replaced; a caller-supplied value, including 0, is kept.
                if (!log.TimeConsuming.HasValue)
                {
                    log.TimeConsuming = totalMilliseconds;
                }
            }
        }

        /// <summary>
        /// Turns each LogObject into one row of t_bas_operatelog and one row of T_BAS_OPERATELOG_S
        /// that share the same FID, then inserts both. Client and host details are read from the
        /// context once per batch. Every row in a batch therefore carries the same computer name,
        /// addresses, user, logon organization and timestamp. Null or empty input returns without
        /// touching the database, and exceptions propagate to the caller.
        /// </summary>
        public void DoWriteLogCore(Kingdee.BOS.Context ctx, List<LogObject> logObjects)
        {
            if (logObjects == null || logObjects.Count == 0) return;
            InitTimeConsuming(logObjects);
            ITimeService timeService = ServiceHelper.GetService<ITimeService>();
            // All rows in the batch share this one server time from ITimeService, not the moment
            // each entry was created.
            DateTime curTime = timeService.GetSystemDateTime(ctx);
            // Parameter names match the column names built by CreateLogDataTable. The single-row
            // branch below binds the same names by hand.
            string insertSql = @"insert into t_bas_operatelog (fid,fdatetime,fuserid,fbizorgid,flogonorgid,fcomputername,fipaddress,fsubsystemid,fdescription,fenvironment,FObjectTypeId,FOperateName,FCLIENTIP,FGateWayIP,FClientType,FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID) 
                values(@fid,@fdatetime,@fuserid,@fbizorgid,@flogonorgid,@fcomputername,@fipaddress,@fsubsystemid,@fdescription,@fenvironment,@FObjectTypeId,@FOperateName,@FCLIENTIP,@FGateWayIP,@FClientType,@FCLIENTGATEWAYIP,@FSERVERHOSTNAME,@FINTERID)";
            // The sub table holds the encode id and the elapsed milliseconds, keyed by the main
            // row's FID.
            string insertSubSql = "INSERT INTO T_BAS_OPERATELOG_S(FID,FENCODEID,FTIMECONSUMING) VALUES(@FID,@FENCODEID,@FTIMECONSUMING) ";
            DataTable logTable = CreateLogDataTable();
            DataTable logSubTable = CreateLogSubDataTable("T_BAS_OPERATELOG_S");
            DataRow dataRow = null;
            DataRow dataSubRow = null;
            string strComputerName = string.Empty;
            string strMacAddress = string.Empty;
            string strIPAddress = string.Empty;
            string strFullClientIP = string.Empty;
            string strDeviceId = string.Empty;
            // Host name of the application server doing the write; it is stored in FSERVERHOSTNAME
            // and cut to 100 characters.
            string serverhostname = System.Net.Dns.GetHostName();
            strFullClientIP = GetNotNullValue(ctx.FullClientIP);
            // A light-app device id, when present, is appended to the computer name further down.
            if (ctx.LightApp != null && !ctx.LightApp.DeviceId.IsNullOrEmpty())
            {
                strDeviceId = ctx.LightApp.DeviceId;
            }

            // Client info marked IsDefaultInfo is skipped. Only non-default info supplies the IP,
            // MAC and host name.
            if (ctx.ClientInfo != null && !ctx.ClientInfo.IsDefaultInfo)
            {
                // GetNotNullValue turns an empty value into a single space. After this block,
                // strIPAddress and strComputerName therefore hold at least one character.
                strIPAddress = GetNotNullValue(ctx.ClientInfo.IpAddress);
                strMacAddress = GetNotNullValue(ctx.ClientInfo.MacAddress);
                strComputerName = GetNotNullValue(ctx.ClientInfo.HostName);
                // Example: host 'PC01' with MAC 'AA' becomes 'PC01(MAC:AA)'. A host name of a
                // single space counts as blank, so no MAC is added to it.
                if (!strComputerName.IsNullOrEmptyOrWhiteSpace() && !strMacAddress.IsNullOrEmptyOrWhiteSpace())
                    strComputerName = strComputerName + string.Format("(MAC:{0})", strMacAddress);
            }

            // Both strings can equal "" only when the client-info block above was skipped, because
            // GetNotNullValue returns a space rather than "". In that case localized placeholders
            // are used. The computer-name placeholder is left out when a device id will be
            // appended instead.
            if (strIPAddress == "" && strComputerName == "")
            {
                strIPAddress = ResManager.LoadKDString("无法获取IP地址", "002004000008432", SubSystemType.WEB);
                if (string.IsNullOrEmpty(strDeviceId))
                    strComputerName = ResManager.LoadKDString("无法获取机器名称", "002004000008431", SubSystemType.WEB);
            }

            // With a device id and no client info, the computer name ends up as the device id
            // alone.
            strComputerName = strComputerName + strDeviceId;
            foreach (LogObject log in logObjects)
            {
                dataRow = logTable.NewRow();
                // Sequential GUID without dashes, 32 characters long. The same value keys the
                // sub-table row.
                var logId = SequentialGuid.NewGuid().ToString().Replace("-", String.Empty);
                dataRow["FID"] = logId;
                dataRow["FDATETIME"] = curTime;
                // A user id of 0 is recorded as the administrator id.
                dataRow["FUSERID"] = ((ctx.UserId == 0) ? FormConst.AdministratorID : ctx.UserId);
                dataRow["FBIZORGID"] = log.BizOrgId;
                // A context without a current organization records logon org 0.
                dataRow["FLOGONORGID"] = (ctx.CurrentOrganizationInfo == null) ? 0 : ctx.CurrentOrganizationInfo.ID;

                // Values are cut to fit the columns: 100 characters for host and address fields
                // and 1300 for the description.
                dataRow["FCOMPUTERNAME"] = GetMaxLengthString(strComputerName, 100);
                dataRow["FIPADDRESS"] = GetMaxLengthString(GetNotNullValue(ctx.IpAddress), 100);
                dataRow["FSUBSYSTEMID"] = GetNotNullValue(log.SubSystemId);

                // A description over 1300 characters is truncated here. The full text is written
                // to the debug log a few lines below.
                dataRow["FDESCRIPTION"] = GetMaxLengthString(GetNotNullValue(log.Description), 1300);
                // The enum is stored as its integer value. The FENVIRONMENT column of the
                // DataTable is typed string, so the number lands as its text form.
                dataRow["FENVIRONMENT"] = (int)log.Environment;

                // Resolved through GetObjTypeId, which may answer from the per-request web cache
                // or ask the metadata service.
                dataRow["FOBJECTTYPEID"] = GetObjTypeId(ctx, log);
                dataRow["FOPERATENAME"] = GetNotNullValue(log.OperateName);
                dataRow["FCLIENTIP"] = GetMaxLengthString(GetNotNullValue(GetComputerIP(strIPAddress)), 100);
                dataRow["FGateWayIP"] = GetMaxLengthString(GetNotNullValue(GetComputerIP(ctx.GateWayIp)), 100);
                dataRow["FCLIENTTYPE"] = ctx.ClientType.ToString();
                dataRow["FCLIENTGATEWAYIP"] = GetMaxLengthString(GetComputerIP(strFullClientIP), 100);
                dataRow["FSERVERHOSTNAME"] = GetMaxLengthString(serverhostname, 100);
                // FINTERID holds the pkValue carried by the log object.
                dataRow["FINTERID"] = log.pkValue;
                logTable.Rows.Add(dataRow);
                dataSubRow = logSubTable.NewRow();
                dataSubRow["FID"] = logId;
                dataSubRow["FENCODEID"] = log.EncodeId;
                if (log.TimeConsuming.HasValue)
                    dataSubRow["FTIMECONSUMING"] = log.TimeConsuming.Value;
                else
                    dataSubRow["FTIMECONSUMING"] = DBNull.Value;
                logSubTable.Rows.Add(dataSubRow);
                // Debug trace with the untruncated text and the subsystem id, so the part cut from
                // FDESCRIPTION can still be found.
                if (log.Description != null && log.Description.Length > 1300)
                {
                    LoggerWithContext.Debug(ctx, "BAS", string.Format("operatelog msg length more then 1300 SubSystemId:{1},Description:{0}", log.Description, log.SubSystemId));
                }
            }

            // Suppress runs the inserts outside any ambient transaction. The log rows persist even
            // if the caller's business transaction later rolls back, and a failing log insert
            // doesn't enlist in that transaction.
            using (KDTransactionScope kDTransactionScope = new KDTransactionScope(TransactionScopeOption.Suppress))
            {

                // More than one entry uses bulk insert for both tables. Exactly one entry uses two
                // plain parameterized statements.
                if (logObjects.Count > 1)
                {
                    DBUtils.BulkInserts(ctx, insertSql, string.Empty, logTable);
                    DBUtils.BulkInserts(ctx, insertSubSql, string.Empty, logSubTable);
                }
                else if (logTable.Rows.Count == 1)
                {
                    // dataRow and dataSubRow still point at the rows built in the last loop pass,
                    // which here is the only pass.
                    var logParams = new List<SqlParam>
                    {
                        new SqlParam("@FID",  KDDbType.String, dataRow["FID"]),
                        new SqlParam("@FDATETIME",  KDDbType.DateTime, dataRow["FDATETIME"]),
                        new SqlParam("@FUSERID", KDDbType.Int64,dataRow["FUSERID"]),
                        new SqlParam("@FBIZORGID", KDDbType.Int64,dataRow["FBIZORGID"]),
                        new SqlParam("@FLOGONORGID",  KDDbType.Int64,dataRow["FLOGONORGID"]),
                        new SqlParam("@FCOMPUTERNAME", KDDbType.String,dataRow["FCOMPUTERNAME"]),
                        new SqlParam("@FIPADDRESS", KDDbType.String,dataRow["FIPADDRESS"]),
                        new SqlParam("@FSUBSYSTEMID", KDDbType.String,dataRow["FSUBSYSTEMID"]),
                        new SqlParam("@FDESCRIPTION", KDDbType.String,dataRow["FDESCRIPTION"]),
                        new SqlParam("@FENVIRONMENT", KDDbType.Int32,dataRow["FENVIRONMENT"]),
                        new SqlParam("@FOBJECTTYPEID", KDDbType.String,dataRow["FOBJECTTYPEID"]),
                        new SqlParam("@FOPERATENAME", KDDbType.String,dataRow["FOPERATENAME"]),
                        new SqlParam("@FCLIENTIP", KDDbType.String,dataRow["FCLIENTIP"]),
                        new SqlParam("@FGateWayIP", KDDbType.String,dataRow["FGateWayIP"]),
                        new SqlParam("@FCLIENTTYPE", KDDbType.String,dataRow["FCLIENTTYPE"]),
                        new SqlParam("@FCLIENTGATEWAYIP", KDDbType.String,dataRow["FCLIENTGATEWAYIP"]),
                        new SqlParam("@FSERVERHOSTNAME", KDDbType.String,dataRow["FSERVERHOSTNAME"]),
                        new SqlParam("@FINTERID", KDDbType.String,dataRow["FINTERID"]),
                    };
                    // FTIMECONSUMING is taken from the sub row as is and may be DBNull; it is
                    // bound as a Double parameter.
                    var logSubParams = new List<SqlParam>()
                    {
                        new SqlParam("@FID",  KDDbType.String, dataRow["FID"]),
                        new SqlParam("@FENCODEID", KDDbType.String, dataSubRow["FENCODEID"]),
                        new SqlParam("@FTIMECONSUMING", KDDbType.Double, dataSubRow["FTIMECONSUMING"])
                    };
                    DBUtils.Execute(ctx, insertSql, logParams);
                    DBUtils.Execute(ctx, insertSubSql, logSubParams);
                }
                kDTransactionScope.Complete();
            }
        }

        /// <summary>
        /// Reports whether any operate-log row exists with the given operation name. TOP 1 1 yields
        /// the literal 1, which is read back as the string '1'. Any other result, including no row,
        /// gives false.
        /// </summary>
        public bool HasOperateLog(Context ctx, string operateName)
        {
            string sql = "SELECT TOP 1 1 FROM T_BAS_OPERATELOG WHERE FOPERATENAME=@FOPERATENAME";
            var parameters = new List<SqlParam>()  {
                    new SqlParam("@FOPERATENAME", KDDbType.String, operateName)
            };

            string strResult = DBUtils.ExecuteScalar<string>(ctx, sql, string.Empty, parameters.ToArray());
            return strResult == "1";
        }

        /// <summary>
        /// Builds the parameter set for the lowercase insert statement from one LogObject and the
        /// context. It differs from DoWriteLogCore's rows: business org is fixed at 0, logon org -1
        /// is recorded as 1, the computer name comes from GetComputerName, and the description is
        /// cut at 2000 characters.
        /// </summary>
        private List<SqlParam> GetListParams(Context ctx, LogObject logObject)
        {
            List<SqlParam> lisparams = new List<SqlParam>()  {
                    new SqlParam("@fid", KDDbType.AnsiString, SequentialGuid.NewGuid().ToString().Replace("-", string.Empty)),
                    new SqlParam("@fuserid", KDDbType.Int64, (ctx.UserId == 0 ? FormConst.AdministratorID : ctx.UserId)),
                    new SqlParam("@fbizorgid", KDDbType.Int64, 0),
                };
            long currentOrgId = 0;
            if (ctx.CurrentOrganizationInfo != null)
            {
                currentOrgId = ctx.CurrentOrganizationInfo.ID;
            }
            // Example: org id -1 becomes 1, while 0 stays 0 and 100 stays 100.
            long lOrgID = (currentOrgId == -1) ? 1 : currentOrgId;
            lisparams.Add(new SqlParam("@flogonorgid", KDDbType.Int64, lOrgID));
            lisparams.Add(new SqlParam("@fcomputername", KDDbType.String, GetComputerName(ctx)));

            lisparams.Add(new SqlParam("@fipaddress", KDDbType.AnsiString, GetNotNullValue(ctx.IpAddress)));
            lisparams.Add(new SqlParam("@fsubsystemid", KDDbType.AnsiString, GetNotNullValue(logObject.SubSystemId)));
            lisparams.Add(new SqlParam("@fdescription", KDDbType.String, GetMaxLengthString(GetNotNullValue(logObject.Description), 2000)));
            lisparams.Add(new SqlParam("@fenvironment", KDDbType.AnsiString, (int)logObject.Environment));
            lisparams.Add(new SqlParam("@FObjectTypeId", KDDbType.AnsiString, GetObjTypeId(ctx, logObject)));
            lisparams.Add(new SqlParam("@FOperateName", KDDbType.String, GetNotNullValue(logObject.OperateName)));

            return lisparams;
        }

        /// <summary>
        /// 批量记录业务日志
        /// </summary>
        public void BatchWriteLog(Context ctx, List<LogObject> logObjects)
        {
            // Same swallowing behavior as DoWriteLog: failures are logged, not thrown.
            DoWriteLog(ctx, logObjects);
        }

        /// <summary>
        /// Variant for callers that need to see failures. It skips DoWriteLog's catch, so database
        /// exceptions propagate.
        /// </summary>
        public void BatchWriteLogNoCathException(Kingdee.BOS.Context ctx, List<Kingdee.BOS.Core.Log.LogObject> logObjects)
        {
            this.DoWriteLogCore(ctx, logObjects);
        }

        #endregion

        #region TaskExcute

        /// <summary>
        /// 执行更新日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="logObject"></param>
        private void QueueLogObject(Kingdee.BOS.Context ctx, LogObject logObject)
        {
            // No queue is kept. The entry goes straight to FlushLogQueue and is written
            // synchronously on the caller's thread.
            FlushLogQueue(ctx, logObject);
        }

        /// <summary>
        /// 更新日志到数据库
        /// </summary>
        private void FlushLogQueue(Kingdee.BOS.Context ctx, LogObject logObject)
        {
            // Wraps the single entry in a list so it takes the batch path. With one row,
            // DoWriteLogCore uses plain parameterized inserts instead of bulk insert.
            List<LogObject> logObjectList = new List<LogObject>(1)
            {
                logObject
            };
            this.DoWriteLog(ctx, logObjectList);
        }

        #endregion

        #region Backup log

        /// <summary>
        /// 备份日志
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public BackupResult BackupLog(Context ctx)
        {
            // Backuped starts true and turns false only when a step sets it or something throws. A
            // rule that fails to parse, or a branch that decides not to run, still returns true.
            BackupResult result = new BackupResult { Backuped = true };
            OperateLogRule operateLogRule;
            try
            {
                // Reading the rule may also rewrite the stored rule on public cloud; see
                // GetOperateLogRule.
                operateLogRule = GetOperateLogRule(ctx);
                // parseResult is false when the stored count could not be read; then nothing is
                // backed up.
                if (operateLogRule.parseResult)
                {
                    LoggerWithContext.Info(ctx, "BOS Backup ", "开始上机操作日志操作");
                    // Branch order: file-server or file backup wins over the log database. With
                    // neither set, enableLogDBBackup selects the log database. Otherwise rows move
                    // into the backup table of the same database.
                    if (!operateLogRule.enableFileBackup && !operateLogRule.backToFileServer)
                    {
                        if (!operateLogRule.enableLogDBBackup)
                        {
                            LoggerWithContext.Info(ctx, "BOS Backup ", "备份上机操作日志");
                            BackupLogToBkTable(ctx, operateLogRule.count, result);
                        }
                        else
                        {
                            this.BacktoLogDB(ctx, operateLogRule, result);
                        }
                    }
                    else
                    {
                        BackToFile(ctx, operateLogRule, result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from every branch end here, including the ones BackupLogToBkTable
                // rethrows, so Run goes on with its next step.
                result.Message = ex.Message;
                result.Backuped = false;
                LoggerWithContext.Error(ctx, "BOS BackupLog", ex.Message, ex);
            }
            return result;
        }
        /// <summary>
        /// 备份日志到日志库
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public void BacktoLogDB(Context ctx, OperateLogRule logrule, BackupResult result)
        {
            // Two independent stages run here. The first moves live rows into the log database
            // when the row count is large. The second is a dated transfer of both the live and the
            // backup table. Both need a log database on the context.
            string resultMsg = string.Empty;
            // Without a log database the method only logs and returns. result is left as it was,
            // so BackupLog still reports success.
            if (ctx.LogDBContext == null)
            {
                resultMsg = string.Format(ResManager.LoadKDString("归档到日志库执行失败。原因：当前数据中心未启用日志库。", "002004000008327", SubSystemType.WEB));
                LoggerWithContext.Info(ctx, "BOS BackupLog Fail ", resultMsg);
                return;
            }
            var curTime = TimeServiceHelper.GetUserDateTime(ctx);
            // Stage one runs on any call where backuprightnow is set, or where the user-time hour
            // equals KDConfiguration.Current.YunZhiJiaMsgClearTime. BackupLogToLogDBTable then
            // skips the move if the live table has fewer than count × 10,000 rows.
            if (logrule.backUpRightNow || curTime.Hour == KDConfiguration.Current.YunZhiJiaMsgClearTime)
            {
                LoggerWithContext.Info(ctx, "BOS Backup ", "开始备份上机操作日志到日志库");
                BackupLogToLogDBTable(ctx, logrule.count, result);
                LoggerWithContext.Info(ctx, "BOS Backup ", "完成备份上机操作日志到日志库");
            }

            // Dated stage. enableBackupDate needs today's day of month to equal the
            // backupToLogDBDay setting and the hour to equal backupToLogtime; forcefilebackup
            // needs only the hour. Unlike stage one, these checks use the server's local clock.
            var enableBackupDate = DateTime.Now.Day == logrule.operateLogFileDay && DateTime.Now.Hour == Convert.ToInt32(logrule.backupToLogTime);
            var enableForce = logrule.forceFileBackup && DateTime.Now.Hour == Convert.ToInt32(logrule.backupToLogTime);
            var startRightNow = logrule.backUpRightNow;
            // lastBKDate holds month and day as 'MMdd'. Example: on the 5th of month 03 the key is
            // '0305'. Once a run has stamped that value, later calls in the same hour see
            // todayAlreadyBackup and skip.
            var todayAlreadyBackup = (DateTime.Now.Month.ToString("d2") + DateTime.Now.Day.ToString("d2")) == logrule.lastBKDate;

            // backuprightnow bypasses the day, hour and already-done checks.
            if (startRightNow
                || ((enableForce || enableBackupDate) && !todayAlreadyBackup))
            {
                try
                {
                    LoggerWithContext.Info(ctx, "BOS Backup ", "开始备份上机操作日志到日志库");
                    LoggerWithContext.Info(ctx, "BOS Backup ", "开始备份上机操作日志备份表到日志库");
                    LoggerWithContext.Info(ctx, string.Format(ResManager.LoadKDString("操作日志备份到日志库", "002004000008326", SubSystemType.WEB)),
                        string.Format(ResManager.LoadKDString(("开始日志备份"), "002004000008335", SubSystemType.WEB)));
                    // The live table goes first, then the backup table. Each call copies main
                    // rows, then sub rows, and deletes them from the source.
                    BackupLogDataToLogDB(ctx, result);
                    BackupOldLogDataToLogDB(ctx, result);
                    resultMsg = ResManager.LoadKDString("上机操作日志备份到日志库成功!", "002004000008328", SubSystemType.WEB);
                    LoggerWithContext.Info(ctx, "BOS Backup ", "完成备份上机操作日志到日志库");
                }
                catch (Exception ex)
                {
                    // The localized failure prefix plus the exception text becomes the description
                    // of the audit row written in finally.
                    resultMsg = ResManager.LoadKDString("上机操作日志备份到日志库失败!", "002004000008329", SubSystemType.WEB) + ex.Message;
                    LoggerWithContext.Error(ctx, string.Format(ResManager.LoadKDString("操作日志备份到日志库", "002004000008326", SubSystemType.WEB)), resultMsg, ex);
                    LoggerWithContext.Error(ctx, "BOS Backup", "上机操作日志备份到日志库失败:" + resultMsg, ex);
                }
                finally
                {
                    var serverName = Dns.GetHostName();
                    var clientIp = ctx.ClientInfo == null ? string.Empty : ctx.ClientInfo.IpAddress;
                    // The audit row is inserted directly, bypassing DoWriteLogCore. Org,
                    // subsystem, computer name, IP and environment are fixed values, and NOW() is
                    // its time.
                    var logSql = "insert into T_BAS_OperateLog (FID,FUserId,FBizOrgId,FLogonOrgId,FDatetime,FSubsystemId,FComputerName,FIPAddress,FDescription,FEnvironment,FObjectTypeId,FOperateName,FCLIENTIP,FGateWayIP,FClientType,FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID) Values(@FID,@FUserId,'0','1',NOW(),'6011','BackUPServer','127.0.0.1',@FDescription,'3','BOS_OperateLog',@FOperateName,@FCLIENTIP,@FGateWayIP,@FClientType,@FCLIENTGATEWAYIP,@FSERVERHOSTNAME,@FINTERID)";
                    var logParams = new List<SqlParam>
                    {
                        new SqlParam("@FID", KDDbType.String, Guid.NewGuid().ToString()),
                        new SqlParam("@FUserId", KDDbType.Int64, ctx.UserId),
                        new SqlParam("@FDescription", KDDbType.String, resultMsg ?? string.Empty),
                        new SqlParam("@FOperateName", KDDbType.String, "LogBackupToLogDB"),
                        new SqlParam("@FCLIENTIP", KDDbType.String, clientIp ?? string.Empty),
                        new SqlParam("@FGateWayIP", KDDbType.String, ctx.GateWayIp ?? string.Empty),
                        new SqlParam("@FClientType", KDDbType.String, ctx.ClientType.ToString()),
                        new SqlParam("@FCLIENTGATEWAYIP", KDDbType.String, ctx.FullClientIP ?? string.Empty),
                        new SqlParam("@FSERVERHOSTNAME", KDDbType.String, serverName ?? string.Empty),
                        new SqlParam("@FINTERID", KDDbType.String, string.Empty)
                    };
                    DBUtils.Execute(ctx, logSql, logParams);
                    //更新是否需要进行清理
                    var userSetting = UserParamterServiceHelper.Load(ctx, FormConst.OperateLogBKRule, -1, "");
                    // This runs even when the backup failed. Both one-shot flags are cleared and
                    // today is stamped into lastbkdate, so a failed dated run is not repeated on
                    // the same day unless a flag is set again.
                    var objectSetting = KDObjectConverter.DeserializeObject<JSONObject>(userSetting);
                    objectSetting["forcefilebackup"] = false;
                    objectSetting["backuprightnow"] = false;
                    objectSetting["lastbkdate"] = DateTime.Now.Month.ToString("d2") + DateTime.Now.Day.ToString("d2");
                    UserParamterServiceHelper.Save(ctx, FormConst.OperateLogBKRule, -1, objectSetting.ToJSONString(), "", true);

                    LoggerWithContext.Info(ctx, string.Format(ResManager.LoadKDString("操作日志备份到日志库", "002004000008326", SubSystemType.WEB)), string.Format(ResManager.LoadKDString(("结束日志备份"), "002004000008330", SubSystemType.WEB)));
                    LoggerWithContext.Info(ctx, "BOS Backup", "上机操作日志备份到日志库完成");
                }
            }
        }

        /// <summary>
        /// 备份日志到备份表或者Excel文件
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public void BackToFile(Context ctx, OperateLogRule logrule, BackupResult result)
        {
            // Same trigger rules as the dated stage of BacktoLogDB, but driven by backupDay and
            // backuptime. The export runs when forced or on the configured day and hour unless
            // today is already stamped, and runs at once when backuprightnow is set. When not
            // triggered, the method falls back to the threshold move into the backup table.
            var enableBackup = DateTime.Now.Day == logrule.backupDay && DateTime.Now.Hour == Convert.ToInt32(logrule.backupTime);
            var enableForce = logrule.forceFileBackup && DateTime.Now.Hour == Convert.ToInt32(logrule.backupTime);
            var startRightNow = logrule.backUpRightNow;
            var todayAlreadyBackup = (DateTime.Now.Month.ToString("d2") + DateTime.Now.Day.ToString("d2")) == logrule.lastBKDate;

            string resultMsg = string.Empty;
            if (startRightNow || ((enableForce || enableBackup) && !todayAlreadyBackup))
            {
                try
                {
                    LoggerWithContext.Info(ctx, string.Format(ResManager.LoadKDString("操作日志清理", "002004030028693", SubSystemType.WEB)), string.Format(ResManager.LoadKDString(("开始日志清理"), "002004000001284", SubSystemType.WEB)));
                    LoggerWithContext.Info(ctx, "BOS Backup ", "开始操作日志清理");
                    // The file server takes precedence over a local path when both flags are set.
                    if (logrule.backToFileServer)
                    {
                        // Exports the main database's backup table. When a log database exists,
                        // its operate-log view is exported as well.
                        BackUpLogDataToFileServer(ctx, logrule);
                        if (ctx.LogDBContext != null)
                        {
                            this.BackUpDBLogDataToFileServer(ctx, logrule);
                        }
                        resultMsg = ResManager.LoadKDString("上机操作日志清理成功，请在上机操作日志备份文件列表查看!", "002004030032392", SubSystemType.WEB);
                    }
                    else if (logrule.enableFileBackup)
                    {
                        // The path is probed before any rows are exported or deleted, so a missing
                        // permission fails early with nothing removed.
                        if (!this.CheckBackupPathWritable(logrule.backupPath))
                        {
                            throw new Exception(ResManager.LoadKDString("上机操作日志清理失败，清理指定路径没有读写权限！", "002004030028694", SubSystemType.WEB));
                        }
                        // Only the backup table is exported to disk. Rows still in the live table
                        // are not touched here.
                        BackupOldBkTableData(ctx, logrule.backupPath, logrule.opreateLogBKLength);
                        resultMsg = ResManager.LoadKDString("上机操作日志清理成功，请在备份文件路径查看!", "002004030028695", SubSystemType.WEB);
                    }

                }
                catch (Exception ex)
                {
                    resultMsg = ResManager.LoadKDString("上机操作日志清理失败", "002004000008331", SubSystemType.WEB) + ex.Message;
                    LoggerWithContext.Error(ctx, string.Format(ResManager.LoadKDString("操作日志清理", "002004030028693", SubSystemType.WEB)), resultMsg, ex);
                    LoggerWithContext.Error(ctx, "BOS Backup ", "上机操作日志清理失败:" + resultMsg, ex);
                }
                finally
                {

                    var serverName = Dns.GetHostName();
                    var clientIp = ctx.ClientInfo == null ? string.Empty : ctx.ClientInfo.IpAddress;
                    // Unlike the log-database audit row, this insert leaves FClientType and
                    // FINTERID to the column defaults.
                    var logSql = "insert into T_BAS_OperateLog (FID,FUserId,FBizOrgId,FLogonOrgId,FDatetime,FSubsystemId,FComputerName,FIPAddress,FDescription,FEnvironment,FObjectTypeId,FOperateName,FCLIENTIP,FGateWayIP,FCLIENTGATEWAYIP,FSERVERHOSTNAME) Values(@FID,@FUserId,'0','1',NOW(),'6011','BackUPServer','127.0.0.1',@FDescription,'3','BOS_OperateLog',@FOperateName,@FCLIENTIP,@FGateWayIP,@FCLIENTGATEWAYIP,@FSERVERHOSTNAME)";
                    var logParams = new List<SqlParam>
                    {
                        new SqlParam("@FID", KDDbType.String, Guid.NewGuid().ToString()),
                        new SqlParam("@FUserId", KDDbType.Int64, ctx.UserId),
                        new SqlParam("@FDescription", KDDbType.String, resultMsg ?? string.Empty),
                        new SqlParam("@FOperateName", KDDbType.String, "LogFileBackup"),
                        new SqlParam("@FCLIENTIP", KDDbType.String, clientIp ?? string.Empty),
                        new SqlParam("@FGateWayIP", KDDbType.String, ctx.GateWayIp ?? string.Empty),
                        new SqlParam("@FCLIENTGATEWAYIP", KDDbType.String, ctx.FullClientIP ?? string.Empty),
                        new SqlParam("@FSERVERHOSTNAME", KDDbType.String, serverName ?? string.Empty)
                    };
                    DBUtils.Execute(ctx, logSql, logParams);

                    //更新是否需要进行清理
                    var userSetting = UserParamterServiceHelper.Load(ctx, FormConst.OperateLogBKRule, -1, "");
                    // As in BacktoLogDB, the flags are reset and today is stamped whether or not
                    // the export succeeded.
                    var objectSetting = KDObjectConverter.DeserializeObject<JSONObject>(userSetting);
                    objectSetting["forcefilebackup"] = false;
                    objectSetting["backuprightnow"] = false;
                    objectSetting["lastbkdate"] = DateTime.Now.Month.ToString("d2") + DateTime.Now.Day.ToString("d2");
                    UserParamterServiceHelper.Save(ctx, FormConst.OperateLogBKRule, -1, objectSetting.ToJSONString(), "", true);

                    LoggerWithContext.Info(ctx, string.Format(ResManager.LoadKDString("操作日志清理", "002004030028693", SubSystemType.WEB)), string.Format(ResManager.LoadKDString(("日志清理结束"), "002004000001285", SubSystemType.WEB)));
                    LoggerWithContext.Info(ctx, "BOS Backup", "上机操作日志清理完成");
                }
            }
            else
            {
                LoggerWithContext.Info(ctx, "BOS Backup", "定时清理数据到备份表中");
                // Outside the export window the ordinary threshold move runs. Live rows thus keep
                // flowing into the backup table that a later export drains.
                BackupLogToBkTable(ctx, logrule.count, result);
            }
        }

        /// <summary>
        /// Tests write access by creating and deleting a probe file named testwritable.txt under
        /// backupPath. If the probe already exists, deleting it successfully counts as proof. Any
        /// exception is logged and gives false. The path is joined with a backslash, so a
        /// Windows-style directory is expected.
        /// </summary>
        private bool CheckBackupPathWritable(string backupPath)
        {
            try
            {
                var fileName = "testwritable.txt";
                var filePath = backupPath + "\\" + fileName;
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                else
                {
                    var fs = File.Create(filePath);
                    fs.Close();
                    File.Delete(filePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("BackUpLog", "CheckBackupPathWritable", ex);
                return false;
            }
        }

        /// <summary>
        /// 备份数据到文件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="backupPath"></param>
        /// <param name="opreateLogBKLength"></param>
        /// <returns></returns>
        private void BackupLogDataToFile(Context ctx, string backupPath, int opreateLogBKLength)
        {
            // Runs the shared Excel export against the live table.
            BackupLogDataToExcel(ctx, backupPath, opreateLogBKLength, "t_bas_operateLog");
        }

        private void BackupOldBkTableData(Context ctx, string backupPath, int opreateLogBKLength)
        {
            // Runs the shared Excel export against the backup table; BackToFile uses this variant.
            BackupLogDataToExcel(ctx, backupPath, opreateLogBKLength, "t_bas_operateLogBK");
        }

        /// <summary>
        /// Exports whole months older than the retention window to xlsx files under backupPath and
        /// deletes them from tableName. Each month is read oldest-first in batches of 200,000 rows.
        /// Each batch is written to its own file and then deleted, and the loop ends on a short or
        /// empty batch. Sub-table rows left without a main row are removed at the end.
        /// </summary>
        private void BackupLogDataToExcel(Context ctx, string backupPath, int opreateLogBKLength, string tableName = "t_bas_operateLog")
        {
            int iLineCount = 200000;
            DataTable logInfodt = new DataTable();
            var context = ctx;
            var isBackLogTable = tableName.EqualsIgnoreCase("t_bas_operateLogBK");
            var yearMonthList = new List<string>();
            // 查询日志所有年月（去重）
            var dsYearMonth = DBUtils.ExecuteDataSet(context, string.Format("select distinct YEAR(FDATETIME)*100+MONTH(FDATETIME) FMouth from {0} order by FMouth asc", tableName));
            if (dsYearMonth.Tables[0] != null)
            {
                //判断需要保留的年月备份
                string keptMonths = string.Empty;
                // The kept months are the current month plus the opreateLogBKLength months before
                // it, joined with ';'. Example: length 1 in month 03 keeps Y03 and Y02, and every
                // other month found in the table is exported. Length 0 keeps only the current
                // month.
                for (int i = 0; i <= opreateLogBKLength; i++)
                {
                    keptMonths += (DateTime.Now.AddMonths(-i).Year * 100 + DateTime.Now.AddMonths(-i).Month).ToString() + ";";
                }
                foreach (DataRow row in dsYearMonth.Tables[0].Rows)
                {
                    // A plain IndexOf on the joined string works because each entry is the same
                    // six digits followed by ';'.
                    if (keptMonths.IndexOf(row[0].ToString()) > -1) { continue; }
                    yearMonthList.Add(row[0].ToString());
                }
            }

            var logSubTableName = GetSubTableName(isBackLogTable);
            var colList = new List<string>();

            // Column names and header captions come from the fields of the BOS_OperateLogBK form.
            // The row mapping below writes to fixed column names, so the form must define each of
            // them.
            var mForm = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(ctx, "BOS_OperateLogBK", true) as FormMetadata;
            var fieldList = mForm.BusinessInfo.GetFieldList();
            foreach (var field in fieldList)
            {
                colList.Add(field.Name.ToString());
                logInfodt.Columns.Add(field.FieldName);
            }
            // FClientType is not taken from the form; it is added by hand as the last column and
            // header.
            colList.Add("FClientType");
            logInfodt.Columns.Add(new DataColumn("FClientType", typeof(string)));
            var bkUserName = context.UserName;
            if (string.IsNullOrEmpty(bkUserName))
            {
                bkUserName = "Administrator";
            }
            foreach (var month in yearMonthList)
            {
                // All files for one month share this timestamp in their names. 'h.m' is the
                // unpadded 12-hour hour and minute.
                var currentTime = DateTime.Now.ToString("MM-dd h.m");
                bool notInserted = false;
                int backUpNumber = 0;
                do
                {
                    // The right join limits the rows to the month's oldest 200,000 FIDs. The other
                    // joins replace ids with names in the user's locale. The backup time is NOW()
                    // for the live table and the stored FBKDatetime for the backup table. The
                    // backup user is the current user name as a quoted literal with its quotes
                    // doubled.
                    var sqlStr = $@"select logt.FID,ust.FNAME,ort.FNAME as FLOGONORGID,FBizOrgId,FDatetime,sst.FNAME as subSysName,
                                                            FComputerName,FIPAddress,logt.FDescription,evnt.FCAPTION,ott.FNAME as FOBJECTTYPEID,FOperateName,
                                                            {(isBackLogTable ? "FBKDatetime" : "NOW() as FBKDatetime")},  {"'" + bkUserName.Replace("'", "''") + "' as FBKUserId"},logt.FCLIENTIP,logt.FGateWayIP,logt.FClientType,logt.FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID,logsub.FENCODEID, logsub.FTIMECONSUMING
                                                        from {tableName} logt 
                                                        right join (select top {iLineCount} FID from {tableName} where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{month}'
	                                                        order by FDATETIME asc)logData 
                                                            on logt.FID = logData.FID left join T_SEC_USER ust on logt.FUserId=ust.FUSERID
                                                        left join (select FORGID,FNAME from T_ORG_ORGANIZATIONS_L where FLOCALEID={ctx.UserLocale.LCID}) ort 
                                                            on ort.FORGID=logt.FLOGONORGID
                                                        left join (select FID,FNAME from T_META_OBJECTTYPE_L where FLOCALEID={ctx.UserLocale.LCID}) ott
                                                            on ott.FID=logt.FOBJECTTYPEID 
                                                        left join (select FID,FNAME from T_META_SUBSYSTEM_L where FLOCALEID={ctx.UserLocale.LCID}) sst 
                                                            on sst.FID=logt.FSUBSYSTEMID
                                                        left join (select FVALUE ,enumitl.fcaption as FCAPTION from T_META_FORMENUMITEM enumit
                                                            left join T_META_FORMENUMITEM_l enumitl on enumit.FENUMID =enumitl.FENUMID
                                                            where FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2' and enumitl.FLOCALEID={ctx.UserLocale.LCID} ) evnt 
                                                             on logt.FENVIRONMENT=evnt.FVALUE
                                                        left join {logSubTableName} logsub on logsub.fid=logt.fid";
                    // Reader columns are read by position. FID (0) and FBizOrgId (3) are selected
                    // but not written to the sheet.
                    using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr))
                    {
                        // The DataTable is reused across batches and months, so it is cleared
                        // before each fill.
                        logInfodt.Clear();
                        while (reader.Read())
                        {
                            DataRow nRow = logInfodt.Rows.Add();
                            nRow["FUSERID"] = reader[1].ToString();
                            nRow["FLOGONORGID"] = reader[2].ToString();
                            nRow["FDATETIME"] = reader[4].ToString();
                            nRow["FSUBSYSTEMID"] = reader[5].ToString();
                            nRow["FCOMPUTERNAME"] = reader[6].ToString();
                            nRow["FIPADDRESS"] = reader[7].ToString();
                            nRow["FDESCRIPTION"] = reader[8].ToString();
                            nRow["FENVIRONMENT"] = reader[9].ToString();
                            nRow["FOBJECTTYPEID"] = reader[10].ToString();
                            nRow["FOPERATENAME"] = reader[11].ToString();
                            nRow["FBKDATETIME"] = reader[12].ToString();
                            nRow["FBKUSERID"] = reader[13].ToString();
                            nRow["FCLIENTIP"] = reader[14].ToString();
                            nRow["FGateWayIP"] = reader[15].ToString();
                            nRow["FClientType"] = reader[16].ToString();
                            nRow["FCLIENTGATEWAYIP"] = reader[17].ToString();
                            nRow["FSERVERHOSTNAME"] = reader[18].ToString();
                            nRow["FINTERID"] = reader[19].ToString();
                            nRow["FENCODEID"] = reader[20].ToString();
                            nRow["FTIMECONSUMING"] = ObjectUtils.GetString(reader[21]);
                        }
                    }
                    // An empty batch ends the month. This happens, for example, after a previous
                    // batch of exactly 200,000 rows.
                    if (logInfodt.Rows.Count == 0) break;

                    // 导出操作日志Excel
                    using (ExcelHelper helper = new ExcelHelper())
                    {
                        helper.BeginExport();
                        // 填充列名
                        helper.FillColumnName(colList, 0);
                        helper.ExportToFile(logInfodt);
                        ExcelSaveFileType eSaveFileType = ExcelSaveFileType.xlsx;
                        // File name pattern: LogBackup<month>(<MM-dd h.m>)(<data center>).xlsx for
                        // the first batch, with '(1)', '(2)' and so on added for later batches of
                        // the same month.
                        string path = string.Format("{0}\\LogBackup{1}({2})({3}){4}.xlsx", backupPath, month, currentTime, ctx.DataCenterName, backUpNumber == 0 ? string.Empty : "(" + backUpNumber + ")");
                        helper.EndExport(path, eSaveFileType);
                    }

                    #region 删除已备份数据
                    //Delete log info              
                    using (KDTransactionScope transScope = new KDTransactionScope(TransactionScopeOption.Required))
                    {
                        List<SqlObject> sqlList = new List<SqlObject>();
                        StringBuilder deleteSql = new StringBuilder();
                        deleteSql.Clear();
                        deleteSql.AppendFormat("Delete from {2} where fid in (select top {0} FID from {2} where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{1}' order by FDATETIME asc)", iLineCount, month, tableName);
                        sqlList.Add(new SqlObject(deleteSql.ToString(), new List<SqlParam>()));
                        DBUtils.ExecuteBatch(context, sqlList);
                        transScope.Complete();
                    }
                    backUpNumber++;
                    // Example: 450,000 rows in one month give batches of 200,000, 200,000 and
                    // 50,000. The third batch is short, so the loop ends with three files written.
                    if (logInfodt.Rows.Count < iLineCount)
                    {
                        notInserted = true;
                    }
                    #endregion
                } while (!notInserted);
            }

            // Sub-table rows whose main row was deleted above are cleared in one statement.
            if (!string.IsNullOrEmpty(logSubTableName))
            {
                ClearSubLogData(ctx, tableName);
            }
        }

        /// <summary>
        /// 清理子系统日志
        /// </summary>
        /// <param name="ctx"></param>
        public void ClearSubLogData(Context ctx, string tableName = "t_bas_operateLog")
        {
            // Deletes sub-table rows that have no matching FID in tableName. Only the exact,
            // case-sensitive name t_bas_operateLog selects t_bas_operateLog_s; any other name,
            // including t_bas_operateLogBK, selects t_bas_operateLogbk_s. Errors are logged at
            // info level and swallowed.
            try
            {
                // 清理子系统日志
                var logSubTableName = tableName == "t_bas_operateLog" ? "t_bas_operateLog_s" : "t_bas_operateLogbk_s";
                var deleteSub = $@" delete {logSubTableName} 
                                   where  not exists (select fid from {tableName} where {logSubTableName}.fid=fid ) ";
                DBUtils.Execute(ctx, deleteSub);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Info(ctx, "ClearSubLogData Error:", ex.Message);
            }
        }
        /// <summary>
        /// Exports the backup table month by month like BackupLogDataToExcel, but sends each xlsx
        /// to the file server through UploadAttachment and records it in T_BAS_BackupFile before
        /// deleting the batch. On public cloud it first ensures T_BAS_BACKUPTOFILESERVERLOG exists
        /// and writes one row of environment details there. An upload or export failure throws and
        /// stops the remaining months: earlier batches stay deleted and the failed batch stays in
        /// the table.
        /// </summary>
        public void BackUpLogDataToFileServer(Context ctx, OperateLogRule logrule)
        {
            //创建备份表记录文件服务器备份信息
            try
            {
                // The audit table is created on demand only on public cloud. A failure here is
                // logged and the export still goes ahead.
                if (Kingdee.BOS.ServiceHelper.DataCenterService.IsPublicCloud())
                {
                    var sqlCheckTable = @"IF NOT EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = 'T_BAS_BACKUPTOFILESERVERLOG') 
                                        CREATE TABLE T_BAS_BACKUPTOFILESERVERLOG (
                                        FID VARCHAR(36) DEFAULT '' NOT NULL,
                                        FLOGINFO NVARCHAR(2000)  DEFAULT ' ' ,
                                        FDATETIME DATETIME
                                        );";
                    DBUtils.Execute(ctx, sqlCheckTable);
                }
                else
                {
                    LoggerWithContext.Info(ctx, "BOS BackUpLogDataToFileServer DataCenter is not public", string.Format("dbid:{0} dbname:{1}", ctx.DBId, ctx.DataCenterName));
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Info(ctx, "BOS BackUpLogDataToFileServer error:", ex.Message);
            }


            int iLineCount = 200000;
            DataTable logInfodt = new DataTable();
            var context = ctx;
            var tableName = "t_bas_operateLogBK";
            var isBackLogTable = true;
            var yearMonthList = new List<string>();
            // 查询日志所有年月（去重）
            var dsYearMonth = DBUtils.ExecuteDataSet(context, string.Format("select distinct YEAR(FDATETIME)*100+MONTH(FDATETIME) FMouth from {0} order by FMouth asc", tableName));
            if (dsYearMonth.Tables[0] != null)
            {
                //判断需要保留的年月备份
                string keptMonths = string.Empty;
                for (int i = 0; i <= logrule.opreateLogBKLength; i++)
                {
                    keptMonths += (DateTime.Now.AddMonths(-i).Year * 100 + DateTime.Now.AddMonths(-i).Month).ToString() + ";";
                }
                foreach (DataRow row in dsYearMonth.Tables[0].Rows)
                {
                    if (keptMonths.IndexOf(row[0].ToString()) > -1) { continue; }
                    yearMonthList.Add(row[0].ToString());
                }
            }

            var colList = new List<string>();

            var mForm = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(ctx, "BOS_OperateLogBK", true) as FormMetadata;
            var fieldList = mForm.BusinessInfo.GetFieldList();
            foreach (var field in fieldList)
            {
                colList.Add(field.Name.ToString());
                logInfodt.Columns.Add(field.FieldName);
            }
            colList.Add("FClientType");
            logInfodt.Columns.Add(new DataColumn("FClientType", typeof(string)));
            var bkUserName = context.UserName;
            if (string.IsNullOrEmpty(bkUserName))
            {
                bkUserName = "Administrator";
            }
            string logInfo = string.Empty;
            try
            {
                if (Kingdee.BOS.ServiceHelper.DataCenterService.IsPublicCloud())
                {
                    // Audit text, one item per line: user, data center, tenant, client IP, machine
                    // name, working directory, the first 1000 characters of the stack trace and a
                    // shortened base directory.
                    logInfo = string.Format("UserId:{0}{6}UserName:{1}{6}DBId:{2}{6}DataCenterNumber:{3}{6}TenantId:{4}{6}FullClientIP:{5}{6}", ObjectUtils.GetString(ctx.UserId), ctx.UserName, ctx.DBId, ctx.DataCenterNumber, ctx.TenantId, ctx.FullClientIP, System.Environment.NewLine);
                    logInfo += string.Format("MachineName:{0}{2}CurrentDirectory:{1}{2}", System.Environment.MachineName, System.Environment.CurrentDirectory, System.Environment.NewLine);
                    logInfo += string.Format("EnvironmentInfo.StackTrace:{0}{1}", StringUtils.SubStr(System.Environment.StackTrace, 0, 1000), System.Environment.NewLine);
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var sbBasePath = string.Empty;
                    if (!string.IsNullOrWhiteSpace(baseDirectory))
                    {
                        // Keeps at most the first five path segments. Example: 'D:\a\b\c\d\e\'
                        // splits into 7 parts and becomes 'D:\a\b\c\d\'.
                        var basePathList = baseDirectory.Split('\\');
                        var count = basePathList.Length > 5 ? 5 : basePathList.Length;
                        for (var i = 0; i < count; i++)
                        {
                            sbBasePath = sbBasePath + basePathList[i] + "\\";
                        }
                    }
                    logInfo += string.Format("EnvironmentInfo.BaseDirectory:{0}{1}", sbBasePath, System.Environment.NewLine);
                    //记录当前信息至备份表
                    var sqlInsertLog = "insert into T_BAS_BACKUPTOFILESERVERLOG(FID,FLOGINFO,FDATETIME) values(@FID,@FLOGINFO,GETDATE());";
                    var logParams = new List<SqlParam>
                    {
                        new SqlParam("@FID", KDDbType.String, ObjectUtils.GetString(Guid.NewGuid())),
                        new SqlParam("@FLOGINFO", KDDbType.String, logInfo)
                    };
                    DBUtils.Execute(ctx, sqlInsertLog, logParams);
                }
                else
                {
                    LoggerWithContext.Info(ctx, "BOS BackUpLogDataToFileServer DataCenter is not public", string.Format("dbid:{0} dbname:{1}", ctx.DBId, ctx.DataCenterName));
                }
            }
            catch (Exception ex)
            {
                // Both the prepared text and the error are logged, and the export continues.
                LoggerWithContext.Info(ctx, "BOS BackUpLogDataToFileServer logInfo:", logInfo);
                LoggerWithContext.Info(ctx, "BOS BackUpLogDataToFileServer error:", ex.Message);
            }
            foreach (var month in yearMonthList)
            {
                var currentTime = DateTime.Now.ToString("MM-dd h.m");
                bool notInserted = false;
                int backUpNumber = 0;

                do
                {
                    // Same query as in BackupLogDataToExcel with isBackLogTable fixed to true, so
                    // the stored FBKDatetime is exported.
                    var sqlStr = $@"select logt.FID,ust.FNAME,ort.FNAME as FLOGONORGID,FBizOrgId,FDatetime,sst.FNAME as subSysName,
                                                            FComputerName,FIPAddress,logt.FDescription,evnt.FCAPTION,ott.FNAME as FOBJECTTYPEID,FOperateName,
                                                            {(isBackLogTable ? "FBKDatetime" : "NOW() as FBKDatetime")},  {"'" + bkUserName.Replace("'", "''") + "' as FBKUserId"},logt.FCLIENTIP,logt.FGateWayIP,logt.FClientType,logt.FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID,logts.FENCODEID, logts.FTIMECONSUMING
                                                        from {tableName} logt 
                                                        right join (select top {iLineCount} FID from {tableName} where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{month}'
	                                                        order by FDATETIME asc)logData 
                                                            on logt.FID = logData.FID left join T_SEC_USER ust on logt.FUserId=ust.FUSERID
                                                        left join (select FORGID,FNAME from T_ORG_ORGANIZATIONS_L where FLOCALEID={ctx.UserLocale.LCID}) ort 
                                                            on ort.FORGID=logt.FLOGONORGID
                                                        left join (select FID,FNAME from T_META_OBJECTTYPE_L where FLOCALEID={ctx.UserLocale.LCID}) ott
                                                            on ott.FID=logt.FOBJECTTYPEID 
                                                        left join (select FID,FNAME from T_META_SUBSYSTEM_L where FLOCALEID={ctx.UserLocale.LCID}) sst 
                                                            on sst.FID=logt.FSUBSYSTEMID
                                                        left join (select FVALUE ,enumitl.fcaption as FCAPTION from T_META_FORMENUMITEM enumit
                                                            left join T_META_FORMENUMITEM_l enumitl on enumit.FENUMID =enumitl.FENUMID
                                                            where FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2' and enumitl.FLOCALEID={ctx.UserLocale.LCID} ) evnt 
                                                             on logt.FENVIRONMENT=evnt.FVALUE
                                                        left join t_bas_operateLogBK_S logts on logt.FID=logts.FID";
                    using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr))
                    {
                        logInfodt.Clear();
                        while (reader.Read())
                        {
                            DataRow nRow = logInfodt.Rows.Add();
                            nRow["FUSERID"] = reader[1].ToString();
                            nRow["FLOGONORGID"] = reader[2].ToString();
                            nRow["FDATETIME"] = reader[4].ToString();
                            nRow["FSUBSYSTEMID"] = reader[5].ToString();
                            nRow["FCOMPUTERNAME"] = reader[6].ToString();
                            nRow["FIPADDRESS"] = reader[7].ToString();
                            nRow["FDESCRIPTION"] = reader[8].ToString();
                            nRow["FENVIRONMENT"] = reader[9].ToString();
                            nRow["FOBJECTTYPEID"] = reader[10].ToString();
                            nRow["FOPERATENAME"] = reader[11].ToString();
                            nRow["FBKDATETIME"] = reader[12].ToString();
                            nRow["FBKUSERID"] = reader[13].ToString();
                            nRow["FCLIENTIP"] = reader[14].ToString();
                            nRow["FGateWayIP"] = reader[15].ToString();
                            nRow["FClientType"] = reader[16].ToString();
                            nRow["FCLIENTGATEWAYIP"] = reader[17].ToString();
                            nRow["FSERVERHOSTNAME"] = reader[18].ToString();
                            nRow["FINTERID"] = reader[19].ToString();
                            nRow["FENCODEID"] = reader[20].ToString();
                            nRow["FTIMECONSUMING"] = ObjectUtils.GetString(reader[21]);
                        }
                    }

                    if (logInfodt.Rows.Count == 0)
                    {
                        break;
                    }

                    // 导出操作日志Excel
                    using (ExcelHelper helper = new ExcelHelper())
                    {
                        helper.BeginExport();
                        // 填充列名
                        helper.FillColumnName(colList, 0);
                        helper.TableToExcel(logInfodt, false, 1);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            bool ok = helper.ExportExcelToStream(ms);
                            if (ok)
                            {
                                LoggerWithContext.Info(ctx, "BackUpLogDataToFileServer: ", "ExcelHelper export excel to stream success.");
                                // The stream is rewound before ToArray. ToArray returns the whole
                                // buffer in any case.
                                ms.Position = 0;
                                // Unlike the local export, the batch number is always appended, so
                                // the first file of a month ends in '0.xlsx'.
                                var path = string.Format("LogBackup{0}({1})({2}){3}.xlsx", month, currentTime, ctx.DataCenterName, backUpNumber);

                                var result = UploadAttachment(ctx, path, ms.ToArray());
                                if (result.Success)
                                {
                                    // The T_BAS_BackupFile key comes from the database sequence
                                    // service, one value per uploaded file.
                                    var id = ServiceFactory.GetDBService(ctx).GetSequenceInt64(ctx, "T_BAS_BackupFile", 1).First();
                                    string location = GetFileStoreLocation(ctx);
                                    var sql = "insert into T_BAS_BackupFile(FID, FNAME, FSIZE, FCOMMENT, FLOCATION, FCREATEAT, FCREATEBY, FFILEID)" +
                                              $"values(@FID, @FNAME, @FSIZE, @FCOMMENT, @FLOCATION, @FCREATEAT, @FCREATEBY, @FFILEID)";
                                    var paras = new List<SqlParam>
                                    {
                                        new SqlParam("@FID", KDDbType.Int32, id),
                                        new SqlParam("@FNAME", KDDbType.String, path),
                                        new SqlParam("@FSIZE", KDDbType.Decimal, result.FileSize / 1024),
                                        new SqlParam("@FCOMMENT", KDDbType.String, string.Format(ResManager.LoadKDString("时间{0}的上机操作日志备份文件", "002004030031846", SubSystemType.WEB), month)),
                                        new SqlParam("@FLOCATION", KDDbType.String, location),
                                        new SqlParam("@FCREATEAT", KDDbType.DateTime, DateTime.Now),
                                        new SqlParam("@FCREATEBY", KDDbType.String, ctx.UserName),
                                        new SqlParam("@FFILEID", KDDbType.String, result.FileId)
                                    };
                                    DBUtils.Execute(ctx, sql, paras);
                                    LoggerWithContext.Info(ctx, "BackDataToExcel:", " Upload excel to file server success.");
                                }
                                else
                                {
                                    LoggerWithContext.Info(ctx, "BackDataToExcel:", " Upload excel to file server faild, {0}" + result.Message);
                                    // Throwing here skips the delete below, so the batch stays in
                                    // the backup table. BackToFile catches the exception.
                                    throw new Exception(string.Format("Upload excel to file server faild, {0}", result.Message));
                                }
                            }
                            else
                            {
                                LoggerWithContext.Info(ctx, "BackDataToExcel:", " ExcelHelper export excel to stream faild.");
                                throw new Exception("ExcelHelper export excel to stream faild.");
                            }
                        }
                    }

                    //Delete log info              
                    using (KDTransactionScope transScope = new KDTransactionScope(TransactionScopeOption.Required))
                    {
                        List<SqlObject> sqlList = new List<SqlObject>();
                        StringBuilder deleteSql = new StringBuilder();
                        deleteSql.Clear();
                        deleteSql.AppendFormat("Delete from {2} where fid in (select top {0} FID from {2} where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{1}' order by FDATETIME asc)", iLineCount, month, tableName);
                        sqlList.Add(new SqlObject(deleteSql.ToString(), new List<SqlParam>()));
                        DBUtils.ExecuteBatch(context, sqlList);
                        transScope.Complete();
                    }
                    backUpNumber++;
                    if (logInfodt.Rows.Count < iLineCount)
                    {
                        notInserted = true;
                    }
                } while (!notInserted);

            }

            ClearSubLogData(ctx, tableName);
        }

        /// <summary>
        /// Sends dataBuff to the file server in 4096-byte pieces. The first call goes with no
        /// FileId, and each later call passes the FileId returned by the previous one, so the
        /// pieces build one file; Last marks the final piece. Example: 10,000 bytes go as 4096,
        /// 4096 and 1808, with Last on the third. The first failing piece ends the loop and its
        /// result is returned. An empty array sends nothing and returns the preset failed result.
        /// </summary>
        private FileUploadResult UploadAttachment(Context ctx, string fileName, byte[] dataBuff)
        {
            UpDownloadService service = new UpDownloadService();
            int offset = 0;
            int length = 0;
            string fileId = default(string);
            byte[] buffer = null;
            FileUploadResult result = new FileUploadResult()
            {
                Success = false,
                Message = "len less then dateBuff length",
            };
            while (offset < dataBuff.Length)
            {
                length = ((dataBuff.Length - offset) >= 4096 ? 4096 : (dataBuff.Length - offset));
                buffer = new byte[length];
                Array.Copy(dataBuff, offset, buffer, 0, length);
                offset += length;
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    TFileInfo fileInfo = new TFileInfo()
                    {
                        FileId = fileId,
                        FileName = fileName,
                        CTX = ctx,
                        Last = offset >= dataBuff.Length,
                        Stream = ms
                    };

                    result = service.UploadAttachment(fileInfo);
                    fileId = result.FileId;
                    if (!result.Success)
                    {
                        return result;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 上机日志数据库备份到文件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="logrule"></param>
        public void BackUpDBLogDataToFileServer(Context ctx, OperateLogRule logrule)
        {
            // Exports the log database's V_BD_OPERATELOG view month by month to the file server.
            // It uses the same retention window, batch size and upload bookkeeping as
            // BackUpLogDataToFileServer. Reads, deletes and sub-table cleanup run on
            // ctx.LogDBContext, while metadata, sequence ids and the T_BAS_BackupFile record use
            // ctx.
            int iLineCount = 200000;
            DataTable logInfodt = new DataTable();
            var context = ctx.LogDBContext;
            var tableName = "V_BD_OPERATELOG";
            var yearMonthList = new List<string>();
            // 查询日志所有年月（去重）
            var dsYearMonth = DBUtils.ExecuteDataSet(context, string.Format("select distinct YEAR(FDATETIME)*100+MONTH(FDATETIME) FMouth from {0} order by FMouth asc", tableName));
            if (dsYearMonth.Tables[0] != null)
            {
                //判断需要保留的年月备份
                string keptMonths = string.Empty;
                for (int i = 0; i <= logrule.opreateLogBKLength; i++)
                {
                    keptMonths += (DateTime.Now.AddMonths(-i).Year * 100 + DateTime.Now.AddMonths(-i).Month).ToString() + ";";
                }
                foreach (DataRow row in dsYearMonth.Tables[0].Rows)
                {
                    if (keptMonths.IndexOf(row[0].ToString()) > -1) { continue; }
                    yearMonthList.Add(row[0].ToString());
                }
            }

            var colList = new List<string>();

            // The row mapping below writes fname, flogonorgname, fsubsystemname, fenvironmentname,
            // fobjecttypename and fbkusername, so the BAS_OperateLogBK form must define those
            // fields.
            var mForm = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(ctx, "BAS_OperateLogBK", true) as FormMetadata;
            var fieldList = mForm.BusinessInfo.GetFieldList();
            foreach (var field in fieldList)
            {
                colList.Add(field.Name.ToString());
                logInfodt.Columns.Add(field.FieldName);
            }
            colList.Add("FClientType");
            logInfodt.Columns.Add(new DataColumn("FClientType", typeof(string)));
            var bkUserName = context.UserName;
            if (string.IsNullOrEmpty(bkUserName))
            {
                bkUserName = "Administrator";
            }
            foreach (var month in yearMonthList)
            {
                var currentTime = DateTime.Now.ToString("MM-dd h.m");
                bool notInserted = false;
                int backUpNumber = 0;
                do
                {
                    // The view already carries names, so no lookup joins are needed; the sub table
                    // is joined for encode id and elapsed time. The read and the delete below both
                    // pick the month's oldest 200,000 rows by FDATETIME.
                    var sqlStr = $@"SELECT top {iLineCount} O.FID,  O.fname, O.FINTERID, O.FSERVERHOSTNAME, O.FCLIENTGATEWAYIP,  flogonorgname,  forgid, O.FDATETIME,  fsubsystemname, O.FCOMPUTERNAME,
                                                        O.FIPADDRESS, O.FDESCRIPTION, O.FCLIENTIP, O.FGATEWAYIP, fenvironmentname, fobjecttypename, O.FOPERATENAME, FBKDATETIME, fbkusername ,OSUB.FENCODEID, OSUB.FTIMECONSUMING, O.FCLIENTTYPE
                                             FROM {tableName}  O
                                             left join {"T_BAS_OPERATELOG_S"} Osub on O.fid=Osub.fid
                                               where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{month}' order by FDATETIME   ";
                    using (IDataReader reader = DBUtils.ExecuteReader(context, sqlStr))
                    {
                        logInfodt.Clear();
                        while (reader.Read())
                        {
                            // FID (0) and forgid (6) are selected but not copied to the sheet.
                            DataRow nRow = logInfodt.Rows.Add();
                            nRow["fname"] = reader[1].ToString();
                            nRow["FINTERID"] = reader[2].ToString();
                            nRow["FSERVERHOSTNAME"] = reader[3].ToString();
                            nRow["FCLIENTGATEWAYIP"] = reader[4].ToString();
                            nRow["flogonorgname"] = reader[5].ToString();
                            nRow["FDATETIME"] = reader[7].ToString();
                            nRow["fsubsystemname"] = reader[8].ToString();
                            nRow["FCOMPUTERNAME"] = reader[9].ToString();
                            nRow["FIPADDRESS"] = reader[10].ToString();
                            nRow["FDESCRIPTION"] = reader[11].ToString();
                            nRow["FCLIENTIP"] = reader[12].ToString();
                            nRow["FGATEWAYIP"] = reader[13].ToString();
                            nRow["fenvironmentname"] = reader[14].ToString();
                            nRow["fobjecttypename"] = reader[15].ToString();
                            nRow["FOPERATENAME"] = reader[16].ToString();
                            nRow["FBKDATETIME"] = reader[17].ToString();
                            nRow["fbkusername"] = reader[18].ToString();
                            nRow["FENCODEID"] = reader[19].ToString();
                            nRow["FTIMECONSUMING"] = reader[20].ToString();
                            nRow["FClientType"] = reader[21].ToString();
                        }
                    }
                    if (logInfodt.Rows.Count == 0)
                    {
                        break;
                    }

                    // 导出操作日志Excel
                    using (ExcelHelper helper = new ExcelHelper())
                    {
                        helper.BeginExport();
                        // 填充列名
                        helper.FillColumnName(colList, 0);
                        helper.TableToExcel(logInfodt, false, 1);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            bool ok = helper.ExportExcelToStream(ms);
                            if (ok)
                            {
                                LoggerWithContext.Info(ctx, "BackUpLogDataToFileServer: ", "ExcelHelper export excel to stream success.");
                                ms.Position = 0;
                                var path = string.Format("LogBackup{0}({1})({2}){3}.xlsx", month, currentTime, ctx.DataCenterName, backUpNumber);

                                var result = UploadAttachment(ctx, path, ms.ToArray());
                                if (result.Success)
                                {
                                    var id = ServiceFactory.GetDBService(ctx).GetSequenceInt64(ctx, "T_BAS_BackupFile", 1).First();
                                    string location = GetFileStoreLocation(ctx);
                                    var sql = "insert into T_BAS_BackupFile(FID, FNAME, FSIZE, FCOMMENT, FLOCATION, FCREATEAT, FCREATEBY, FFILEID)" +
                                              $"values(@FID, @FNAME, @FSIZE, @FCOMMENT, @FLOCATION, @FCREATEAT, @FCREATEBY, @FFILEID)";
                                    var paras = new List<SqlParam>
                                    {
                                        new SqlParam("@FID", KDDbType.Int32, id),
                                        new SqlParam("@FNAME", KDDbType.String, path),
                                        new SqlParam("@FSIZE", KDDbType.Decimal, result.FileSize / 1024),
                                        new SqlParam("@FCOMMENT", KDDbType.String, string.Format(ResManager.LoadKDString("时间{0}的上机操作日志备份文件", "002004030031846", SubSystemType.WEB), month)),
                                        new SqlParam("@FLOCATION", KDDbType.String, location),
                                        new SqlParam("@FCREATEAT", KDDbType.DateTime, DateTime.Now),
                                        new SqlParam("@FCREATEBY", KDDbType.String, ctx.UserName),
                                        new SqlParam("@FFILEID", KDDbType.String, result.FileId)
                                    };
                                    DBUtils.Execute(ctx, sql, paras);
                                    LoggerWithContext.Info(ctx, "BackDataToExcel:", " Upload excel to file server success.");
                                }
                                else
                                {
                                    LoggerWithContext.Info(ctx, "BackDataToExcel:", " Upload excel to file server faild, {0}" + result.Message);
                                    throw new Exception(string.Format("Upload excel to file server faild, {0}", result.Message));
                                }
                            }
                            else
                            {
                                LoggerWithContext.Info(ctx, "BackDataToExcel:", " ExcelHelper export excel to stream faild.");
                                throw new Exception("ExcelHelper export excel to stream faild.");
                            }
                        }
                    }

                    //Delete log info              
                    using (KDTransactionScope transScope = new KDTransactionScope(TransactionScopeOption.Required))
                    {
                        List<SqlObject> sqlList = new List<SqlObject>();
                        StringBuilder deleteSql = new StringBuilder();
                        deleteSql.Clear();
                        // Rows are deleted from t_bas_operateLog on the log-database context, not
                        // from the view that was read.
                        deleteSql.AppendFormat("Delete from {2} where fid in (select top {0} FID from {2} where YEAR(FDATETIME)*100+MONTH(FDATETIME)='{1}' order by FDATETIME asc)", iLineCount, month, "t_bas_operateLog");
                        sqlList.Add(new SqlObject(deleteSql.ToString(), new List<SqlParam>()));
                        DBUtils.ExecuteBatch(context, sqlList);
                        transScope.Complete();
                    }
                    backUpNumber++;
                    if (logInfodt.Rows.Count < iLineCount)
                    {
                        notInserted = true;
                    }
                } while (!notInserted);


            }
            // Sub rows in the log database that no longer have a main row are cleared on the same
            // context.
            ClearSubLogData(context, "t_bas_operateLog");
        }

        /// <summary>
        /// Turns the file server's storage type into a localized label for FLOCATION. Types 1 to 4
        /// each have their own label, and any other value gives the 'unknown' label.
        /// </summary>
        private string GetFileStoreLocation(Context ctx)
        {
            var fileServerService = ServiceFactory.GetService<IFileServerService>(ctx);
            var fileStorageType = fileServerService.GetFileStorgaeType(ctx);
            string storageLocationInfo = "";
            switch (fileStorageType)
            {
                case 1:
                    storageLocationInfo = ResManager.LoadKDString("文件服务器", "00210626030033600", SubSystemType.WEB);
                    break;
                case 2:
                    storageLocationInfo = ResManager.LoadKDString("亚马逊云存储", "00210626030033601", SubSystemType.WEB);
                    break;
                case 3:
                    storageLocationInfo = ResManager.LoadKDString("金蝶云存储", "00210626030033602", SubSystemType.WEB);
                    break;
                case 4:
                    storageLocationInfo = ResManager.LoadKDString("金蝶企业云盘", "00210626030031892", SubSystemType.WEB);
                    break;
                default:
                    storageLocationInfo = ResManager.LoadKDString("未知", "00210626030031891", SubSystemType.WEB);
                    break;
            }

            return storageLocationInfo;
        }

        /// <summary>
        /// 备份数据到备份表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="value"></param>
        /// <param name="result"></param>
        private void BackupLogToBkTable(Context ctx, double value, BackupResult result)
        {
            // Moves every live row and its sub row into t_bas_operateLogBK and
            // t_bas_operateLogbk_s. It runs only when the live table has at least count × 10,000
            // rows and the user-time hour equals YunZhiJiaMsgClearTime. Work is done in batches of
            // 500,000 ids, each in its own transaction. Errors are logged and rethrown, and
            // BackupLog turns them into a failed result.
            try
            {
                // Example: count 0 or below becomes 5, giving a threshold of 50,000 rows; count
                // 2.5 gives 25,000.
                if (value <= 0)
                {
                    value = 5;
                }
                value = value * 10000;

                using (IDataReader reader = DBUtils.ExecuteReader(ctx, "select count(fid) as fcount from t_bas_operateLog"))
                {
                    if (reader.Read())
                    {
                        int count = DBReaderUtils.GetValue<int>(reader, "fcount");
                        // Below the threshold, Backuped is set false and nothing moves. BackupLog
                        // returns that result without a message.
                        if (count < value)
                        {
                            result.Backuped = false;
                            reader.Close();
                            return;
                        }
                    }
                    reader.Close();
                }

                //Backup When time Equal AppConfig setting
                var curTime = TimeServiceHelper.GetUserDateTime(ctx);
                // Hour gate: outside the configured hour the method returns with Backuped still
                // true.
                if (curTime.Hour != KDConfiguration.Current.YunZhiJiaMsgClearTime)
                {
                    return;
                }

                using (new SessionScope())
                {
                    var bkUserId = ctx.UserId;
                    if (bkUserId <= 0)
                    {
                        bkUserId = FormConst.AdministratorID;
                    }
                    LoggerWithContext.Info(ctx, "BOS BackupLogToBkTable", "BackupLogToBkTable Start");

                    // The temp table snapshots the FIDs present now. Rows written after this point
                    // wait for a later run.
                    string tempTable = DBUtils.CreateSessionTemplateTable(ctx, "TM_BAS_LOGBACKUP", "(FID VARCHAR(36))");

                    string templateSql = "insert into " + tempTable + " (FID) select FID from t_bas_operateLog";
                    DBUtils.Execute(ctx, templateSql);

                    // Before copying, rows in both backup tables whose FID is about to be copied
                    // again are removed, so the copy does not meet rows left by an earlier copy.
                    string sqldelete = string.Format(@"delete from t_bas_operateLogBK  WHERE EXISTS(select 1 from ( SELECT fid FROM {0} )t WHERE t.fid=t_bas_operateLogBK.fid )", tempTable);
                    string sqldeletes = string.Format(@"delete from t_bas_operateLogbk_s  WHERE EXISTS(select 1 from ( SELECT  fid FROM {0} )t WHERE t.fid=t_bas_operateLogbk_s.fid )", tempTable);
                    string sqldeleteb = string.Format(@"delete from t_bas_operateLog_s  WHERE EXISTS(select 1 from ( SELECT top 500000  fid FROM {0} ) t WHERE t.fid=t_bas_operateLog_s.fid )", "t_bas_operateLogbk_s");
                    var cmdDeleteList = new List<string>();
                    cmdDeleteList.Add(sqldelete);
                    cmdDeleteList.Add(sqldeletes);
                    cmdDeleteList.Add(sqldeleteb);
                    DBUtils.ExecuteBatch(ctx, cmdDeleteList, 3);

                    bool executetask = true;
                    while (executetask)
                    {
                        // RequiresNew gives each batch its own transaction. The copy to backup,
                        // the delete from live and the removal of ids from the temp table commit
                        // or roll back together.
                        using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
                        {
                            var sqlList = new List<SqlObject>();
                            StringBuilder sqlb = new StringBuilder();
                            sqlb.AppendLine(@"  insert into t_bas_operateLogBK(FID,FUserId,FLogonOrgId,FBizOrgId,FDatetime,FSubsystemId,FComputerName,FIPAddress,FDescription,FEnvironment,FObjectTypeId,FOperateName,FBKDatetime,FBKUserId,FCLIENTIP,FGateWayIP,FClientType,FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID) ");
                            sqlb.AppendLine(String.Format(@"  select t_bas_operateLog.FID,FUserId,FLogonOrgId,FBizOrgId,FDatetime,FSubsystemId,FComputerName,FIPAddress,FDescription,FEnvironment,FObjectTypeId,FOperateName,NOW() as FBKDatetime,{0} as FBKUserId,FCLIENTIP,FGateWayIP,FClientType,FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID from t_bas_operateLog", bkUserId));
                            // Every statement in the batch selects 'top 500000' ids from the temp
                            // table. The last statement removes those ids, which moves the loop
                            // forward.
                            sqlb.AppendLine(@" inner join (select top 500000 fid from " + tempTable + @")t on t.fid=t_bas_operateLog.fid");
                            sqlList.Add(new SqlObject(sqlb.ToString(), new List<SqlParam>()));

                            sqlList.Add(new SqlObject("insert into t_bas_operateLogbk_s(FID,FENCODEID,FTIMECONSUMING) select t_bas_operateLog_s.FID,t_bas_operateLog_s.FENCODEID,t_bas_operateLog_s.FTIMECONSUMING from t_bas_operateLog_s inner join  (select top 500000 fid from " + tempTable + @")t on t.fid=t_bas_operateLog_s.fid", new List<SqlParam>()));
                            sqlList.Add(new SqlObject("delete from t_bas_operateLog WHERE EXISTS(select 1 from ( SELECT top 500000 fid FROM " + tempTable + @" )t WHERE t.fid=t_bas_operateLog.fid )", new List<SqlParam>()));
                            sqlList.Add(new SqlObject("delete from t_bas_operateLog_s WHERE EXISTS(select 1 from ( SELECT top 500000 fid FROM " + tempTable + @" )t WHERE t.fid=t_bas_operateLog_s.fid )", new List<SqlParam>()));

                            sqlList.Add(new SqlObject("delete from " + tempTable + " where fid in ( select top 500000 fid from " + tempTable + " )", new List<SqlParam>()));
                            DBUtils.ExecuteBatch(ctx, sqlList);
                            transactionScope.Complete();
                        }
                        // Half-second pause between batches.
                        Thread.Sleep(500);

                        // The loop stops once the temp table is empty. Example: 1,200,000 ids take
                        // three batches of 500,000, 500,000 and 200,000.
                        int cnt = DBUtils.ExecuteScalar<int>(ctx, "select count(1) from " + tempTable, 0);
                        executetask = cnt == 0 ? false : true;
                    }

                    DBUtils.DropSessionTemplateTable(ctx, tempTable);

                    LoggerWithContext.Info(ctx, "BOS BackupLogToBkTable", "BackupLogToBkTable End");
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS BackupLogToBkTable error ,errorMeg:", ex.Message, ex);
                throw;
            }
        }
        #endregion
        #region private functions

        /// <summary>
        /// 获取计算机名称,如果为机器IP则返回空
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <returns>计算机名称</returns>
        private string GetComputerName(Context ctx)
        {
            // Returns the context's computer name, or a single space when the name is empty or
            // equals the IP address (compared case-insensitively).
            if (StringUtils.IsEmpty(ctx.ComputerName))
            {
                return " ";
            }
            if (!StringUtils.EqualsIgnoreCase(ctx.ComputerName, ctx.IpAddress))
            {
                return ctx.ComputerName;
            }
            return " ";
        }
        /// <summary>
        /// 获取IP地址，不存在则返回一个空格
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetComputerIP(string str)
        {
            if (StringUtils.IsEmpty(str))
            {
                return " ";
            }
            if (str == "::1")
            {
                str = "127.0.0.1";
            }
            return str;
        }
        /// <summary>
        /// 获取非空值,如果为空则返回一个空格
        /// </summary>
        /// <param name="value">值</param>
        /// <returns>非空值</returns>
        private string GetNotNullValue(string value)
        {
            // Null or empty input becomes a single space, so the result always has at least one
            // character.
            if (StringUtils.IsEmpty(value))
            {
                return " ";
            }
            return value;
        }

        /// <summary>
        /// 获取给定长度的字符串
        /// </summary>
        /// <param name="value">字符串值</param>
        /// <param name="iMaxLength">给定长度</param>
        /// <returns>给定长度字符</returns>
        private string GetMaxLengthString(string value, int iMaxLength)
        {
            // Null and empty come back unchanged, and longer text is cut to the first iMaxLength
            // characters. Example: a 1500-character description with limit 1300 keeps characters 0
            // to 1299.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            if (value.Length > iMaxLength)
            {
                return value.Substring(0, iMaxLength);
            }
            return value;
        }

        #endregion

        #region IScheduleService Members

        /// <summary>
        /// Scheduler entry: runs BackupLog, then clears simple-passport and light-app data.
        /// BackupLog catches its own errors, so the cleanup still runs when the backup fails. The
        /// BackupResult is discarded.
        /// </summary>
        public void Run(Context ctx, Schedule schedule)
        {
            this.BackupLog(ctx);

            this.DeleteSimpleInfo(ctx);
        }

        private void DeleteSimpleInfo(Context ctx)
        {
            // Cleanup order is simple URL info, simple entity info, then light-app login info. An
            // exception in one step skips the later steps and propagates to the scheduler.
            ServiceFactory.GetSimplePassportService().DeleteSimpleUrlInfo(ctx);
            ServiceFactory.GetSimplePassportService().ClearSimpleEntityInfo(ctx);

            // 删除轻应用登录日志信息
            ServiceFactory.GetLightAppService(string.Empty).ClearLogInfo(ctx);
        }

        #endregion

        #region IAsyncService 成员

        /// <summary>
        /// Async entry: arg may be a single LogObject or a List&lt;LogObject&gt;. Any other type,
        /// including null, is ignored. Errors are logged at info level together with the serialized
        /// argument and are not rethrown.
        /// </summary>
        public void Excute(Context ctx, object arg)
        {
            try
            {
                LogObject logObject = arg as LogObject;
                if (logObject != null)
                {
                    this.QueueLogObject(ctx, logObject);
                    return;
                }
                List<LogObject> list = arg as List<LogObject>;
                if (list != null)
                {
                    this.DoWriteLog(ctx, list);
                }
            }
            catch (Exception ex)
            {
                Kingdee.BOS.Log.LoggerWithContext.Info(ctx, this.GetType().FullName, String.Format("error:{0}\r\ndata:{1}", Newtonsoft.Json.JsonConvert.SerializeObject(ex), JsonConvert.SerializeObject(arg)));
            }
        }

        /// <summary>
        /// Returns empty text for every argument.
        /// </summary>
        public string GetDataInfo(object arg)
        {
            return string.Empty;
        }

        #endregion

        #region Get Name From Object

        /// <summary>
        /// 根据逻辑标识获取名称
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="orgId">逻辑组织</param>
        /// <param name="localeId">语言标识</param>
        /// <returns></returns>
        private string GetOrgName(Context ctx, string orgId, int localeId)
        {
            // Looks up the organization name for localeId. Blank ids, missing translations and
            // blank names all give a single space. The id must be numeric text, because
            // Convert.ToInt64 throws otherwise.
            if (orgId.IsNullOrEmptyOrWhiteSpace())
            {
                return " ";
            }
            IOrganizationService organizationService = ServiceFactory.GetService<IOrganizationService>(ctx);
            LocaleValue localeValue = organizationService.GetOrgNameById(ctx, Convert.ToInt64(orgId));
            string returnValue;
            if (localeValue.TryGetValue(localeId, out returnValue) && !string.IsNullOrWhiteSpace(returnValue))
            {
                return returnValue;
            }
            return " ";
        }


        /// <summary>
        /// 获取备份设置项
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public OperateLogRule GetOperateLogRule(Context ctx)
        {
            // Reads the backup rule stored under FormConst.OperateLogBKRule and returns it as an
            // OperateLogRule. The stored value is either a bare number, which carries only a
            // count, or a JSON object. On public cloud the method may rewrite the stored rule so
            // exports go to the file server at a random early hour. Settings that are missing fall
            // back to the defaults declared below.
            OperateLogRule operateLogRule = new OperateLogRule();
            IUserParameterService userParameterService = ServiceHelper.GetService<IUserParameterService>();
            double count;
            // The default export directory is the physical BackupLog folder; a JSON 'path'
            // overrides it.
            string path = PathUtils.GetPhysicalPath(string.Empty, "BackupLog");
            bool enableFileBackup = false;
            bool backToFileServer = false;
            bool forceBackup = false;
            bool backRightNow = false;
            int backupDay = 1;
            int backupTime = 1;
            int backupToLogTime = 2;
            string lastBKDate = string.Empty;
            bool backupToLogDB = false;
            int backupToLogDBDay = 1;
            int opreateLogBKLength = 1;
            var strValue = userParameterService.Load(ctx, FormConst.OperateLogBKRule, -1, "");
            // A missing value is treated as the number 0, which takes a numeric branch below and
            // ends as count 5.
            if (StringUtils.IsEmpty(strValue))
            {
                strValue = "0";
            }
            bool parseResult = false;
            var publicCloud = Kingdee.BOS.ServiceHelper.DataCenterService.IsPublicCloud();
            // Numeric value on public cloud: a full JSON rule is written back with file-server
            // export on, a random hour 1–4 and a random day 1–9 (Random.Next excludes its upper
            // bound), 12 kept months and count 5. For this call only backupTime and
            // backToFileServer change. The saved day, length and count are read on the next call,
            // when the stored value parses as JSON.
            if (double.TryParse(strValue, out count) && publicCloud != false)
            {
                //实例化Random
                Random rd = new Random();
                backupTime = rd.Next(1, 5);
                backToFileServer = true;
                backupToLogDB = false;

                JSONObject objectSetting = new JSONObject();
                // backuptime is saved as '0H:00', for example '03:00'. The JSON branch later reads
                // it back through Convert.ToDateTime.
                objectSetting["backuptime"] = string.Format("0{0}:00", backupTime);
                objectSetting["backToFileServer"] = true;
                objectSetting["enableLogDBBackup"] = false;
                objectSetting["enablefilebackup"] = false;
                objectSetting["backupDay"] = rd.Next(1, 10);
                objectSetting["backupLength"] = 12;
                objectSetting["backupToLogDBDay"] = 1;
                objectSetting["backupToLogtime"] = string.Format("0{0}:00", backupTime);
                objectSetting["count"] = 5;
                userParameterService.Save(ctx, FormConst.OperateLogBKRule, -1, objectSetting.ToJSONString(), "", true);
                parseResult = true;
            }
            else if (double.TryParse(strValue, out count))
            {
                // Numeric value off public cloud: parseResult is true and every flag is false, so
                // BackupLog takes the threshold move into the backup table.
                parseResult = true;
            }
            else
            {
                if (KDConfiguration.Current.IsStartWriteDebugLog)
                {
                    LoggerWithContext.Info(ctx, "BOS Backup strValue:", strValue);
                }
                // JSON form. A value that deserializes to null leaves parseResult false, and
                // BackupLog then does nothing.
                var userSetting = KDObjectConverter.DeserializeObject<JSONObject>(strValue);
                if (userSetting != null)
                {
                    //1、初始化参数,配置进度
                    parseResult = double.TryParse(userSetting["count"] != null ? userSetting["count"].ToString() : string.Empty, out count);
                    path = userSetting.ContainsKey("path") ? (userSetting["path"] == null ? path : userSetting["path"].ToString()) : path;
                    // A missing flag ends up false, because bool.TryParse of empty text fails and
                    // yields false.
                    bool.TryParse(userSetting.ContainsKey("enablefilebackup") ? userSetting["enablefilebackup"].ToString() : string.Empty, out enableFileBackup);
                    bool.TryParse(userSetting.ContainsKey("backToFileServer") ? userSetting["backToFileServer"].ToString() : string.Empty, out backToFileServer);
                    bool.TryParse(userSetting.ContainsKey("forcefilebackup") ? userSetting["forcefilebackup"].ToString() : string.Empty, out forceBackup);
                    bool.TryParse(userSetting.ContainsKey("backuprightnow") ? userSetting["backuprightnow"].ToString() : string.Empty, out backRightNow);
                    bool.TryParse(userSetting.ContainsKey("enableLogDBBackup") ? userSetting["enableLogDBBackup"].ToString() : string.Empty, out backupToLogDB);
                    // A missing backupToLogDBDay or backupDay defaults to day 3.
                    int.TryParse(userSetting.ContainsKey("backupToLogDBDay") ? userSetting["backupToLogDBDay"].ToString() : "3", out backupToLogDBDay);
                    int.TryParse(userSetting.ContainsKey("backupDay") ? userSetting["backupDay"].ToString() : "3", out backupDay);
                    // In February, a day of 29 or later is pulled to the month's last day. Trace:
                    // on the 10th, monthDay1 is the 1st, and one month later minus one day is the
                    // last day, 28 or 29.
                    if (DateTime.Now.Month == 2 && backupDay >= 29)
                    {
                        var oneDay = DateTime.Now.Day;
                        var monthDay1 = DateTime.Now.AddDays(1 - oneDay);
                        var monthDay2 = monthDay1.AddMonths(1).AddDays(-1);
                        backupDay = monthDay2.Day;
                    }

                    // Kept months default to 1 when backupLength is missing.
                    int.TryParse(userSetting.ContainsKey("backupLength") ? userSetting["backupLength"].ToString() : "1", out opreateLogBKLength);
                    // Only the hour of backuptime is used, and '02:00' is the default. Unparseable
                    // text throws, and BackupLog reports the failure.
                    backupTime = Convert.ToDateTime(userSetting.ContainsKey("backuptime") ? userSetting["backuptime"].ToString() : "02:00").Hour;
                    try
                    {
                        // backupToLogtime is guarded: unparseable text falls back to hour 2.
                        backupToLogTime = Convert.ToDateTime(userSetting.ContainsKey("backupToLogtime") ? userSetting["backupToLogtime"].ToString() : "02:00").Hour;
                    }
                    catch (Exception)
                    {
                        backupToLogTime = 2;
                    }
                    lastBKDate = userSetting.ContainsKey("lastbkdate") ? userSetting["lastbkdate"].ToString() : string.Empty;

                    // On public cloud, a rule without file-server export is switched to it with a
                    // new random hour 1–4 and log-database backup off, then saved. The other
                    // stored settings are kept.
                    if (publicCloud && backToFileServer == false)
                    {
                        //实例化Random
                        Random rd = new Random();
                        backupTime = rd.Next(1, 5);
                        backToFileServer = true;
                        backupToLogDB = false;
                        userSetting["backuptime"] = string.Format("0{0}:00", backupTime);
                        userSetting["backToFileServer"] = true;
                        userSetting["enableLogDBBackup"] = false;
                        userParameterService.Save(ctx, FormConst.OperateLogBKRule, -1, userSetting.ToJSONString(), "", true);
                    }
                }
            }

            operateLogRule.enableFileBackup = enableFileBackup;
            operateLogRule.backToFileServer = backToFileServer;
            operateLogRule.backupDay = backupDay;
            operateLogRule.backupPath = path;
            operateLogRule.backUpRightNow = backRightNow;
            operateLogRule.backupTime = backupTime;
            operateLogRule.backupToLogTime = backupToLogTime;
            operateLogRule.enableLogDBBackup = backupToLogDB;
            operateLogRule.forceFileBackup = forceBackup;
            operateLogRule.lastBKDate = lastBKDate;
            operateLogRule.operateLogFileDay = backupToLogDBDay;
            operateLogRule.opreateLogBKLength = opreateLogBKLength;
            operateLogRule.parseResult = parseResult;
            // A count of 0 or less becomes 5. BackupLogToBkTable and BackupLogToLogDBTable
            // multiply it by 10,000.
            operateLogRule.count = count <= 0 ? 5 : count;
            return operateLogRule;
        }

        /// <summary>
        /// 获取操作场景名称
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="enumItemId">枚举值</param>
        /// <param name="localeId">语言标识</param>
        /// <returns></returns>
        private string GetEnvironmenName(Context ctx, string enumItemId, int localeId)
        {
            // Returns the localized caption of an operating-environment value. Blank input, no
            // translation for localeId, or a blank caption all give a single space. The value must
            // be integer text.
            if (enumItemId.IsNullOrEmptyOrWhiteSpace())
            {
                return " ";
            }
            LocaleValue localeValue = GetEnvironmenNameById(ctx, Convert.ToInt32(enumItemId));
            string returnValue;
            if (localeValue.TryGetValue(localeId, out returnValue) && !string.IsNullOrWhiteSpace(returnValue))
            {
                return returnValue;
            }
            return " ";
        }
        /// <summary>
        /// 根据枚举值获取操作场景
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="enumItemId">操作场景枚举值</param>
        /// <returns></returns>
        private LocaleValue GetEnvironmenNameById(Context ctx, int enumItemId)
        {
            // Captions for one environment value are cached per database in the BOS_FormMetaRegion
            // cache, under a key built from the enum id and the value. An empty result is cached
            // too. On an exception an empty, uncached LocaleValue is returned.
            try
            {
                string enumId = "6e38ee01-84ba-439d-9f20-ca75a0e806f2";
                string cacheKey = string.Format("GetEnvironmenNameById_{0}_{1}", enumId, enumItemId);
                LocaleValue localValues = CacheUtil.GetCache(ctx.DBId, "BOS_FormMetaRegion", cacheKey) as LocaleValue;
                if (localValues == null)
                {
                    localValues = new LocaleValue();
                    // The fixed enum id and the integer value are formatted directly into the SQL
                    // text.
                    string sqlStr = string.Format("SELECT b.FLOCALEID,b.FCAPTION FROM T_META_FORMENUMITEM a left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID where a.FID='{0}' AND a.FVALUE='{1}'", enumId, enumItemId);
                    using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlStr))
                    {
                        while (dataReader.Read())
                        {
                            localValues[DBReaderUtils.GetInt(dataReader, "FLOCALEID")] = DBReaderUtils.GetString(dataReader, "FCAPTION");
                        }
                    }
                    CacheUtil.SetCache(ctx.DBId, "BOS_FormMetaRegion", cacheKey, localValues);
                }
                return localValues;
            }
            catch (Exception ex)
            {
                LocaleValue devalue = new LocaleValue();
                LoggerWithContext.Error(ctx, "Log GetEnvironmenNameById", ex.Message, ex);
                return devalue;
            }
        }

        /// <summary>
        /// 获取子系统名称
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="subSystemId">子系统Id</param>
        /// <param name="localeId">语言标识</param>
        /// <returns></returns>
        private string GetSubSystemName(Context ctx, string subSystemId, int localeId)
        {
            // Tries the name for localeId first, then the LocaleValue's own ToString, then a
            // single space. Exceptions are logged and also give a space.
            try
            {
                if (subSystemId.IsNullOrEmptyOrWhiteSpace())
                {
                    return " ";
                }
                IPermissionService permissionService = ServiceFactory.GetService<IPermissionService>(ctx);
                LocaleValue localeValue = permissionService.GetSubSystemNameById(ctx, subSystemId);
                string returnValue;
                if (localeValue.TryGetValue(localeId, out returnValue) && !string.IsNullOrWhiteSpace(returnValue))
                {
                    return returnValue;
                }
                returnValue = localeValue.ToString();
                if (!string.IsNullOrWhiteSpace(returnValue))
                {
                    return returnValue;
                }
                return " ";
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "Log GetSubSystemName", ex.Message, ex);
                return " ";
            }
        }

        /// <summary>
        /// 获取业务对象名称
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="objectTypeId">业务对象内码</param>
        /// <param name="localeId">语言标识</param>
        /// <returns></returns>
        private string GetObjectTypeName(Context ctx, string objectTypeId, int localeId)
        {
            // Same fallback chain as GetSubSystemName, applied to the metadata's Name. Metadata
            // that does not load gives a space.
            try
            {
                if (objectTypeId.IsNullOrEmptyOrWhiteSpace())
                {
                    return " ";
                }
                AbstractBusinessMetadata metadata = Kingdee.BOS.Contracts.ServiceFactory.GetService<IMetaDataService>(ctx).Load(ctx, objectTypeId, true);
                if (metadata == null)
                {
                    return " ";
                }
                string returnValue;
                if (metadata.Name.TryGetValue(localeId, out returnValue) && !string.IsNullOrWhiteSpace(returnValue))
                {
                    return returnValue;
                }
                returnValue = metadata.Name.ToString();
                if (!string.IsNullOrWhiteSpace(returnValue))
                {
                    return returnValue;
                }
                return " ";
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "Log GetObjectTypeName", ex.Message, ex);
                return " ";
            }
        }
        /// <summary>
        /// 获取业务对象内码
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="logObject">业务日志对象</param>
        /// <returns></returns>
        private string GetObjTypeId(Context ctx, LogObject logObject)
        {
            // Maps the entry's ObjectTypeId to the id stored in FOBJECTTYPEID through
            // IMetaDataService.GetLogObjectTypeId. Inside a web request the answer is cached in
            // the ASP.NET cache under namespace + DBId + ObjectTypeId. Where HttpContext.Current
            // is null, every call asks the service. A blank ObjectTypeId gives a single space.
            if (StringUtils.IsEmpty(logObject.ObjectTypeId))
            {
                return " ";
            }

            string cachekey = this.GetType().Namespace + ctx.DBId + logObject.ObjectTypeId;
            string objId = " ";
            if (HttpContext.Current != null)
            {
                objId = HttpContext.Current.Cache[cachekey] as string;
                // A blank cached value counts as a miss and is looked up again.
                if (!objId.IsNullOrEmptyOrWhiteSpace())
                {
                    return objId;
                }
            }
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            objId = metaDataService.GetLogObjectTypeId(ctx, GetNotNullValue(logObject.ObjectTypeId));
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Cache[cachekey] = objId;
            }
            return objId;
        }

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        private string ChangeObjTypeId(Context ctx, string objectTypeId)
        {
            return objectTypeId;
        }

        #endregion

        #region Create Temp Table

        /// <summary>
        /// 构造日志信息数据表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateLogDataTable()
        {
            // Row shape of the main log table for bulk insert. Column names match the @-parameters
            // of the insert statements in DoWriteLogCore and BackUpToLogDB. FENVIRONMENT is typed
            // as text here, although the enum integer is written into it.
            return new DataTable("T_BAS_OPERATELOG")
            {
                Columns =
                {
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FDATETIME", typeof(DateTime)),
                    new DataColumn("FUSERID", typeof(long)),
                    new DataColumn("FBIZORGID", typeof(long)),
                    new DataColumn("FLOGONORGID", typeof(long)),
                    new DataColumn("FCOMPUTERNAME", typeof(string)),
                    new DataColumn("FIPADDRESS", typeof(string)),
                    new DataColumn("FSUBSYSTEMID", typeof(string)),
                    new DataColumn("FDESCRIPTION", typeof(string)),
                    new DataColumn("FENVIRONMENT", typeof(string)),
                    new DataColumn("FOBJECTTYPEID", typeof(string)),
                    new DataColumn("FOPERATENAME", typeof(string)),
                    new DataColumn("FCLIENTIP", typeof(string)),
                    new DataColumn("FGATEWAYIP", typeof(string)),
                    new DataColumn("FCLIENTTYPE", typeof(string)),
                    new DataColumn("FCLIENTGATEWAYIP", typeof(string)),
                    new DataColumn("FINTERID", typeof(string)),
                    new DataColumn("FSERVERHOSTNAME", typeof(string)),
                }
            };
        }

        private DataTable CreateLogSubDataTable(string tableName)
        {
            // Sub-table shape. FTIMECONSUMING is a double column, so DBNull can stand for a
            // missing time.
            return new DataTable(tableName)
            {
                Columns =
                {
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FENCODEID", typeof(string)),
                    new DataColumn("FTIMECONSUMING", typeof(double))
                }
            };
        }

        /// <summary>
        /// 构造日志库日志信息数据表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateLogDBDataTable()
        {
            // Wide log-database row shape used after SetLogDBTable has converted the log database.
            // FLOGONORGID is text because it holds the organization name there, FORGID keeps the
            // numeric id, and FNAME holds the user name. The backup time and the sub-table columns
            // are merged into the same row.
            return new DataTable("T_BAS_OPERATELOG")
            {
                Columns =
                {
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FUSERID", typeof(long)),
                    new DataColumn("FBIZORGID", typeof(long)),
                    new DataColumn("FLOGONORGID", typeof(string)),
                    new DataColumn("FDATETIME", typeof(DateTime)),
                    new DataColumn("FSUBSYSTEMID", typeof(string)),
                    new DataColumn("FCOMPUTERNAME", typeof(string)),
                    new DataColumn("FIPADDRESS", typeof(string)),
                    new DataColumn("FDESCRIPTION", typeof(string)),
                    new DataColumn("FENVIRONMENT", typeof(string)),
                    new DataColumn("FOBJECTTYPEID", typeof(string)),
                    new DataColumn("FOPERATENAME", typeof(string)),
                    new DataColumn("FGATEWAYIP", typeof(string)),
                    new DataColumn("FCLIENTIP", typeof(string)),
                    new DataColumn("FCLIENTTYPE", typeof(string)),
                    new DataColumn("FCLIENTGATEWAYIP", typeof(string)),
                    new DataColumn("FINTERID", typeof(string)),
                    new DataColumn("FENCODEID", typeof(string)),
                    new DataColumn("FSERVERHOSTNAME", typeof(string)),
                    new DataColumn("FORGID", typeof(string)),
                    new DataColumn("FNAME", typeof(string)),
                    new DataColumn("FBKDATETIME", typeof(DateTime)),
                    new DataColumn("FTIMECONSUMING", typeof(double)),
                }
            };
        }

        /// <summary>
        /// Localized column captions in a fixed order; each entry loads a resource string by its
        /// id.
        /// </summary>
        private List<string> GetcolumsFields()
        {
            return new List<string>()
            {
                ResManager.LoadKDString("用户ID","002004030031847", SubSystemType.WEB),
                ResManager.LoadKDString("当前组织","002004030031848", SubSystemType.WEB),
                ResManager.LoadKDString("操作时间","002004030031849", SubSystemType.WEB),
                ResManager.LoadKDString("子系统","002004030031850", SubSystemType.WEB),
                ResManager.LoadKDString("服务器主机名","002004030031851", SubSystemType.WEB),
                ResManager.LoadKDString("IP地址","002004030031855", SubSystemType.WEB),
                ResManager.LoadKDString("操作描述","002004030031856", SubSystemType.WEB),
                ResManager.LoadKDString("操作场景","002004030031857", SubSystemType.WEB),
                ResManager.LoadKDString("业务对象","002004030031858", SubSystemType.WEB),
                ResManager.LoadKDString("操作名称","002004030031859", SubSystemType.WEB),
                ResManager.LoadKDString("网关IP","002004030031860", SubSystemType.WEB),
                ResManager.LoadKDString("客户端IP","002004030031861", SubSystemType.WEB),
                ResManager.LoadKDString("客户端类型","002004030031862", SubSystemType.WEB),
                ResManager.LoadKDString("客户端网关IP","002004030031863", SubSystemType.WEB),
                ResManager.LoadKDString("对象内码","002004030031864", SubSystemType.WEB),
                ResManager.LoadKDString("服务器主机名","002004030031851", SubSystemType.WEB),
                ResManager.LoadKDString("组织ID","002004030031852", SubSystemType.WEB),
                ResManager.LoadKDString("操作用户","002004030031853", SubSystemType.WEB),
                ResManager.LoadKDString("备份时间","002004030031854", SubSystemType.WEB)
            };
        }

        /// <summary>
        /// 构造日志信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateLogDataSubTable()
        {
            // Log-database table that stores the user name for each copied row, keyed by FID and
            // given its own entry id.
            return new DataTable("T_BAS_OPERATELOGSUB")
            {
                Columns =
                {
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FENTRYID", typeof(string)),
                    new DataColumn("FUSERNAME",typeof(string))
                }
            };
        }

        /// <summary>
        /// 构造日志多语言信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateLogDataSubMLTable()
        {
            // Per-locale names for a copied row, linked by FENTRYID; AddLogSubMLRow fills rows of
            // this shape.
            return new DataTable("T_BAS_OPERATELOGSUB_L")
            {
                Columns =
                {
                    new DataColumn("FPKID", typeof(string)),
                    new DataColumn("FENTRYID", typeof(string)),
                    new DataColumn("FLOCALEID", typeof(long)),
                    new DataColumn("FORGNAME", typeof(string)),
                    new DataColumn("FENVIRONMENTNAME", typeof(string)),
                    new DataColumn("FSUBSYSTEMNAME", typeof(string)),
                    new DataColumn("FOBJECTTYPENAME", typeof(string))
                }
            };
        }

        /// <summary>
        /// 构造日志备份表数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateLogDataSubBkTable()
        {
            // Backup time and backup user per copied row. GetLogCount and GetLoginfo read
            // FBKDatetime and FBKUserNAME from this table.
            return new DataTable("T_BAS_OPERATELOGBKSUB")
            {
                Columns =
                {
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FENTRYID", typeof(string)),
                    new DataColumn("FBKDATETIME", typeof(DateTime)),
                    new DataColumn("FBKUSERNAME",typeof(string)),
                    new DataColumn("FBKUSERID",typeof(int)),
                }
            };
        }

        /// <summary>
        /// 构造组织信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateOrgTable()
        {
            // Copy of organization names kept in the log database so its rows can be shown with
            // names; SetOrgInfo refills it.
            return new DataTable("T_ORG_ORGANIZATIONSFORLOG_L")
            {
                Columns =
                {
                    new DataColumn("FPKID", typeof(string)),
                    new DataColumn("FORGID", typeof(string)),
                    new DataColumn("FLOCALEID",typeof(int)),
                    new DataColumn("FNAME",typeof(string)),
                }
            };
        }

        /// <summary>
        /// 构造系统信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateSubSystemTable()
        {
            // Copy of subsystem names and descriptions in the log database; SetSubSystemInfo
            // refills it.
            return new DataTable("T_META_SUBSYSTEMFORLOG_L")
            {
                Columns =
                {
                    new DataColumn("FPKID", typeof(string)),
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FLOCALEID",typeof(int)),
                    new DataColumn("FNAME",typeof(string)),
                    new DataColumn("FDESCRIPTION",typeof(string)),
                }
            };
        }

        /// <summary>
        /// 构造业务对象信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateObjectTypeTable()
        {
            // Copy of object-type names in the log database; SetObjectTypeInfo refills it.
            return new DataTable("T_META_OBJECTTYPEFORLOG_L")
            {
                Columns =
                {
                    new DataColumn("FPKID", typeof(string)),
                    new DataColumn("FID", typeof(string)),
                    new DataColumn("FLOCALEID",typeof(int)),
                    new DataColumn("FNAME",typeof(string)),
                }
            };
        }

        /// <summary>
        /// 构造操作场景信息数据子表
        /// </summary>
        /// <returns></returns>
        private DataTable CreateFormenumItemTable()
        {
            // Copy of operating-environment captions in the log database; SetFormenumItemInfo
            // refills it and gives each row a new GUID key.
            return new DataTable("T_META_FORMENUMITEMFORLOG_l")
            {
                Columns =
                {
                    new DataColumn("FPKID", typeof(string)),
                    new DataColumn("FENUMID", typeof(string)),
                    new DataColumn("FLOCALEID",typeof(int)),
                    new DataColumn("FCAPTION",typeof(string)),
                    new DataColumn("FVALUE",typeof(string))
                }
            };
        }
        #endregion

        #region Backup Log To LogDB

        /// <summary>
        /// 备份日志到日志库
        /// </summary>
        /// <param name="ctx"></param>
        private void BackupLogDataToLogDB(Context ctx, BackupResult result)
        {
            // The live table goes first, main rows then sub rows. BackupToLogDB takes only rows
            // from earlier months of the live table.
            BackupToLogDB(ctx, result, "t_bas_operateLog");
            BackSubTableToLogDB(ctx, "t_bas_operateLog_s");
        }

        private void BackupOldLogDataToLogDB(Context ctx, BackupResult result)
        {
            // The backup table goes second, and all of its rows are moved regardless of date.
            BackupToLogDB(ctx, result, "t_bas_operateLogbk");
            BackSubTableToLogDB(ctx, "t_bas_operateLogbk_s");
        }

        /// <summary>
        /// Reads the BAS_LogDBTableConfig rows from T_BAS_SYSPARAMETER in the main database. An
        /// existing row marks the log database as converted by SetLogDBTable; the backup methods
        /// then resolve names inline and insert the wide row shape. When no row exists, raw ids and
        /// the three-table layout are used.
        /// </summary>
        private DynamicObjectCollection GetInitInfo(Context ctx)
        {
            IDBService dbService = ServiceFactory.GetDBService(ctx);
            string parameterObjId = "BAS_LogDBTableConfig";
            string sqlStr = string.Format("SELECT * from T_BAS_SYSPARAMETER where fparameterobjid='{0}'", parameterObjId);
            return dbService.ExecuteDynamicObject(ctx, sqlStr);
        }
        /// <summary>
        /// 设置日志库字段类型和默认值是否满足
        /// </summary>
        private void SetLogDBTable(Context ctx)
        {
            // Queues a one-time conversion of the log database's T_BAS_OPERATELOG. It widens
            // FENVIRONMENT and FLOGONORGID to text, adds FORGID, FNAME and FBKDATETIME, and
            // rewrites stored ids as names from the FORLOG lookup tables in locale 2052. Without a
            // log database nothing is queued.
            if (ctx.LogDBContext == null)
            {
                return;
            }
            // The work runs on a worker thread, and the completion callback only logs success or
            // the exception.
            MainWorker.QuequeTask(ctx,
            () =>
            {
                CultureInfoUtils.SetCurrentLanguage(ctx);

                IDBService dbService = ServiceFactory.GetDBService(ctx);
                var updateSqlList = new List<string>();
                try
                {
                    var tableConfigRows = GetInitInfo(ctx);
                    // The conversion runs only while no marker row exists, so once the marker is
                    // written it is not repeated.
                    if (tableConfigRows == null || (tableConfigRows?.Count() == 0))
                    {
                        string parameterObjId = "BAS_LogDBTableConfig";
                        updateSqlList.Add("EXEC p_AlterColumn 'T_BAS_OPERATELOG', 'FENVIRONMENT', 'NVARCHAR(50)', 'NULL', '1111' ;");
                        updateSqlList.Add("EXEC p_AlterColumn 'T_BAS_OPERATELOG', 'FLOGONORGID', 'NVARCHAR(100)', 'NULL', '1111' ;");
                        updateSqlList.Add(@" IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = 'T_BAS_OPERATELOG' AND KSQL_COL_NAME IN ('FORGID')) 
                                    ALTER TABLE T_BAS_OPERATELOG ADD (FORGID INT DEFAULT 0  )");
                        updateSqlList.Add(@" IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = 'T_BAS_OPERATELOG' AND KSQL_COL_NAME IN ('FNAME')) 
                                    ALTER TABLE T_BAS_OPERATELOG ADD (FNAME NVARCHAR(100) DEFAULT ' ' )");
                        updateSqlList.Add(@" IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = 'T_BAS_OPERATELOG' AND KSQL_COL_NAME IN ('FBKDATETIME')) 
                                    ALTER TABLE T_BAS_OPERATELOG ADD (FBKDATETIME DATETIME )");
                        // FORGID must receive the numeric logon org before FLOGONORGID is
                        // overwritten with the name a few statements later. Reversing that order
                        // would lose the id.
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set forgid=FLOGONORGID where forgid is null ");
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set FSUBSYSTEMID=(select top 1 b.fname from T_META_SUBSYSTEMFORLOG_L b where b.fid=FSUBSYSTEMID and flocaleid=2052 )");
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set FOBJECTTYPEID=(select top 1 b.fname from T_META_OBJECTTYPEFORLOG_L b where b.fid=FOBJECTTYPEID and flocaleid=2052 )");
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set FENVIRONMENT=(select top 1 b.FCAPTION from T_META_FORMENUMITEMFORLOG_L b where b.FVALUE=FENVIRONMENT and flocaleid=2052 )");
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set FLOGONORGID=(select top 1 b.fname from T_ORG_ORGANIZATIONSFORLOG_L b where b.FORGID=FLOGONORGID and flocaleid=2052 )");
                        updateSqlList.Add(" update  T_BAS_OPERATELOG  set fname=(select top 1 b.FUSERNAME from T_BAS_OPERATELOGSUB b where b.fid=fid  )");
                        // Schema and data changes go to the log database. The marker below goes to
                        // the main database through ctx, which is where GetInitInfo reads it.
                        dbService.ExecuteBatch(ctx.LogDBContext, updateSqlList);
                        updateSqlList.Clear();
                        updateSqlList.Add("delete T_BAS_SYSPARAMETER where fparameterobjid='BAS_LogDBTableConfig'");
                        // The marker is replaced by a delete followed by an insert with a fresh
                        // GUID; its FPARAMETERS value is a fixed literal.
                        var sql = string.Format("INSERT INTO T_BAS_SYSPARAMETER(fid,fparameterobjid,FPARAMETERS) VALUES('{0}','{1}','{2}')", Guid.NewGuid().ToString(), parameterObjId, "<K5b543b20e6c3ae8b />");
                        updateSqlList.Add(sql);
                        dbService.ExecuteBatch(ctx, updateSqlList);
                    }
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, "BOS SetLogDBTable", ex.Message, ex);
                }
            },
             (result) =>
             {
                 CultureInfoUtils.SetCurrentLanguage(ctx);
                 if (result.Success)
                 {
                     LoggerWithContext.Info(ctx, "BOS", "OperateLogListPlugIn backup success\r\n");
                 }
                 else
                 {
                     LoggerWithContext.Error(ctx, "BOS", "OperateLogListPlugIn backup error\r\n", result.Exception);
                 }
             });

        }
        /// <summary>
        /// 备份到日志库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="result"></param>
        /// <param name="tableName"></param>
        private void BackupToLogDB(Context ctx, BackupResult result, string tableName = "t_bas_operateLog")
        {
            // Moves rows of tableName into the log database in batches of 50,000 and deletes them
            // from the source. For the live table only rows from earlier calendar months are
            // taken. For t_bas_operateLogBK all rows are taken, keeping their stored backup time
            // and user. Afterwards the log database's lookup copies are refreshed and the outcome
            // is written as one operate-log entry; a failure sets result.Backuped false with the
            // message.
            var isBackLogTable = tableName.EqualsIgnoreCase("t_bas_operateLogBK");
            LogObject logObject = new LogObject();
            logObject.Environment = OperatingEnvironment.Background;
            logObject.ObjectTypeId = "BOS_OperateLog";
            logObject.OperateName = ResManager.LoadKDString("备份上机操作日志到日志库", "002004000008332", SubSystemType.WEB);

            var logSubTableName = GetSubTableName(isBackLogTable);

            using (new SessionScope()) //离线的情况操作临时表需要session模式
            {
                // This is an ordinary table with a fixed name, not a session temp table.
                // BackupLogToLogDBTable and BackSubTableToLogDB use the same name, so each one
                // drops and recreates it before use.
                string tempTable = "TM_BAS_LOGBACKUPTOLogDB";
                try
                {
                    DBUtils.Execute(ctx, string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') DROP TABLE {0}", tempTable));
                    string sqlcrate = string.Format("create table {0} (FID varchar(36) DEFAULT('') NOT NULL)", tempTable);
                    DBUtils.Execute(ctx, sqlcrate);

                    var bkUserId = ctx.UserId;
                    if (bkUserId <= 0)
                    {
                        bkUserId = FormConst.AdministratorID;
                    }

                    string templateSql = string.Format("insert into " + tempTable + " (FID) select FID from {0}", tableName);
                    if (!isBackLogTable)
                    {
                        // DATEDIFF(month, ...) > 0 keeps rows whose month is before the current
                        // month. Rows dated this month stay in the live table.
                        templateSql = string.Format("{0} where DATEDIFF(month,FDatetime,GETDATE())>0 ", templateSql);
                    }
                    DBUtils.Execute(ctx, templateSql);
                    bool executetask = true;
                    // Name-resolving query used once the log database is converted. Organization,
                    // subsystem, environment and object-type ids are replaced by their locale-2052
                    // names, FORGID keeps the numeric org, and the sub table supplies encode id
                    // and elapsed time. Placeholders: {0} temp table, {1} source, {2} and {3}
                    // backup time and user, {4} sub table.
                    string logInfo = @"select Z.FID,Z.FUserId,sec.FNAME,isnull(org.fname,'') as FLogonOrgId,Z.FBizOrgId,Z.FDatetime,isnull(subsys.fname,'') as FSubsystemId,Z.FComputerName,Z.FIPAddress,Z.FDescription,isnull(item.fcaption,'')  as FEnvironment,
                                             isnull(objtype.fname ,'') as  FObjectTypeId,Z.FOperateName,{2},{3} as FBKUserId,Z.FCLIENTIP,Z.FGateWayIP,Z.FClientType,Z.FCLIENTGATEWAYIP,Z.FSERVERHOSTNAME,Z.FINTERID ,Z.FLogonOrgId as FORGID,logs.FENCODEID,logs.FTIMECONSUMING  FROM {1} Z    
                                                left join T_ORG_ORGANIZATIONS_L org on org.FORGID=Z.FLogonOrgId  and org.FLOCALEID=2052
                                                left join T_META_SUBSYSTEM_L subsys on subsys.fid=Z.FSubsystemId  and subsys.FLOCALEID=2052
                                                left join (SELECT A.FENUMID,b.FLOCALEID,b.FCAPTION,A.FVALUE FROM T_META_FORMENUMITEM a left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID  WHERE A.FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2'  and B.FLOCALEID=2052) 
                                                item on item.FVALUE=Z.FEnvironment 
                                                left join T_META_OBJECTTYPE_L objtype on objtype.fid=Z.FObjectTypeId  and objtype.FLOCALEID=2052
                                                left join T_SEC_USER sec on Z.FUserId=sec.FUserId
                                                left join {4} logs on Z.FID=logs.FID 
                                                inner join (select top 50000 fid from {0} )t on t.fid=Z.fid";

                    string sqlstr = string.Format(logInfo, tempTable, tableName, isBackLogTable ? "Z.FBKDatetime" : "NOW() as FBKDatetime",
                                                  isBackLogTable ? "Z.FBKUserId" : bkUserId.ToString(), logSubTableName);

                    var tableConfigRows = GetInitInfo(ctx);
                    // Without the marker the raw ids are kept, matching the three-table layout
                    // BackUpToLogDB writes in that case.
                    if (tableConfigRows == null || tableConfigRows.Count() == 0)
                    {
                        sqlstr = string.Format($@"select Z.FID,Z.FUserId,sec.FNAME,Z.FLogonOrgId,Z.FBizOrgId,Z.FDatetime,Z.FSubsystemId,Z.FComputerName,Z.FIPAddress,Z.FDescription,Z.FEnvironment,
                                                Z.FObjectTypeId,Z.FOperateName,{(isBackLogTable ? "Z.FBKDatetime" : "NOW() as FBKDatetime")},{(isBackLogTable ? "Z.FBKUserId" : bkUserId.ToString())} as FBKUserId,Z.FCLIENTIP,Z.FGateWayIP,Z.FClientType,Z.FCLIENTGATEWAYIP,Z.FSERVERHOSTNAME,Z.FINTERID,Z.FLogonOrgId as FORGID,logs.FENCODEID,logs.FTIMECONSUMING FROM {tableName} Z    
                                                left join {logSubTableName} logs on logs.fid = z.fid
                                                left join T_SEC_USER sec on Z.FUserId=sec.FUserId
                                                inner join (select top 50000 fid from {tempTable} )t on t.fid=Z.fid");
                    }

                    // Each pass copies the first 50,000 ids, then deletes them from the source and
                    // from the temp table. The loop ends when the temp table is empty.
                    while (executetask)
                    {
                        DynamicObjectCollection logRows = DBUtils.ExecuteDynamicObject(ctx, sqlstr);
                        // Suppress keeps these statements out of any ambient transaction, so the
                        // copy and the deletes each commit on their own.
                        using (var tran = new KDTransactionScope(TransactionScopeOption.Suppress))
                        {
                            try
                            {
                                BackUpToLogDB(ctx, logRows);
                                var sqlList = new List<SqlObject>()
                                {
                                new SqlObject(string.Format($"delete from {tableName}  WHERE EXISTS(select 1 from ( SELECT top 50000 fid FROM {tempTable})t WHERE t.fid={tableName}.fid )", tableName, tempTable), new List<SqlParam>()),
                                new SqlObject("delete from " + tempTable + " where fid in ( select top 50000 fid from " + tempTable + " )", new List<SqlParam>()),
                                };
                                DBUtils.ExecuteBatch(ctx, sqlList);
                                Thread.Sleep(500);
                                tran.Complete();
                            }

                            catch (Exception ex)
                            {
                                // On failure only the batch's ids leave the temp table. The source
                                // rows stay, so the loop moves on and those rows wait for a later
                                // run.
                                LoggerWithContext.Error(ctx, "BackupToLogDB Insert Error", ex.Message, ex);
                                var sql = "delete from " + tempTable + " where fid in ( select top 50000 fid from " + tempTable + " )";
                                DBUtils.Execute(ctx, sql);
                            }
                        }

                        int cnt = DBUtils.ExecuteScalar<int>(ctx, "select count(1) from " + tempTable, 0);
                        executetask = cnt == 0 ? false : true;
                    }

                    // Lookup copies are refreshed after the move so that name joins in the log
                    // database see current names.
                    SetOrgInfo(ctx);
                    SetFormenumItemInfo(ctx);
                    SetObjectTypeInfo(ctx);
                    SetSubSystemInfo(ctx);

                    logObject.Description = ResManager.LoadKDString("备份上机操作日志到日志库成功.", "002004000008334", SubSystemType.WEB);
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, "BackupToLogDB1 Insert Error", ex.Message, ex);
                    logObject.Description = string.Format(ResManager.LoadKDString("备份失败：{0}", "002004000004199", SubSystemType.WEB), ex.Message);
                    result.Backuped = false;
                    result.Message = logObject.Description;
                }
                finally
                {
                    #region  临时表的处理,如果创建失败需要drop mssql中临时表

                    try
                    {
                        DBUtils.Execute(ctx, string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') DROP TABLE {0}", tempTable));
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(ctx, "BOS Drop Table Errror", ex.Message, ex);
                        logObject.Description = string.Format(ResManager.LoadKDString("备份失败：{0}", "002004000004199", SubSystemType.WEB), ex.Message);
                        result.Backuped = false;
                        result.Message = logObject.Description;
                    }
                    #endregion
                }
                // The outcome entry goes through WriteLog into the main database's live log.
                this.WriteLog(ctx, logObject);
            }
        }

        /// <summary>
        /// 获取明细表名
        /// </summary>
        /// <param name="isBackLogTable"></param>
        /// <returns></returns>
        private string GetSubTableName(bool isBackLogTable)
        {
            // Maps the backup flag to t_bas_operateLogBK_s, otherwise to t_bas_operateLog_s.
            string logSubTableName = "t_bas_operateLog_s";
            if (isBackLogTable)
            {
                logSubTableName = "t_bas_operateLogBK_s";
            }
            return logSubTableName;
        }

        /// <summary>
        /// 备份数据表到日志库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="value"></param>
        /// <param name="result"></param>
        /// <param name="tableName"></param>
        private void BackupLogToLogDBTable(Context ctx, double value, BackupResult result, string tableName = "t_bas_operateLog")
        {
            // Threshold-driven move of the live table into the log database, used by the first
            // stage of BacktoLogDB. For the live table it first needs at least count × 10,000
            // rows, where count 0 or below means 5; otherwise Backuped is set false and nothing
            // moves. Unlike BackupToLogDB, it snapshots all rows regardless of month. It then
            // moves the live sub table's remaining rows with BackSubTableToLogDB.
            var isBackLogTable = tableName.EqualsIgnoreCase("t_bas_operateLogBK");

            var logSubTableName = GetSubTableName(isBackLogTable);
            if (!isBackLogTable)
            {
                if (value <= 0)
                {
                    value = 5;
                }
                value = value * 10000;
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, "select count(fid) as fcount from t_bas_operateLog"))
                {
                    if (reader.Read())
                    {
                        int count = DBReaderUtils.GetValue<int>(reader, "fcount");
                        if (count < value)
                        {
                            result.Backuped = false;
                            reader.Close();
                            return;
                        }
                    }
                    reader.Close();
                }
            }

            // 记录备份日志
            LogObject logObject = new LogObject();
            logObject.Environment = OperatingEnvironment.Background;
            logObject.ObjectTypeId = "BOS_OperateLog";
            logObject.OperateName = ResManager.LoadKDString("备份上机操作日志到日志库", "002004000008332", SubSystemType.WEB);

            using (new SessionScope()) //离线的情况操作临时表需要session模式
            {
                string tempTable = "TM_BAS_LOGBACKUPTOLogDB";

                try
                {
                    DBUtils.Execute(ctx, string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') DROP TABLE {0}", tempTable));

                    string sqlcrate = string.Format("create table {0} (FID varchar(36) DEFAULT('') NOT NULL)", tempTable);
                    DBUtils.Execute(ctx, sqlcrate);

                    var bkUserId = ctx.UserId;
                    if (bkUserId <= 0)
                    {
                        bkUserId = FormConst.AdministratorID;
                    }

                    // There is no month filter: every row present now is copied.
                    string templateSql = string.Format("insert into " + tempTable + " (FID) select FID from {0}", tableName);
                    DBUtils.Execute(ctx, templateSql);
                    bool executetask = true;

                    string logInfo = @"select Z.FID,Z.FUserId,sec.FNAME,isnull(org.fname,'') as FLogonOrgId,Z.FBizOrgId,Z.FDatetime,isnull(subsys.fname,'') as FSubsystemId,Z.FComputerName,Z.FIPAddress,Z.FDescription,isnull(item.fcaption,'')  as FEnvironment,
                                             isnull(objtype.fname ,'') as  FObjectTypeId,Z.FOperateName,{2},{3} as FBKUserId,Z.FCLIENTIP,Z.FGateWayIP,Z.FClientType,Z.FCLIENTGATEWAYIP,Z.FSERVERHOSTNAME,Z.FINTERID ,Z.FLogonOrgId as FORGID,logs.FENCODEID, logs.FTIMECONSUMING FROM {1} Z    
                                                left join T_ORG_ORGANIZATIONS_L org on org.FORGID=Z.FLogonOrgId  and org.FLOCALEID=2052
                                                left join T_META_SUBSYSTEM_L subsys on subsys.fid=Z.FSubsystemId  and subsys.FLOCALEID=2052
                                                left join (SELECT A.FENUMID,b.FLOCALEID,b.FCAPTION,A.FVALUE FROM T_META_FORMENUMITEM a left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID  WHERE A.FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2'  and B.FLOCALEID=2052) 
                                                item on item.FVALUE=Z.FEnvironment 
                                                left join T_META_OBJECTTYPE_L objtype on objtype.fid=Z.FObjectTypeId  and objtype.FLOCALEID=2052
                                                left join T_SEC_USER sec on Z.FUserId=sec.FUserId
                                                left join {4} logs on Z.FID=logs.FID 
                                                inner join (select top 50000 fid from {0} )t on t.fid=Z.fid";

                    string sqlstr = string.Format(logInfo, tempTable, tableName, isBackLogTable ? "Z.FBKDatetime" : "NOW() as FBKDatetime",
                                                  isBackLogTable ? "Z.FBKUserId" : bkUserId.ToString(), logSubTableName);

                    var tableConfigRows = GetInitInfo(ctx);
                    if (tableConfigRows == null || tableConfigRows.Count() == 0)
                    {
                        sqlstr = string.Format($@"select Z.FID,Z.FUserId,sec.FNAME,Z.FLogonOrgId,Z.FBizOrgId,Z.FDatetime,Z.FSubsystemId,Z.FComputerName,Z.FIPAddress,Z.FDescription,Z.FEnvironment,
                                                Z.FObjectTypeId,Z.FOperateName,{(isBackLogTable ? "Z.FBKDatetime" : "NOW() as FBKDatetime")},{(isBackLogTable ? "Z.FBKUserId" : bkUserId.ToString())} as FBKUserId,Z.FCLIENTIP,Z.FGateWayIP,Z.FClientType,Z.FCLIENTGATEWAYIP,Z.FSERVERHOSTNAME,Z.FINTERID,logs.FENCODEID, logs.FTIMECONSUMING FROM {tableName} Z    
                                                left join {logSubTableName} logs on logs.fid = z.fid
                                                left join T_SEC_USER sec on Z.FUserId=sec.FUserId
                                                inner join (select top 50000 fid from {tempTable} )t on t.fid=Z.fid");
                    }

                    while (executetask)
                    {
                        DynamicObjectCollection logRows = DBUtils.ExecuteDynamicObject(ctx, sqlstr);
                        using (var tran = new KDTransactionScope(TransactionScopeOption.Suppress))
                        {
                            try
                            {
                                BackUpToLogDB(ctx, logRows);
                                var sqlList = new List<SqlObject>
                                {
                                    new SqlObject(string.Format($"delete from {tableName} WHERE EXISTS(select 1 from ( SELECT top 50000 fid FROM {tempTable})t WHERE t.fid={tableName}.fid )", tableName, tempTable), new List<SqlParam>()),
                                    new SqlObject("delete from " + tempTable + " where fid in ( select top 50000 fid from " + tempTable + " )", new List<SqlParam>()),
                                };
                                DBUtils.ExecuteBatch(ctx, sqlList);
                                Thread.Sleep(500);
                                tran.Complete();
                            }
                            catch (Exception ex)
                            {
                                LoggerWithContext.Error(ctx, "BackupLogToLogDBTable Insert Error", ex.Message, ex);
                                // As in BackupToLogDB, a failed batch is dropped from the temp
                                // table but kept in the source.
                                var sql = "delete from " + tempTable + " where fid in ( select top 50000 fid from " + tempTable + " )";
                                DBUtils.Execute(ctx, sql);
                            }
                        }
                        int cnt = DBUtils.ExecuteScalar<int>(ctx, "select count(1) from " + tempTable, 0);
                        executetask = cnt == 0 ? false : true;
                    }
                    SetOrgInfo(ctx);
                    SetFormenumItemInfo(ctx);
                    SetObjectTypeInfo(ctx);
                    SetSubSystemInfo(ctx);
                    logObject.Description = ResManager.LoadKDString("备份上机操作日志到日志库成功.", "002004000008334", SubSystemType.WEB);

                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(ctx, "BackupLogToLogDBTable1 Insert Error", ex.Message, ex);
                    logObject.Description = string.Format(ResManager.LoadKDString("备份失败：{0}", "002004000004199", SubSystemType.WEB), ex.Message);
                    result.Backuped = false;
                    result.Message = logObject.Description;
                }
                finally
                {
                    #region  临时表的处理,如果创建失败需要drop mssql中临时表
                    try
                    {

                        DBUtils.Execute(ctx, string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') DROP TABLE {0}", tempTable));

                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(ctx, "BOS Drop Table Errror", ex.Message, ex);
                        logObject.Description = string.Format(ResManager.LoadKDString("备份失败：{0}", "002004000004199", SubSystemType.WEB), ex.Message);
                        result.Backuped = false;
                        result.Message = logObject.Description;
                    }
                    #endregion
                }
                this.WriteLog(ctx, logObject);
            }
            // This runs after the main rows are gone, so BackSubTableToLogDB finds the sub rows
            // whose main row has already been moved.
            BackSubTableToLogDB(ctx, "t_bas_operateLog_s");
        }
        /// <summary>
        /// 记录保存失败的日志数据.无法一条一条记录处理，只能先判断一半的的数据能否保存成功，成功则执行后续操作，失败则继续细拆（50%->25%->12.5%->...->1），直到能保存成功
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName"></param>
        /// <param name="strTemporaryTableName"></param>
        /// <param name="logCont"></param>
        private void SaveErrorLogToLogDB(Context ctx, string tableName, string strTemporaryTableName, int logCont)
        {
            // Copies logCont ids from the temp table in two parts. Trace for 7: halfLogCont is 3,
            // and after the first part it becomes 7 − 3 = 4; since tmphalfLogCont is then 7, the
            // second success ends the loop. A part that fails with more than one id is handed to a
            // recursive call with that smaller count. A single failing id is deleted from the temp
            // table.
            try
            {
                bool loging = true;
                int halfLogCont = logCont / 2;
                int tmphalfLogCont = halfLogCont;
                while (loging)
                {
                    //当一次保存不成功，且说明条数无法进一步取半则代表问题数据
                    if (halfLogCont < 1)
                    {
                        loging = false;
                    }
                    try
                    {
                        using (var tran = new KDTransactionScope(TransactionScopeOption.Suppress))
                        {
                            var isBackLogTable = tableName.EqualsIgnoreCase("t_bas_operateLogBK");
                            var logSubTableName = GetSubTableName(isBackLogTable);
                            string logInfo = @"select Z.FID,Z.FUserId,sec.FNAME,Z.FLogonOrgId,Z.FBizOrgId,Z.FDatetime,Z.FSubsystemId,Z.FComputerName,Z.FIPAddress,Z.FDescription,Z.FEnvironment,
                                                Z.FObjectTypeId,Z.FOperateName,{2},{3} as FBKUserId,Z.FCLIENTIP,Z.FGateWayIP,Z.FClientType,Z.FCLIENTGATEWAYIP,Z.FSERVERHOSTNAME,Z.FINTERID,logs.FTIMECONSUMING FROM {1} Z    
                                                left join {5} logs on logs.fid=Z.fid
                                                left join T_SEC_USER sec on Z.FUserId=sec.FUserId
                                                inner join (select top {4} fid from {0} )t on t.fid=Z.fid";

                            // The backup user is the context user id here, and the query selects
                            // no FENCODEID column.
                            string sqlstr = string.Format(logInfo, strTemporaryTableName, tableName, isBackLogTable ? "Z.FBKDatetime" : "NOW() as FBKDatetime",
                                isBackLogTable ? "Z.FBKUserId" : ctx.UserId.ToString(), halfLogCont, logSubTableName);

                            DynamicObjectCollection logRows = DBUtils.ExecuteDynamicObject(ctx, sqlstr);
                            BackUpToLogDB(ctx, logRows);
                            var sqlList = new List<SqlObject>
                            {
                                new SqlObject(string.Format($"delete from {tableName}  WHERE EXISTS(select 1 from ( SELECT top {halfLogCont} fid FROM {strTemporaryTableName})t WHERE t.fid={tableName}.fid )", tableName, strTemporaryTableName), new List<SqlParam>()),
                                new SqlObject(string.Format("delete from " + strTemporaryTableName + " where fid in ( select top {0} fid from " + strTemporaryTableName + " )", halfLogCont), new List<SqlParam>()),

                            };

                            DBUtils.ExecuteBatch(ctx, sqlList);
                            Thread.Sleep(500);

                            tran.Complete();

                            //如果总数一致可用跳出循环
                            if (tmphalfLogCont == logCont)
                            {
                                loging = false;
                                break;
                            }

                            //补齐剩余的条数
                            halfLogCont = logCont - halfLogCont;
                            //防止出现奇数条数的保存
                            tmphalfLogCont = logCont;
                        }
                    }
                    catch (Exception)
                    {
                        if (halfLogCont == 1)
                        {
                            var sql = "delete from " + strTemporaryTableName + " where fid in ( select top " + halfLogCont + " fid from " + strTemporaryTableName + " )";
                            DBUtils.Execute(ctx, sql);
                        }
                        //如果出错了则重新计算一半，继续看条数是否可以整除
                        else
                        {
                            SaveErrorLogToLogDB(ctx, tableName, strTemporaryTableName, halfLogCont);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogObject log = new LogObject();
                log.Environment = OperatingEnvironment.Background;
                log.ObjectTypeId = "BOS_OperateLog";
                log.OperateName = ResManager.LoadKDString("备份上机操作日志到日志库", "002004000008332", SubSystemType.WEB);
                log.Description = ex.Message;
                this.WriteLog(ctx, log);
                LoggerWithContext.Error(ctx, "SaveErrorLogToLogDB", ex.Message, ex);
            }
        }
        /// <summary>
        /// Writes one batch of rows into the log database. Without the marker row it fills three
        /// tables: the main row with raw ids, a backup time-and-user row in T_BAS_OPERATELOGBKSUB,
        /// and a user-name row in T_BAS_OperateLogSub, each detail row with a new entry id. With
        /// the marker it writes a single wide row. Errors are logged and rethrown, so the caller's
        /// batch handling decides what happens next.
        /// </summary>
        private void BackUpToLogDB(Context ctx, DynamicObjectCollection logInfoDOC)
        {
            try
            {
                var tableConfigRows = GetInitInfo(ctx);
                if (tableConfigRows == null || tableConfigRows.Count() == 0)
                {
                    DataTable logInfodt = CreateLogDataTable();
                    DataTable dtSub = CreateLogDataSubBkTable();
                    DataTable dtSubLog = CreateLogDataSubTable();

                    DataRow dataRow = null;
                    DataRow dataRowMl = null;
                    DataRow dataRowEntity = null;
                    for (int iLog = 0; iLog < logInfoDOC.Count; iLog++)
                    {

                        // The DataRow arguments are only overwritten inside the helpers; each
                        // helper adds its own row to its table.
                        AddLogInfoRow(logInfoDOC[iLog], ref logInfodt, dataRow);
                        AddLogEntityRow(ctx, logInfoDOC[iLog], ref dtSub, dataRowMl);
                        AddLogSubRow(ctx, logInfoDOC[iLog], ref dtSubLog, dataRowEntity);

                    }

                    string insertSql = @"insert into t_bas_operatelog (fid,fuserid,flogonorgid,fbizorgid,fdatetime,fsubsystemid,fcomputername,fipaddress,fdescription,fenvironment,FObjectTypeId,FOperateName,FCLIENTIP,FGateWayIP,FClientType,FCLIENTGATEWAYIP,FSERVERHOSTNAME,FINTERID) 
                            values(@fid,@fuserid,@flogonorgid,@fbizorgid,@fdatetime,@fsubsystemid,@fcomputername,@fipaddress,@fdescription,@fenvironment,@FObjectTypeId,@FOperateName,@FCLIENTIP,@FGateWayIP,@FClientType,@FCLIENTGATEWAYIP,@FSERVERHOSTNAME,@FINTERID)";

                    string insertEntitySql = @"insert into T_BAS_OPERATELOGBKSUB (FID,FENTRYID,FBKDATETIME,FBKUSERNAME,FBKUSERID)
                            values(@FID,@FENTRYID,@FBKDATETIME,@FBKUSERNAME,@FBKUSERID)";

                    string insertEntitySubSql = "INSERT INTO [T_BAS_OperateLogSub] (FID,FENTRYID,FUSERNAME) VALUES (@FID,@FENTRYID,@FUSERNAME)";

                    DBUtils.BulkInserts(ctx.LogDBContext, insertSql, string.Empty, logInfodt);
                    DBUtils.BulkInserts(ctx.LogDBContext, insertEntitySql, string.Empty, dtSub);
                    DBUtils.BulkInserts(ctx.LogDBContext, insertEntitySubSql, string.Empty, dtSubLog);
                }
                else
                {
                    DataTable logInfodt = CreateLogDBDataTable();
                    // Adds FENCODEID to the log database's main table if it is missing. This check
                    // runs on every batch in the converted layout.
                    var sqlalertcolumn = " IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = 'T_BAS_OPERATELOG' AND KSQL_COL_NAME IN ('FENCODEID')) \r\n                                    ALTER TABLE T_BAS_OPERATELOG ADD (FENCODEID NVARCHAR(100) DEFAULT ' '  )";
                    DBUtils.Execute(ctx.LogDBContext, sqlalertcolumn);
                    DataRow dataRow = null;

                    for (int iLog = 0; iLog < logInfoDOC.Count; iLog++)
                    {

                        AddLogInfoRowForDB(logInfoDOC[iLog], ref logInfodt, dataRow);
                    }
                    string insertSql = @"INSERT INTO T_BAS_OPERATELOG (FID,FUSERID,FBIZORGID,FLOGONORGID,FDATETIME,FSUBSYSTEMID,FCOMPUTERNAME,FIPADDRESS,FDESCRIPTION,FENVIRONMENT,FOBJECTTYPEID,FOPERATENAME,FGATEWAYIP,FCLIENTIP,FCLIENTTYPE,FCLIENTGATEWAYIP,FINTERID,FENCODEID,FSERVERHOSTNAME,FORGID,FNAME,FBKDATETIME,FTIMECONSUMING) 
                            VALUES(@FID,@FUSERID,@FBIZORGID,@FLOGONORGID,@FDATETIME,@FSUBSYSTEMID,@FCOMPUTERNAME,@FIPADDRESS,@FDESCRIPTION,@FENVIRONMENT,@FOBJECTTYPEID,@FOPERATENAME,@FGATEWAYIP,@FCLIENTIP,@FCLIENTTYPE,@FCLIENTGATEWAYIP,@FINTERID,@FENCODEID,@FSERVERHOSTNAME,@FORGID,@FNAME,@FBKDATETIME,@FTIMECONSUMING)";
                    DBUtils.BulkInserts(ctx.LogDBContext, insertSql, string.Empty, logInfodt);
                }
            }
            catch (Exception ex)
            {
                //记录错误日志
                this.DeleteToLogDB(ctx.LogDBContext, logInfoDOC);
                LoggerWithContext.Error(ctx, "BackUpToLogDB2 Insert Error", ex.Message, ex);
                throw ex;
            }
        }
        private void DeleteToLogDB(Context ctx, DynamicObjectCollection logInfoDOC)
        {
            try
            {
                List<string> listIds = logInfoDOC.Select(a => ObjectUtils.GetString(a["FID"])).ToList();
                string idStr = StringUtils.GetSqlWithCardinality(listIds.Distinct().Count(), "@FID", 2, false);
                string deleteSql2 = @"delete  from t_bas_operatelog  " +
                           "WHERE EXISTS (" + idStr + "  WHERE b.FID=FID) ;";
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "DeleteToLogDB Insert Error", ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 子表备份到日志库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName">指定备份的表名（t_bas_operateLog_s、t_bas_operateLogbk_s）</param>
        public void BackSubTableToLogDB(Context ctx, string tableName = "t_bas_operateLog_s")
        {
            // Copies sub-table rows (encode id and elapsed time) into the log database's
            // t_bas_operateLog_s in batches of 50,000 and deletes them from the source.
            // 't_bas_operateLogbk_s' in any letter case selects the backup sub table, and anything
            // else the live one. For the live sub table only rows whose main row is gone from
            // t_bas_operateLog are taken, so this should run after the main rows have moved.
            try
            {
                LoggerWithContext.Info(ctx, "BOS", "Start BackSubTableToLogDB");
                bool isBackLogTable = tableName.EqualsIgnoreCase("t_bas_operateLogbk_s");
                tableName = GetSubTableName(isBackLogTable);

                using (new SessionScope()) //离线的情况操作临时表需要session模式
                {
                    int maxRecordNumber = 50000;
                    string tempTable = "TM_BAS_LOGBACKUPTOLogDB";

                    DBUtils.Execute(ctx, string.Format("IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') DROP TABLE {0}", tempTable));

                    string sqlcrate = string.Format("create table {0} (FID varchar(36) DEFAULT('') NOT NULL)", tempTable);
                    DBUtils.Execute(ctx, sqlcrate);

                    string templateSql = string.Format("insert into " + tempTable + " (FID) select FID from {0}", tableName);
                    if (!isBackLogTable)
                    {
                        templateSql = string.Format("insert into " + tempTable + " (FID) select logs.FID from {0} logs left join t_bas_operateLog log on log.FID=logs.FID  where log.FID is null ", tableName);
                    }
                    DBUtils.Execute(ctx, templateSql);

                    bool executetask = true;
                    // Placeholders: {0} source sub table, {1} batch size, {2} the shared temp
                    // table.
                    string sqlstr = string.Format(
                              @"select Z.FID,FENCODEID,FTIMECONSUMING from {0} Z inner join (select top {1} fid from {2}) t on t.fid=Z.fid ",
                              tableName, maxRecordNumber, tempTable);

                    while (executetask)
                    {
                        try
                        {
                            using (var tran = new KDTransactionScope(TransactionScopeOption.Suppress))
                            {
                                DynamicObjectCollection logRows = DBUtils.ExecuteDynamicObject(ctx, sqlstr);
                                // Rows from either source land in the same target table in the log
                                // database.
                                string subSysTabName = "t_bas_operateLog_s";

                                var dtSubLog = CreateLogSubDataTable(subSysTabName);
                                DataRow newRow = null;
                                for (int iLog = 0; iLog < logRows.Count; iLog++)
                                {
                                    //添加表的插入数据
                                    AddLogSubRow(logRows[iLog], ref dtSubLog, newRow);
                                }

                                string sql = string.Format(@"insert into {0}(FID,FENCODEID,FTIMECONSUMING) values(@FID,@FENCODEID,@FTIMECONSUMING)", subSysTabName);
                                DBUtils.BulkInserts(ctx.LogDBContext, sql, string.Empty, dtSubLog);

                                var sqlList = new List<SqlObject>
                                {
                                    new SqlObject(string.Format($"delete from {tableName}  WHERE EXISTS(select 1 from ( SELECT top 50000 fid FROM {tempTable})t WHERE t.fid={tableName}.fid )", tableName, tempTable), new List<SqlParam>()),
                                    new SqlObject("delete from " + tempTable + " where fid in ( select top " + maxRecordNumber + " fid from " + tempTable + " )", new List<SqlParam>()),
                                };
                                DBUtils.ExecuteBatch(ctx, sqlList);
                                Thread.Sleep(500);
                                tran.Complete();

                                // The loop stops on an empty read, so a run without errors ends
                                // with one extra pass that finds nothing.
                                if (logRows.Count == 0)
                                {
                                    executetask = false;
                                }
                            }

                        }

                        catch (Exception ex)
                        {
                            // On failure, the current batch is deleted from the source sub table
                            // and its ids from the temp table, and then the loop stops. Ids still
                            // in the temp table are discarded when the next run drops and
                            // recreates it.
                            try
                            {
                                //多加一个删除主表的兜底逻辑
                                var sqlList = new List<SqlObject>
                                {
                                  new SqlObject(string.Format($"delete from {tableName}  WHERE EXISTS(select 1 from ( SELECT top 50000 fid FROM {tempTable})t WHERE t.fid={tableName}.fid )", tableName, tempTable), new List<SqlParam>()),
                                };
                                DBUtils.ExecuteBatch(ctx, sqlList);
                                sqlList.Clear();
                                sqlList.Add(new SqlObject("delete from " + tempTable + " where fid in ( select top " + maxRecordNumber + " fid from " + tempTable + " )", new List<SqlParam>()));
                                DBUtils.ExecuteBatch(ctx, sqlList);

                                LoggerWithContext.Error(ctx, "BOS BackSubTableToLogDB", ex.Message, ex);
                                executetask = false;
                            }
                            catch (Exception ex1)
                            {
                                //只是为了在出错的时候跳出
                                LoggerWithContext.Error(ctx, "BOS BackSubTableToLogDB ex1:", ex1.Message, ex1);
                                executetask = false;
                            }

                        }

                    }
                }

                LoggerWithContext.Info(ctx, "BOS", "end BackSubTableToLogDB");
            }
            catch (Exception ex)
            {
                // Errors outside the loop, such as creating the temp table, are logged and
                // swallowed.
                LoggerWithContext.Error(ctx, "BOS BackSubTableToLogDB", ex.Message, ex);
            }
        }

        /// <summary>
        /// 构造插入组织信息数据表
        /// </summary>
        /// <returns></returns>
        private void SetOrgInfo(Context ctx)
        {
            // Replaces the log database's organization-name copy with the main database's
            // T_ORG_Organizations_L: delete everything, then bulk insert. Key and id values are
            // parsed as integers while reading. An error while reading leaves the copy unchanged,
            // and an error after the delete leaves it empty. Either way it is only logged.
            try
            {
                DataTable orgtable = CreateOrgTable();
                string sqlORg = $"SELECT FPKID,FORGID,FLOCALEID,FNAME FROM T_ORG_Organizations_L ";
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlORg))
                {
                    orgtable.Clear();
                    while (reader.Read())
                    {
                        DataRow nRow = orgtable.Rows.Add();
                        nRow["FPKID"] = int.Parse(ObjectUtils.GetString(reader[0]));
                        nRow["FORGID"] = int.Parse(ObjectUtils.GetString(reader[1]));
                        nRow["FLOCALEID"] = int.Parse(ObjectUtils.GetString(reader[2]));
                        nRow["FNAME"] = ObjectUtils.GetString(reader[3]);
                    }
                }
                string deleteSql = "delete from  T_ORG_ORGANIZATIONSFORLOG_L";
                string insertsql = @"Insert into T_ORG_ORGANIZATIONSFORLOG_L (FPKID,FORGID,FLOCALEID,FNAME) 
                                     values(@FPKID,@FORGID,@FLOCALEID,@FNAME )";
                DBUtils.Execute(ctx.LogDBContext, deleteSql);
                DBUtils.BulkInserts(ctx.LogDBContext, insertsql, string.Empty, orgtable);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GettSubSystemInfo", ex.Message, ex);
            }
        }
        /// <summary>
        /// Same replace-all refresh for subsystem names and descriptions.
        /// </summary>
        private void SetSubSystemInfo(Context ctx)
        {
            try
            {
                DataTable subsystable = CreateSubSystemTable();
                string sqlsubsys = $"select FPKID,FID,FLOCALEID,FNAME,FDESCRIPTION from  T_META_SUBSYSTEM_L ";
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlsubsys))
                {
                    subsystable.Clear();
                    while (reader.Read())
                    {
                        DataRow nRow = subsystable.Rows.Add();
                        nRow["FPKID"] = ObjectUtils.GetString(reader[0]);
                        nRow["FID"] = ObjectUtils.GetString(reader[1]);
                        nRow["FLOCALEID"] = int.Parse(ObjectUtils.GetString(reader[2]));
                        nRow["FNAME"] = ObjectUtils.GetString(reader[3]);
                        nRow["FDESCRIPTION"] = ObjectUtils.GetString(reader[4]);
                    }
                }
                string deleteSql = "delete from  T_META_SUBSYSTEMFORLOG_L";
                string insertsql = @"Insert into T_META_SUBSYSTEMFORLOG_L (FPKID,FID,FLOCALEID,FNAME,FDESCRIPTION) 
                                     values(@FPKID,@FID,@FLOCALEID,@FNAME,@FDESCRIPTION )";
                DBUtils.Execute(ctx.LogDBContext, deleteSql);
                DBUtils.BulkInserts(ctx.LogDBContext, insertsql, string.Empty, subsystable);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GettSubSystemInfo", ex.Message, ex);
            }
        }
        /// <summary>
        /// Same replace-all refresh for object-type names.
        /// </summary>
        private void SetObjectTypeInfo(Context ctx)
        {
            try
            {
                DataTable objectTypeTable = CreateObjectTypeTable();
                string sqlObjectType = $"SELECT FPKID,FID,FLOCALEID,FNAME FROM T_META_OBJECTTYPE_L ";
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlObjectType))
                {
                    objectTypeTable.Clear();
                    while (reader.Read())
                    {
                        DataRow nRow = objectTypeTable.Rows.Add();
                        nRow["FPKID"] = ObjectUtils.GetString(reader[0]);
                        nRow["FID"] = ObjectUtils.GetString(reader[1]);
                        nRow["FLOCALEID"] = int.Parse(ObjectUtils.GetString(reader[2]));
                        nRow["FNAME"] = ObjectUtils.GetString(reader[3]);
                    }
                }
                string deleteSql = "delete from  T_META_OBJECTTYPEFORLOG_L";
                string insertsql = @"Insert into T_META_OBJECTTYPEFORLOG_L (FPKID,FID,FLOCALEID,FNAME) 
                                     values(@FPKID,@FID,@FLOCALEID,@FNAME )";
                DBUtils.Execute(ctx.LogDBContext, deleteSql);
                DBUtils.BulkInserts(ctx.LogDBContext, insertsql, string.Empty, objectTypeTable);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GettSubSystemInfo", ex.Message, ex);
            }
        }

        /// <summary>
        /// Refresh of the operating-environment captions for the fixed enum id. The query copies no
        /// key column, so each row gets a new GUID as FPKID.
        /// </summary>
        private void SetFormenumItemInfo(Context ctx)
        {
            try
            {
                DataTable enumItemTable = CreateFormenumItemTable();
                string enumId = "6e38ee01-84ba-439d-9f20-ca75a0e806f2";
                string sqlEnumItem = string.Format("SELECT A.FENUMID,b.FLOCALEID,b.FCAPTION,A.FVALUE FROM T_META_FORMENUMITEM a left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID where a.FID='{0}' ", enumId);

                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlEnumItem))
                {
                    enumItemTable.Clear();
                    while (reader.Read())
                    {
                        var pkid = Guid.NewGuid().ToString();
                        DataRow nRow = enumItemTable.Rows.Add();
                        nRow["FPKID"] = pkid;
                        nRow["FENUMID"] = ObjectUtils.GetString(reader[0]);
                        nRow["FLOCALEID"] = int.Parse(ObjectUtils.GetString(reader[1]));
                        nRow["FCAPTION"] = ObjectUtils.GetString(reader[2]);
                        nRow["FVALUE"] = ObjectUtils.GetString(reader[3]);
                    }
                }
                string deleteSql = "delete from  T_META_FORMENUMITEMFORLOG_l";
                string insertsql = @"Insert into T_META_FORMENUMITEMFORLOG_l (FPKID,FENUMID,FLOCALEID,FCAPTION,FVALUE) 
                                     values(@FPKID,@FENUMID,@FLOCALEID,@FCAPTION,@FVALUE )";
                DBUtils.Execute(ctx.LogDBContext, deleteSql);
                DBUtils.BulkInserts(ctx.LogDBContext, insertsql, string.Empty, enumItemTable);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GettSubSystemInfo", ex.Message, ex);
            }
        }
        /// <summary>
        /// Copies the main-row fields from a queried DynamicObject into a new row of logInfodt. The
        /// dr argument is replaced, and the added row is returned.
        /// </summary>
        private DataRow AddLogInfoRow(DynamicObject logInfoDOC, ref DataTable logInfodt, DataRow dr)
        {
            dr = logInfodt.Rows.Add();
            dr["FID"] = logInfoDOC["FID"];
            dr["FUserId"] = logInfoDOC["FUserId"];
            dr["FLOGONORGID"] = logInfoDOC["FLOGONORGID"];
            dr["FBIZORGID"] = logInfoDOC["FBIZORGID"];
            dr["FDatetime"] = logInfoDOC["FDatetime"];
            dr["FSUBSYSTEMID"] = logInfoDOC["FSUBSYSTEMID"];
            dr["FCOMPUTERNAME"] = logInfoDOC["FCOMPUTERNAME"];
            dr["FIPADDRESS"] = logInfoDOC["FIPADDRESS"];
            dr["FDESCRIPTION"] = logInfoDOC["FDESCRIPTION"];
            dr["FENVIRONMENT"] = logInfoDOC["FENVIRONMENT"];
            dr["FOBJECTTYPEID"] = logInfoDOC["FOBJECTTYPEID"];
            dr["FOPERATENAME"] = logInfoDOC["FOPERATENAME"];
            dr["FCLIENTIP"] = logInfoDOC["FCLIENTIP"];
            dr["FGateWayIP"] = logInfoDOC["FGateWayIP"];
            dr["FClientType"] = logInfoDOC["FClientType"];
            dr["FCLIENTGATEWAYIP"] = logInfoDOC["FCLIENTGATEWAYIP"];
            dr["FSERVERHOSTNAME"] = logInfoDOC["FSERVERHOSTNAME"];
            dr["FINTERID"] = logInfoDOC["FINTERID"];
            return dr;
        }
        /// <summary>
        /// Sub-row copy used by BackSubTableToLogDB: FID, encode id and elapsed time.
        /// </summary>
        private DataRow AddLogSubRow(DynamicObject logInfoDOC, ref DataTable logInfodt, DataRow dr)
        {
            dr = logInfodt.Rows.Add();
            dr["FID"] = logInfoDOC["FID"];
            dr["FENCODEID"] = logInfoDOC["FENCODEID"];
            dr["FTIMECONSUMING"] = logInfoDOC["FTIMECONSUMING"];
            return dr;
        }

        /// <summary>
        /// Wide-row copy for the converted layout. FENCODEID becomes empty text when the query did
        /// not select it, as in SaveErrorLogToLogDB's query.
        /// </summary>
        private DataRow AddLogInfoRowForDB(DynamicObject logInfoDOC, ref DataTable logInfodt, DataRow dr)
        {
            dr = logInfodt.Rows.Add();
            dr["FID"] = logInfoDOC["FID"];
            dr["FUserId"] = logInfoDOC["FUserId"];
            dr["FLOGONORGID"] = logInfoDOC["FLOGONORGID"];
            dr["FBIZORGID"] = logInfoDOC["FBIZORGID"];
            dr["FDatetime"] = logInfoDOC["FDatetime"];
            dr["FSUBSYSTEMID"] = logInfoDOC["FSUBSYSTEMID"];
            dr["FCOMPUTERNAME"] = logInfoDOC["FCOMPUTERNAME"];
            dr["FIPADDRESS"] = logInfoDOC["FIPADDRESS"];
            dr["FDESCRIPTION"] = logInfoDOC["FDESCRIPTION"];
            dr["FENVIRONMENT"] = logInfoDOC["FENVIRONMENT"];
            dr["FOBJECTTYPEID"] = logInfoDOC["FOBJECTTYPEID"];
            dr["FOPERATENAME"] = logInfoDOC["FOPERATENAME"];
            dr["FCLIENTIP"] = logInfoDOC["FCLIENTIP"];
            dr["FGateWayIP"] = logInfoDOC["FGateWayIP"];
            dr["FClientType"] = logInfoDOC["FClientType"];
            dr["FCLIENTGATEWAYIP"] = logInfoDOC["FCLIENTGATEWAYIP"];
            dr["FENCODEID"] = logInfoDOC.Contains("FENCODEID") ? logInfoDOC["FENCODEID"] : "";
            dr["FSERVERHOSTNAME"] = logInfoDOC["FSERVERHOSTNAME"];
            dr["FINTERID"] = logInfoDOC["FINTERID"];
            dr["FORGID"] = logInfoDOC["FORGID"];
            dr["FNAME"] = logInfoDOC["FNAME"];
            dr["FBKDATETIME"] = logInfoDOC["FBKDATETIME"];
            dr["FTIMECONSUMING"] = logInfoDOC["FTIMECONSUMING"];
            return dr;
        }

        /// <summary>
        /// Builds the backup-detail row with a new dash-free entry id, the backup time and the
        /// backup user. A blank backup time keeps the current time, and a parsed year outside
        /// 1900–3000 is replaced with now. A blank FBKUserId falls back to the context's user name
        /// and id; otherwise the name is looked up in T_SEC_USER.
        /// </summary>
        private DataRow AddLogEntityRow(Context ctx, DynamicObject logInfoDOC, ref DataTable dtEntity, DataRow drEntity)
        {
            drEntity = dtEntity.Rows.Add();
            drEntity["FID"] = logInfoDOC["FID"];
            drEntity["FENTRYID"] = ObjectUtils.GetString(SequentialGuid.NewGuid()).Replace("-", string.Empty);
            DateTime dtime = DateTime.Now;
            if (!ObjectUtils.IsNullOrEmpty(logInfoDOC["FBKDATETIME"]) && DateTime.TryParse(logInfoDOC["FBKDATETIME"].ToString(), out dtime))
            {
                if (dtime.Year < 1900 || dtime.Year > 3000)
                {
                    dtime = DateTime.Now;
                }
            }
            drEntity["FBKDATETIME"] = dtime;
            drEntity["FBKUSERNAME"] = ObjectUtils.IsNullOrEmptyOrWhiteSpace(logInfoDOC["FBKUserId"]) ? ctx.UserName : GetUserName(ctx, int.Parse(ObjectUtils.GetString(logInfoDOC["FBKUserId"])));
            drEntity["FBKUSERID"] = ObjectUtils.IsNullOrEmpty(logInfoDOC["FBKUserId"]) ? ctx.UserId : logInfoDOC["FBKUserId"];

            return drEntity;
        }
        /// <summary>
        /// User-name row; a missing FNAME is stored as a single space.
        /// </summary>
        private DataRow AddLogSubRow(Context ctx, DynamicObject logInfoDOC, ref DataTable dtSub, DataRow drSub)
        {
            drSub = dtSub.NewRow();
            drSub["FID"] = logInfoDOC["FID"];
            drSub["FENTRYID"] = ObjectUtils.GetString(SequentialGuid.NewGuid()).Replace("-", string.Empty);
            drSub["FUSERNAME"] = ObjectUtils.IsNullOrEmpty(logInfoDOC["FNAME"]) ? " " : logInfoDOC["FNAME"];
            dtSub.Rows.Add(drSub);
            return drSub;
        }
        /// <summary>
        /// Per-locale name row linked to drSub by FENTRYID. Each name comes from the matching
        /// Get...Name helper for localeid.
        /// </summary>
        private DataRow AddLogSubMLRow(Context ctx, DynamicObject logInfoDOC, ref DataTable dtSubML, DataRow drSub, DataRow drSubML, int localeid)
        {
            drSubML = dtSubML.NewRow();
            drSubML["FPKID"] = ObjectUtils.GetString(SequentialGuid.NewGuid()).Replace("-", string.Empty);
            drSubML["FENTRYID"] = drSub["FENTRYID"];
            drSubML["FLOCALEID"] = localeid;//语言标识
            drSubML["FORGNAME"] = GetOrgName(ctx, ObjectUtils.GetString(logInfoDOC["FLOGONORGID"]), localeid);
            drSubML["FENVIRONMENTNAME"] = GetEnvironmenName(ctx, ObjectUtils.GetString(logInfoDOC["FENVIRONMENT"]), localeid);
            drSubML["FSUBSYSTEMNAME"] = GetSubSystemName(ctx, ObjectUtils.GetString(logInfoDOC["FSUBSYSTEMID"]), localeid);
            drSubML["FOBJECTTYPENAME"] = GetObjectTypeName(ctx, ObjectUtils.GetString(logInfoDOC["FOBJECTTYPEID"]), localeid);
            dtSubML.Rows.Add(drSubML);
            return drSubML;
        }
        /// <summary>
        /// Returns the user's name, or empty text when no user has that id.
        /// </summary>
        private string GetUserName(Context ctx, int userId)
        {
            string username = string.Empty;
            string sqlusn = "select FNAME from T_SEC_USER where FUSERID=@FUSERID";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sqlusn, new SqlParam("@FUSERID", KDDbType.Int32, userId)))
            {
                if (reader.Read())
                {
                    username = DBReaderUtils.GetString(reader, "FNAME");
                }
            }
            return username;
        }


        /// <summary>
        /// 获取上机日志记录数
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="isLogDB">是否从日志库查询</param>
        /// <param name="strWhere">查询条件</param>
        /// <param name="strOrderBy">排序</param>
        /// <returns></returns>
        public int GetLogCount(Context ctx, bool isLogDB, string strWhere = "", string strOrderBy = "")
        {
            // Counts rows that match strWhere. Off the log database it counts the backup table
            // T_BAS_OPERATELOGBK with names joined in the user's locale. On the log database it
            // counts T_BAS_OPERATELOG joined with the lookup copies, preferring those names and
            // falling back to the per-locale names in T_BAS_OPERATELOGSUB_L. strOrderBy is not
            // used here, and errors are logged and rethrown.
            try
            {
                int iResult = 0;
                System.Text.StringBuilder strSql = new System.Text.StringBuilder();
                if (!isLogDB)
                {
                    strSql.AppendFormat($@"select count(FID) AS COUNT from (select bk.FID,usr.fname FName,org.fname FLogonOrgName,org1.fname FBizOrgName,bk.FDatetime,bk.FCLIENTIP,bk.FGateWayIP,bk.FClientType,bk.FCLIENTGATEWAYIP,bk.FSERVERHOSTNAME,bk.FINTERID,
                                        subsys.fname FSubsystemName,bk.FComputerName,bk.FIPAddress,bk.FDescription,menu.FCAPTION FEnvironmentName,
                                        objtype.fname FObjectTypeName,bk.FOperateName,bk.FBKDatetime,usr1.fname FBKUserNAME from {"T_BAS_OPERATELOGBK"} bk
                                        left join t_sec_user usr on bk.fuserid=usr.fuserid
                                        left join t_sec_user usr1 on bk.FBKUserId=usr1.fuserid
                                        left join t_org_organizations_l org on bk.flogonorgid=org.forgid and org.flocaleid={ctx.UserLocale.LCID}
                                        left join t_org_organizations_l org1 on bk.FBizOrgId=org1.forgid and org1.flocaleid={ctx.UserLocale.LCID}
                                        left join T_META_SUBSYSTEM_L subsys on bk.fsubsystemid=subsys.fid and subsys.flocaleid={ctx.UserLocale.LCID}
                                        left join t_meta_objecttype_l objtype on bk.FObjectTypeId=objtype.fid and objtype.flocaleid={ctx.UserLocale.LCID}
                                        left join (SELECT a.FVALUE,b.FCAPTION FROM T_META_FORMENUMITEM a
                                                   left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID
                                                   where a.FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2'
                                        and b.flocaleid={ctx.UserLocale.LCID}) menu on menu.FVALUE = bk.FEnvironment) Tol  ");
                }
                else
                {
                    // The log-database branch needs a current organization; its name is inlined as
                    // FBizOrgName with quotes doubled.
                    var orgName = ctx.CurrentOrganizationInfo.Name;
                    strSql.AppendFormat(@"
                      SELECT  count(FID) AS COUNT FROM (SELECT o.FID,os.FUSERNAME FName,
                      case  org.FNAME when null then osl.FORGNAME when ' ' then osl.FORGNAME else org.FNAME end FLogonOrgName,{0},o.FDATETIME,
                      case subsys.FNAME when null then osl.FSUBSYSTEMNAME when ' ' then osl.FSUBSYSTEMNAME else subsys.FNAME end FSubsystemName,
                      o.FCOMPUTERNAME,o.FIPADDRESS,o.FDESCRIPTION,o.FCLIENTIP,o.FGateWayIP,o.FClientType,o.FCLIENTGATEWAYIP,o.FSERVERHOSTNAME,o.FINTERID,
                      case   meun.FCAPTION when null then osl.FENVIRONMENTNAME when ' ' then osl.FENVIRONMENTNAME else meun.FCAPTION end FEnvironmentName,
                      case objtype.fname when null then osl.FOBJECTTYPENAME when ' ' then osl.FOBJECTTYPENAME else objtype.fname end  FObjectTypeName,
                      o.FOPERATENAME,osub.FBKDatetime,case osub.FBKUserNAME when null then {6} when ' ' then {6} else osub.FBKUserNAME end FBKUserNAME
                        FROM {1} o
                        left JOIN {2} os ON o.FID=os.FID
                        left JOIN {3} subsys ON o.fsubsystemid=subsys.fid and subsys.FLOCALEID={5}
                        left JOIN {7} objtype ON o.FObjectTypeId=objtype.fid and objtype.FLOCALEID={5}
                        left JOIN {8} meun ON o.FEnvironment=meun.FVALUE and meun.FLOCALEID={5}
                        left JOIN {9} org ON o.flogonorgid=org.FORGID and org.FLOCALEID={5}
                        Left JOIN {10} osl on  os.FENTRYID=osl.FENTRYID and osl.FLOCALEID={5}
                        left JOIN {4} osub ON os.FID=osub.FID ) TOL", "'" + (orgName ?? string.Empty).Replace("'", "''") + "' as FBizOrgName ", "T_BAS_OPERATELOG", "T_BAS_OPERATELOGSUB", "T_META_SUBSYSTEMFORLOG_L", "T_BAS_OPERATELOGBKSUB", ctx.UserLocale.LCID, "'Administrator'", "T_META_OBJECTTYPEFORLOG_L", "T_META_FORMENUMITEMFORLOG_l", "T_ORG_ORGANIZATIONSFORLOG_L", "T_BAS_OPERATELOGSUB_L");
                }
                // strWhere is appended as given after the derived table TOL, so it must use the
                // aliases defined inside it, such as FName, FLogonOrgName or FDatetime.
                if (!StringUtils.IsEmpty(strWhere))
                {
                    strSql.AppendFormat("  WHERE {0} ", strWhere);
                    strSql.AppendLine();
                }

                using (IDataReader etDR = DBUtils.ExecuteReader(ctx, strSql.ToString()))
                {
                    // One row is expected, and an unparseable count leaves 0.
                    while (etDR.Read())
                    {
                        int.TryParse(etDR["COUNT"].ToString(), out iResult);
                    }
                }
                return iResult;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GetLoginfo", ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// 获取上机日志记录
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="isLogDB">是否从日志库查询</param>
        /// <param name="strWhere">查询条件</param>
        /// <param name="strOrderBy">排序</param>
        /// <returns></returns>
        public List<DynamicObject> GetLoginfo(Context ctx, bool isLogDB, string strWhere = "", string strOrderBy = "")
        {
            // Uses the same two sources and joins as GetLogCount and returns at most 1,000,000
            // rows as DynamicObjects. strWhere filters on the derived-table aliases and strOrderBy
            // sorts. Without strOrderBy, rows come newest first by FDatetime.
            try
            {
                System.Text.StringBuilder strSql = new System.Text.StringBuilder();
                if (!isLogDB)
                {
                    strSql.AppendFormat($@"select  TOP 1000000 * from (select bk.FID,usr.fname FName,org.fname FLogonOrgName,org1.fname FBizOrgName,bk.FDatetime,bk.FCLIENTIP,bk.FGateWayIP,bk.FClientType,bk.FCLIENTGATEWAYIP,bk.FSERVERHOSTNAME,bk.FINTERID,
                                        subsys.fname FSubsystemName,bk.FComputerName,bk.FIPAddress,bk.FDescription,menu.FCAPTION FEnvironmentName,
                                        objtype.fname FObjectTypeName,bk.FOperateName,bk.FBKDatetime,usr1.fname FBKUserNAME from {"T_BAS_OPERATELOGBK"} bk
                                        left join t_sec_user usr on bk.fuserid=usr.fuserid
                                        left join t_sec_user usr1 on bk.FBKUserId=usr1.fuserid
                                        left join t_org_organizations_l org on bk.flogonorgid=org.forgid and org.flocaleid={ctx.UserLocale.LCID}
                                        left join t_org_organizations_l org1 on bk.FBizOrgId=org1.forgid and org1.flocaleid={ctx.UserLocale.LCID}
                                        left join T_META_SUBSYSTEM_L subsys on bk.fsubsystemid=subsys.fid and subsys.flocaleid={ctx.UserLocale.LCID}
                                        left join t_meta_objecttype_l objtype on bk.FObjectTypeId=objtype.fid and objtype.flocaleid={ctx.UserLocale.LCID}
                                        left join (SELECT a.FVALUE,b.FCAPTION FROM T_META_FORMENUMITEM a
                                                   left join T_META_FORMENUMITEM_l b on a.FENUMID=b.FENUMID
                                                   where a.FID='6e38ee01-84ba-439d-9f20-ca75a0e806f2'
                                        and b.flocaleid={ctx.UserLocale.LCID}) menu on menu.FVALUE = bk.FEnvironment) Tol  ");
                }
                else
                {
                    var orgName = ctx.CurrentOrganizationInfo.Name;
                    strSql.AppendFormat(@"
                      SELECT TOP 1000000 * FROM (SELECT o.FID,os.FUSERNAME FName,
                      case  org.FNAME when null then osl.FORGNAME when ' ' then osl.FORGNAME else org.FNAME end FLogonOrgName,{0},o.FDATETIME,
                      case subsys.FNAME when null then osl.FSUBSYSTEMNAME when ' ' then osl.FSUBSYSTEMNAME else subsys.FNAME end FSubsystemName,
                      o.FCOMPUTERNAME,o.FIPADDRESS,o.FDESCRIPTION,o.FCLIENTIP,o.FGateWayIP,o.FClientType,o.FCLIENTGATEWAYIP,o.FSERVERHOSTNAME,o.FINTERID,
                      case   meun.FCAPTION when null then osl.FENVIRONMENTNAME when ' ' then osl.FENVIRONMENTNAME else meun.FCAPTION end FEnvironmentName,
                      case objtype.fname when null then osl.FOBJECTTYPENAME when ' ' then osl.FOBJECTTYPENAME else objtype.fname end  FObjectTypeName,
                      o.FOPERATENAME,osub.FBKDatetime,case osub.FBKUserNAME when null then {6} when ' ' then {6} else osub.FBKUserNAME end FBKUserNAME
                        FROM {1} o
                        left JOIN {2} os ON o.FID=os.FID
                        left JOIN {3} subsys ON o.fsubsystemid=subsys.fid and subsys.FLOCALEID={5}
                        left JOIN {7} objtype ON o.FObjectTypeId=objtype.fid and objtype.FLOCALEID={5}
                        left JOIN {8} meun ON o.FEnvironment=meun.FVALUE and meun.FLOCALEID={5}
                        left JOIN {9} org ON o.flogonorgid=org.FORGID and org.FLOCALEID={5}
                        Left JOIN {10} osl on  os.FENTRYID=osl.FENTRYID and osl.FLOCALEID={5}
                        left JOIN {4} osub ON os.FID=osub.FID ) TOL", "'" + (orgName ?? string.Empty).Replace("'", "''") + "' as FBizOrgName ", "T_BAS_OPERATELOG", "T_BAS_OPERATELOGSUB", "T_META_SUBSYSTEMFORLOG_L", "T_BAS_OPERATELOGBKSUB", ctx.UserLocale.LCID, "'Administrator'", "T_META_OBJECTTYPEFORLOG_L", "T_META_FORMENUMITEMFORLOG_l", "T_ORG_ORGANIZATIONSFORLOG_L", "T_BAS_OPERATELOGSUB_L");
                }
                if (!StringUtils.IsEmpty(strWhere))
                {
                    strSql.AppendFormat("  WHERE {0} ", strWhere);
                    strSql.AppendLine();
                }

                if (!StringUtils.IsEmpty(strOrderBy))
                {
                    strSql.AppendFormat("  Order By {0} ", strOrderBy);
                    strSql.AppendLine();
                }
                else
                {
                    strSql.AppendLine("  Order By FDatetime DESC");
                }

                DynamicObjectCollection etList = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString());
                return etList.ToList();
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, "BOS GetLoginfo", ex.Message, ex);
                throw ex;
            }
        }
        #endregion
    }
}
