/*
 * Counts the rows of each table named in T_BAS_OSSTABLEROWSLOG and uploads, in a single Put, one
 * TableRowCountsLog per existing table, tagged with the database id and data center name. Nothing
 * is read when item 1 of ErpLogItemSetting is not open.
 */
using Kingdee.BOS.BusinessEntity.OSS.Enums;
using Kingdee.BOS.BusinessEntity.OSS.LogModel;
using Kingdee.BOS.Contracts.OSS;
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using System.Data;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.App.LogService.OSSLogs
{
    /// <summary>
    /// 统计表的总记录行数
    /// </summary>
    internal class TableRowCountsTask : IOSSLogUploadTask
    {
        public void Run(Context ctx, BOS.Core.Schedule schedule)
        {
            PutStatisticData(ctx);
        }

        private void PutStatisticData(Context ctx)
        {
            const int LOGITEM = 1;

            IOSLogService logService = Contracts.ServiceFactory.GetService<IOSLogService>(ctx);

            if (!logService.IsOpen(ctx, LogType.ErpLogItemSetting, LOGITEM)) { return; }

            var paramList = new List<BaseLogInfo>();
            List<string> tableNames = GetTables4Statistics(ctx);
            foreach (string table in tableNames)
            {
                // Table names go straight into the SQL text, so only plain identifiers are
                // counted: letters, digits and underscores, not starting with a digit. For
                // example, "T_BD_MATERIAL" passes, while "dbo.T1" or "T 1" is skipped.
                if (!Regex.IsMatch(table, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    continue;
                }
                if (DBUtils.IsExistTable(ctx, table))
                {
                    var log = new TableRowCountsLog(LOGITEM);
                    using (var reader = DBUtils.ExecuteReader(ctx, string.Format("select count(*) from {0}", table)))
                    {
                        // If no row is read, TotleCount keeps the log object's default value, and
                        // the log is still added.
                        if (reader.Read())
                        {
                            log.TotleCount = System.Convert.ToInt64(reader[0]);
                        }
                    }

                    log.TableName = table;
                    log.DBId = ctx.DBId;
                    log.DBName = ctx.DataCenterName;
                    paramList.Add(log);
                }
            }
            // Put is called even when the list is empty.
            logService.Put(ctx, paramList);
        }

        /// <summary>
        /// 获得用于统计的表名集合
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private List<string> GetTables4Statistics(Context ctx)
        {
            List<string> tableList = new List<string>();

            // DISTINCT keeps a table listed more than once from being counted twice.
            string sql = "select distinct FTableName from T_BAS_OSSTABLEROWSLOG";
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql))
            {
                while (dr.Read())
                { tableList.Add(dr["FTableName"].ToString()); }
            }
            return tableList;
        }
    }
}
