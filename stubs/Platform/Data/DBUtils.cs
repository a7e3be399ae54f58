// Stand-in for the platform's database layer (Kingdee.BOS.App.Data): DBUtils, DBReaderUtils, KDTransactionScope,
// SessionScope, over PostgreSQL with Npgsql 8. Context.ConnectionString names the database. SQL goes through
// KsqlTranslator (Ksql.cs); every failure reaches the caller as a KDException. Connections are opened per call and
// enlist in the ambient transaction (System.Transactions), so a KDTransactionScope spans the calls inside it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.App.Data
{
    public static partial class DBUtils
    {
        /// <summary>
        /// Public DBUtils methods lead into two paths. Query reads a whole result into a ResultSet
        /// and then returns it as a scalar, reader, DataSet or DynamicObjectCollection. NonQuery
        /// first runs the IF [NOT] EXISTS condition when the translated statement has one, and
        /// skips the statement when that check does not hold. Command binds each $n placeholder to
        /// the SqlParam whose name matches ignoring case and a leading @ or :, and throws when none
        /// does. Batches and bulk inserts share one connection through InBatch, with a local
        /// transaction only when no ambient one exists. Session tables and sequences are created
        /// with the ambient transaction suppressed. SessionScope keeps a per-thread chain of
        /// scopes, and disposing one drops the tables still registered to it. DBReaderUtils reads a
        /// named column, giving null or the type's default for DBNull.
        /// </summary>
        public static int Execute(Context ctx, string sql) { return Execute(ctx, sql, (IList<SqlParam>)null, 0); }

        public static int Execute(Context ctx, string sql, List<SqlParam> paramList) { return Execute(ctx, sql, paramList, 0); }

        public static int Execute(Context ctx, string sql, params SqlParam[] paramList) { return Execute(ctx, sql, (IList<SqlParam>)paramList, 0); }

        public static int ExecuteWithTime(Context ctx, string sql, List<SqlParam> paramList, int timeoutSeconds)
        {
            return Execute(ctx, sql, paramList, timeoutSeconds);
        }

        private static int Execute(Context ctx, string sql, IList<SqlParam> paramList, int timeoutSeconds)
        {
            return Run(ctx, sql, conn => NonQuery(conn, null, sql, paramList, timeoutSeconds));
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            ResultSet rs = Query(ctx, sql, paramList);
            if (rs.Rows.Count == 0 || rs.Rows[0].Length == 0 || rs.Rows[0][0] is DBNull) return defaultValue;
            return ValueConvert.To<T>(rs.Rows[0][0]);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            return new ResultReader(Query(ctx, sql, paramList));
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList)
        {
            return new ResultReader(Query(ctx, sql, paramList));
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(Query(ctx, sql, null).ToDataTable("Table"));
            return ds;
        }

        public static DataSet ExecuteDataSet(Context ctx, List<string> sqlList, string[] tableNames)
        {
            DataSet ds = new DataSet();
            for (int i = 0; i < sqlList.Count; i++)
                ds.Tables.Add(Query(ctx, sqlList[i], null).ToDataTable(tableNames != null && i < tableNames.Length ? tableNames[i] : "Table" + i));
            return ds;
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql)
        {
            return Query(ctx, sql, null).ToDynamicObjects();
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type,
            IDictionary<string, Type> columnTypes, CommandType commandType, params SqlParam[] paramList)
        {
            return Query(ctx, sql, paramList).ToDynamicObjects();
        }

        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlObjects)
        {
            if (sqlObjects == null || sqlObjects.Count == 0) return;
            InBatch(ctx, sqlObjects[0].Sql, (conn, tx) =>
            {
                foreach (SqlObject o in sqlObjects) NonQuery(conn, tx, o.Sql, o.Param, 0);
            });
        }

        public static void ExecuteBatch(Context ctx, List<string> sqlList, int batchSize)
        {
            if (sqlList == null || sqlList.Count == 0) return;
            InBatch(ctx, sqlList[0], (conn, tx) =>
            {
                foreach (string sql in sqlList) NonQuery(conn, tx, sql, null, 0);
            });
        }

        /// <summary>Inserts the rows into the table dt.TableName, columns by name.</summary>
        public static void BulkInserts(Context ctx, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;
            List<DataColumn> cols = dt.Columns.Cast<DataColumn>().ToList();
            string sql = "INSERT INTO " + dt.TableName + " (" + string.Join(",", cols.Select(c => c.ColumnName))
                + ") VALUES (" + string.Join(",", cols.Select(c => "@" + c.ColumnName)) + ")";
            BulkInserts(ctx, sql, "", dt);
        }

        /// <summary>Runs insertSql once per row, each @X bound to the row's column X (ignoring case).</summary>
        public static void BulkInserts(Context ctx, string insertSql, string unused, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return;
            InBatch(ctx, insertSql, (conn, tx) =>
            {
                PgStatement st = KsqlTranslator.Translate(insertSql);
                foreach (DataRow row in dt.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    List<SqlParam> ps = dt.Columns.Cast<DataColumn>()
                        .Select(c => new SqlParam("@" + c.ColumnName, KDDbType.String, row[c])).ToList();
                    NonQuery(conn, tx, st, insertSql, ps, 0);
                }
            });
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            return ExecuteScalar<int>(ctx, "/*dialect*/ SELECT COUNT(*) FROM KSQL_USERTABLES WHERE KSQL_TABNAME = upper(@TABLENAME)", 0,
                new SqlParam("@TABLENAME", KDDbType.String, tableName)) > 0;
        }

        /// <summary>Creates a uniquely named table (a real one, so that every later call of the session sees it, also
        /// in other transactions) and returns its name; SessionScope drops it at its end if nobody did.</summary>
        public static string CreateSessionTemplateTable(Context ctx, string baseName, string columnsDdl)
        {
            string name = baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            using (new TransactionScope(TransactionScopeOption.Suppress))
                Execute(ctx, "CREATE TABLE " + name + " " + columnsDdl);
            SessionScope.Register(ctx, name);
            return name;
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
                Execute(ctx, "/*dialect*/ DROP TABLE IF EXISTS " + tableName);
            SessionScope.Unregister(tableName);
        }

        /// <summary>Values of the PostgreSQL sequence SEQ_{table}, created on demand, outside any transaction.</summary>
        internal static List<long> NextSequenceValues(Context ctx, string tableName, int count)
        {
            if (count <= 0) return new List<long>();
            string seq = "SEQ_" + Regex.Replace(tableName ?? "", "[^A-Za-z0-9_]", "_");
            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                return Run(ctx, seq, conn =>
                {
                    try { NonQuery(conn, null, "/*dialect*/ CREATE SEQUENCE IF NOT EXISTS " + seq, null, 0); }
                    catch (PostgresException) { /* created at the same moment by another caller */ }
                    ResultSet rs = Read(conn, "/*dialect*/ SELECT nextval('" + seq.ToLowerInvariant() + "') FROM generate_series(1, @N)",
                        new[] { new SqlParam("@N", KDDbType.Int32, count) });
                    return rs.Rows.Select(r => Convert.ToInt64(r[0])).ToList();
                });
            }
        }

        // ---- plumbing ----

        private static ResultSet Query(Context ctx, string sql, IList<SqlParam> paramList)
        {
            return Run(ctx, sql, conn => Read(conn, sql, paramList));
        }

        private static T Run<T>(Context ctx, string sql, Func<NpgsqlConnection, T> work)
        {
            try
            {
                using (NpgsqlConnection conn = Open(ctx)) return work(conn);
            }
            catch (KDException) { throw; }
            catch (Exception ex) { throw Failure(ex, sql); }
        }

        /// <summary>Several statements on one connection, in one local transaction unless an ambient one is there.</summary>
        private static void InBatch(Context ctx, string firstSql, Action<NpgsqlConnection, NpgsqlTransaction> work)
        {
            Run(ctx, firstSql, conn =>
            {
                NpgsqlTransaction tx = Transaction.Current == null ? conn.BeginTransaction() : null;
                try
                {
                    work(conn, tx);
                    if (tx != null) tx.Commit();
                }
                finally { if (tx != null) tx.Dispose(); }
                return 0;
            });
        }

        private static NpgsqlConnection Open(Context ctx)
        {
            if (ctx == null) throw new KDException("DB", "No Context: no database");
            if (string.IsNullOrEmpty(ctx.ConnectionString)) throw new KDException("DB", "The Context has no database connection");
            NpgsqlConnection conn = new NpgsqlConnection(ctx.ConnectionString);
            conn.Open();
            return conn;
        }

        private static KDException Failure(Exception ex, string sql)
        {
            string text = sql == null ? "" : (sql.Length > 2000 ? sql.Substring(0, 2000) + "..." : sql);
            return new KDException("DB", ex.Message + Environment.NewLine + "SQL: " + text, ex);
        }

        private static int NonQuery(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, IList<SqlParam> paramList, int timeoutSeconds)
        {
            return NonQuery(conn, tx, null, sql, paramList, timeoutSeconds);
        }

        private static int NonQuery(NpgsqlConnection conn, NpgsqlTransaction tx, PgStatement st, string sql, IList<SqlParam> paramList, int timeoutSeconds)
        {
            try
            {
                if (st == null) st = KsqlTranslator.Translate(sql);
                if (st.Condition != null)
                {
                    bool exists;
                    using (NpgsqlCommand cond = Command(conn, tx, st.Condition, st.ConditionParams, paramList, timeoutSeconds))
                        exists = (bool)cond.ExecuteScalar();
                    if (exists == st.Negated) return 0;
                }
                using (NpgsqlCommand cmd = Command(conn, tx, st.Sql, st.ParamNames, paramList, timeoutSeconds))
                    return cmd.ExecuteNonQuery();
            }
            catch (KDException) { throw; }
            catch (Exception ex) { throw Failure(ex, sql); }
        }

        private static ResultSet Read(NpgsqlConnection conn, string sql, IList<SqlParam> paramList)
        {
            PgStatement st = KsqlTranslator.Translate(sql);
            if (st.Condition != null) throw new ArgumentException("IF EXISTS does not return rows");
            using (NpgsqlCommand cmd = Command(conn, null, st.Sql, st.ParamNames, paramList, 0))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
                return ResultSet.Load(reader, sql);
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, List<string> names,
            IList<SqlParam> paramList, int timeoutSeconds)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn, tx);
            if (timeoutSeconds > 0) cmd.CommandTimeout = timeoutSeconds;
            foreach (string name in names)
            {
                SqlParam p = paramList == null ? null : paramList.FirstOrDefault(x => x != null && x.Name != null
                    && string.Equals(x.Name.TrimStart('@', ':'), name, StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new ArgumentException("No value for the parameter @" + name);
                cmd.Parameters.Add(ToNpgsql(p.Value));
            }
            return cmd;
        }

        /// <summary>A fresh parameter per command. Scalars go as text of unknown type, so that PostgreSQL converts them
        /// to the type of the column they meet (as the platform converts them to the column type); arrays are typed.</summary>
        private static NpgsqlParameter ToNpgsql(object value)
        {
            if (value == null || value is DBNull) return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = DBNull.Value };
            if (value is byte[]) return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Bytea, Value = value };
            if (!(value is string) && value is System.Collections.IEnumerable)
            {
                List<string> items = ((System.Collections.IEnumerable)value).Cast<object>().Select(ValueConvert.ToText).ToList();
                long n;
                if (items.Count > 0 && items.All(s => long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)))
                    return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint, Value = items.Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToArray() };
                return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text, Value = items.ToArray() };
            }
            return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = ValueConvert.ToText(value) };
        }
    }

    public static partial class DBReaderUtils
    {
        public static int GetInt(IDataReader reader, string name) { return GetValue<int>(reader, name); }

        public static string GetString(IDataReader reader, string name)
        {
            object v = reader[name];
            return v is DBNull ? null : ValueConvert.To<string>(v);
        }

        public static T GetValue<T>(IDataReader reader, string name)
        {
            object v = reader[name];
            return v is DBNull ? default(T) : ValueConvert.To<T>(v);
        }
    }

    /// <summary>A transaction scope over System.Transactions: the connections opened inside enlist in it.</summary>
    public partial class KDTransactionScope : IDisposable
    {
        private readonly TransactionScope scope;
        public KDTransactionScope(TransactionScopeOption option) { scope = new TransactionScope(option); }
        public void Complete() { scope.Complete(); }
        public void Dispose()
        {
            try { scope.Dispose(); }
            catch (TransactionException ex) { throw new KDException("DB", "The transaction failed: " + ex.Message, ex); }
        }
    }

    /// <summary>A database session: the session tables created inside are dropped at its end.</summary>
    public partial class SessionScope : IDisposable
    {
        [ThreadStatic] private static SessionScope current;
        private readonly SessionScope outer;
        private readonly List<KeyValuePair<Context, string>> tables = new List<KeyValuePair<Context, string>>();

        public SessionScope() { outer = current; current = this; }

        internal static void Register(Context ctx, string table)
        {
            if (current != null) current.tables.Add(new KeyValuePair<Context, string>(ctx, table));
        }

        internal static void Unregister(string table)
        {
            for (SessionScope s = current; s != null; s = s.outer) s.tables.RemoveAll(t => t.Value == table);
        }

        public void Dispose()
        {
            current = outer;
            foreach (KeyValuePair<Context, string> t in tables.ToList())
            {
                try { DBUtils.DropSessionTemplateTable(t.Key, t.Value); } catch (KDException) { }
            }
        }
    }
}
