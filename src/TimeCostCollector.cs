using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.LogService.Collector;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.LogService
{
    /// <summary>
    /// 慢SQL收集器
    /// </summary>
    internal class TimeCostCollector : IInfoCollector
    {
        /// <summary>
        /// The statement's parameter names match the columns built by PrepareDataTCTable, and
        /// BulkInserts fills them from the table's rows.
        /// </summary>
        private const string insertSQLTimeCostSql = @"INSERT INTO T_BAS_SQLTIMECOST (FID, FSQL, FEXCUTETIME, FTIMECOST) VALUES(@FID, @FSQL, @FEXCUTETIME, @FTIMECOST)";

        /// <summary>
        /// Column order must match the object arrays built in SaveTCInfo: ID, SQL text, execute
        /// time, time cost.
        /// </summary>
        private DataTable PrepareDataTCTable()
        {
            //准备数据
            DataTable dataTable = new DataTable("T_BAS_SQLTIMECOST");

            DataColumn dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.Int64");
            dataColumn.ColumnName = "FID";
            dataTable.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.String");
            dataColumn.ColumnName = "FSQL";
            dataTable.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.DateTime");
            dataColumn.ColumnName = "FEXCUTETIME";
            dataTable.Columns.Add(dataColumn);
            dataColumn = new DataColumn();
            dataColumn.DataType = System.Type.GetType("System.Int64");
            dataColumn.ColumnName = "FTIMECOST";
            dataTable.Columns.Add(dataColumn);
            return dataTable;
        }

        private void SaveTCInfo(Context ctx, List<CounterInfo> counterInfos)
        {
            DataTable dataTable = PrepareDataTCTable();
            // Only entries flagged IsOnlyRecordTimeConst are stored; the leading 0 is a
            // placeholder replaced by an allocated ID below.
            var rows = counterInfos.Where((info)=>
            {
                return info.IsOnlyRecordTimeConst;
            }).Select((info) =>
            {
                return new object[] { 0, info.FunctionKey, info.ExecuteTime, info.ProcessTime}; }).ToArray();
            var len = rows.Length;
            // Returns before allocating IDs so that an empty batch neither consumes IDs nor issues
            // an insert.
            if (len == 0) return;
            // Requests exactly len IDs, so slots[i] lines up with rows[i]; with 3 records, three
            // IDs are taken for the three rows.
            var slots = Utils.GetEntryIds(ctx, len, "T_BAS_SQLTIMECOST");
            // BeginLoadData suspends constraint checks and index upkeep until EndLoadData, while
            // rows are loaded in bulk.
            dataTable.BeginLoadData();
            for (int i = 0; i < len; i++)
            {
                var data = rows[i];
                data[0] = slots[i];    //入口分录使用连续的ID    
                dataTable.LoadDataRow(data, true);
            }
            dataTable.EndLoadData();
            DBUtils.BulkInserts(ctx, insertSQLTimeCostSql, string.Empty, dataTable);
        }

        public InfoCollectorEnum InfoCollector
        {
            get
            {
                return InfoCollectorEnum.DBLOG;
            }
        }

        public bool IsCollectByManager
        {
            get
            {
                return false;
            }
        }

        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors)
        {
            SaveTCInfo(ctx, behaviors.SelectMany(b => b.Content as List<CounterInfo> ?? new List<CounterInfo>()).ToList());
        }

        public object AdjustContent(object content)
        {
            return content;
        }

        /// <summary>
        /// 收集后台数据上报
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="configs"></param>
        /// <returns></returns>
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            var behaviors = new List<UserBehavior>();
            // With no configuration nothing is reported, not even an empty behavior.
            if (configs.Count == 0)
            {
                return behaviors;
            }
            // Only the first configuration is read; any others are ignored.
            CollectorConfig conf = configs[0];
            JSONArray tableNames = conf.Config;
            JSONArray tableCounts = new JSONArray();
            // Entries that are not strings are skipped, and so are tables that do not exist in the
            // current database.
            for (int i = 0; i < tableNames.Count; i++)
            {
                string item = tableNames[i] as string;
                int count = 0;
                if (item != null)
                {
                    if (!DBUtils.IsExistTable(ctx, item))
                    {
                        continue;
                    }
                    // The table name is formatted directly into the statement, so it must be a
                    // plain table name.
                    using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, string.Format("select count(*) from {0}", item)))
                    {
                        if (dataReader.Read())
                        {
                            count = Convert.ToInt32(dataReader[0]);
                        }
                    }
                    // Each entry holds table name, row count as text, customer name, database ID
                    // and collection time, in that order.
                    JSONArray entry = new JSONArray();
                    entry.Add(item);
                    entry.Add(count.ToString());
                    entry.Add(ctx.CustomName);
                    entry.Add(ctx.DBId);
                    entry.Add(DateTime.Now);
                    entry.ToJSONString();
                    tableCounts.Add(entry);
                }
            }
            // One behavior is always returned when configs is non-empty, even if no table was
            // counted.
            behaviors.Add(new UserBehavior()
            {
                InfoCollector = InfoCollectorEnum.ICINFOFILESTATUS,
                Content = tableCounts
            });
            return behaviors;
        }
    }
}
