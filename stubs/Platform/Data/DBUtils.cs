// Stand-in for the platform's database layer (Kingdee.BOS.App.Data): DBUtils, DBReaderUtils, KDTransactionScope,
// SessionScope, over PostgreSQL with Npgsql. KSQL is translated by KsqlTranslator (Ksql.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.App.Data
{
    public static partial class DBUtils
    {
        public static int Execute(Context ctx, string sql) { throw new NotSupportedException(); }
        public static int Execute(Context ctx, string sql, List<SqlParam> paramList) { throw new NotSupportedException(); }
        public static int Execute(Context ctx, string sql, params SqlParam[] paramList) { throw new NotSupportedException(); }
        public static int ExecuteWithTime(Context ctx, string sql, List<SqlParam> paramList, int timeoutSeconds) { throw new NotSupportedException(); }
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList) { throw new NotSupportedException(); }
        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList) { throw new NotSupportedException(); }
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList) { throw new NotSupportedException(); }
        public static DataSet ExecuteDataSet(Context ctx, string sql) { throw new NotSupportedException(); }
        public static DataSet ExecuteDataSet(Context ctx, List<string> sqlList, string[] tableNames) { throw new NotSupportedException(); }
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql) { throw new NotSupportedException(); }
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type,
            IDictionary<string, Type> columnTypes, CommandType commandType, params SqlParam[] paramList) { throw new NotSupportedException(); }
        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlObjects) { throw new NotSupportedException(); }
        public static void ExecuteBatch(Context ctx, List<string> sqlList, int batchSize) { throw new NotSupportedException(); }
        public static void BulkInserts(Context ctx, DataTable dt) { throw new NotSupportedException(); }
        public static void BulkInserts(Context ctx, string insertSql, string unused, DataTable dt) { throw new NotSupportedException(); }
        public static bool IsExistTable(Context ctx, string tableName) { throw new NotSupportedException(); }
        public static string CreateSessionTemplateTable(Context ctx, string baseName, string columnsDdl) { throw new NotSupportedException(); }
        public static void DropSessionTemplateTable(Context ctx, string tableName) { throw new NotSupportedException(); }
        internal static List<long> NextSequenceValues(Context ctx, string tableName, int count) { throw new NotSupportedException(); }
    }

    public static partial class DBReaderUtils
    {
        public static int GetInt(IDataReader reader, string name) { throw new NotSupportedException(); }
        public static string GetString(IDataReader reader, string name) { throw new NotSupportedException(); }
        public static T GetValue<T>(IDataReader reader, string name) { throw new NotSupportedException(); }
    }

    public partial class KDTransactionScope : IDisposable
    {
        private readonly TransactionScope scope;
        public KDTransactionScope(TransactionScopeOption option) { scope = new TransactionScope(option); }
        public void Complete() { scope.Complete(); }
        public void Dispose() { scope.Dispose(); }
    }

    public partial class SessionScope : IDisposable
    {
        public SessionScope() { }
        public void Dispose() { }
    }
}
