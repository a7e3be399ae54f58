// Stand-in for the platform's database service: IDBService and its implementation (sequences and the calls that the
// code makes through the service), ServiceFactory.GetDBService and the static DBServiceHelper.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count);
        IEnumerable<int> GetSequenceInt32(Context ctx, string tableName, int count);
        int Execute(Context ctx, string sql);
        void ExecuteBatch(Context ctx, List<string> sqlList);
        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql);
        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type,
            IDictionary<string, Type> columnTypes, CommandType commandType, params SqlParam[] paramList);
    }

    public static partial class ServiceFactory
    {
        public static IDBService GetDBService(Context ctx) { return GetService<IDBService>(ctx); }
    }
}

namespace Kingdee.BOS.App.Data
{
    public partial class DBService : Kingdee.BOS.Contracts.IDBService
    {
        public IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count)
        {
            return DBUtils.NextSequenceValues(ctx, tableName, count);
        }

        public IEnumerable<int> GetSequenceInt32(Context ctx, string tableName, int count)
        {
            return DBUtils.NextSequenceValues(ctx, tableName, count).Select(v => checked((int)v)).ToList();
        }

        public int Execute(Context ctx, string sql) { return DBUtils.Execute(ctx, sql); }

        public void ExecuteBatch(Context ctx, List<string> sqlList) { DBUtils.ExecuteBatch(ctx, sqlList, sqlList == null ? 0 : sqlList.Count); }

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql) { return DBUtils.ExecuteDynamicObject(ctx, sql); }

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type,
            IDictionary<string, Type> columnTypes, CommandType commandType, params SqlParam[] paramList)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, type, columnTypes, commandType, paramList);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class DBServiceHelper
    {
        public static int Execute(Context ctx, string sql) { return DBUtils.Execute(ctx, sql); }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList) { return DBUtils.Execute(ctx, sql, paramList); }

        public static DataSet ExecuteDataSet(Context ctx, string sql) { return DBUtils.ExecuteDataSet(ctx, sql); }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql) { return DBUtils.ExecuteDynamicObject(ctx, sql); }

        public static int[] GetSequenceInt32(Context ctx, string tableName, int count)
        {
            return Kingdee.BOS.Contracts.ServiceFactory.GetDBService(ctx).GetSequenceInt32(ctx, tableName, count).ToArray();
        }
    }
}
