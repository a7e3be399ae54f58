/*
 * Writes log objects of type T as a queued service: Excute takes either one object or a List of
 * them, sending one to Save, which runs the subclass's insert SQL with its parameters, and a list
 * to BatchSave, which bulk inserts a DataTable the subclass builds. Subclasses supply GetInsertSql
 * and override GetSqlParams or GetData for the path they support, and both paths write through the
 * log database context.
 */
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.JSON;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Log;
using Newtonsoft.Json;
using Kingdee.BOS;

namespace Kingdee.BOS.App.LogService.LogPlatform
{
    public abstract class BaseLogPlatformService<T> : IAsyncService where T : class
    {
        protected abstract string GetInsertSql();

        protected virtual void Save(Context ctx, T log)
        {
            string sql = GetInsertSql();
            if (string.IsNullOrEmpty(sql))
            {
                return;
            }
            var parameters = GetSqlParams(ctx, log);
            DBUtils.Execute(ctx.LogDBContext, sql, parameters);
        }

        protected virtual void BatchSave(Context ctx, List<T> logs)
        {
            string sql = GetInsertSql();
            if (string.IsNullOrEmpty(sql))
            {
                return;
            }
            // GetData returns null unless overridden, so batch saving needs a subclass that builds
            // a table whose columns match the insert.
            DataTable dt = GetData(ctx, logs);
            if (dt == null)
            {
                throw new Exception(ResManager.LoadKDString("批量保存日志操作需要重写GetData方法", "002002030034839", SubSystemType.BOS));
            }
            DBUtils.BulkInserts(ctx.LogDBContext, sql, "", dt);
        }

        protected virtual DataTable GetData(Context ctx, List<T> logs)
        {
            return null;
        }

        protected virtual List<SqlParam> GetSqlParams(Context ctx, T log)
        {
            return null;
        }

        /// <summary>
        /// Does nothing when the context has no log database, and ignores any argument that is
        /// neither a T nor a List of T. Every exception is caught and logged with the argument
        /// serialized to JSON instead of reaching the caller.
        /// </summary>
        public virtual void Excute(Context ctx, object arg)
        {
            if (ctx.LogDBContext == null)
            {
                return;
            }

            try
            {
                T log = arg as T;
                if (log != null)
                {
                    Save(ctx, log);
                    return;
                }

                List<T> logs = arg as List<T>;
                if (logs != null)
                {
                    BatchSave(ctx, logs);
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(ctx, this.GetType().FullName, string.Format("data:{0}", JsonConvert.SerializeObject(arg)), ex);
            }
        }

        public virtual string GetDataInfo(object arg)
        {
            return "";
        }
    }
}
