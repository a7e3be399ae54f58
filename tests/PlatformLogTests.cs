/*
 * Tests the plug-in, web API, schedule and layout log writers, the cleanup service, the log
 * board's daily job and its four queries, and the SQL timing helper. Every test in the class
 * shares one DbFixture context, so the constructor empties the tables the tests touch in both the
 * business and the log database and resets LogConfig and IsPublicCloud before each test. Writers
 * are checked by aggregating the stored rows into one string, and the Error records in
 * Records.Logs are counted before and after a call to tell whether an input was refused with an
 * error or ignored quietly. Board tests seed operation logs or board rows directly and compare the
 * board rows as formatted strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.App.LogService.LogPlatform;
using Kingdee.BOS.App.LogService.OperateLogBoard;
using Kingdee.BOS.BusinessEntity.OperateLogBoard;
using Kingdee.BOS.LogPlatform;
using Kingdee.BOS.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.App.LogService.Tests
{
    /// <summary>Platform logs, their cleanup, the log board and SQL timings (issue 5).</summary>
    public class PlatformLogTests : IClassFixture<DbFixture>
    {
        private readonly DbFixture db;
        private readonly Context ctx;

        public PlatformLogTests(DbFixture db)
        {
            this.db = db;
            // The fixture's context, shared by all tests in the class, unlike LogTests, which
            // makes new databases per test.
            ctx = db.Ctx;
            // Tables in the business database that the tests write or count.
            foreach (string t in new[] { "T_BAS_LAYOUTLOG", "T_BAS_LOGBOARDDAY", "T_BAS_OPERATELOG", "T_BAS_OPERATELOG_S",
                "T_BAS_OPERATELOGBK", "T_BAS_OPERATELOGBK_S", "T_BAS_SQLTIMECOST", "T_BAS_SCHEDULETYPE_L" })
                db.Exec(ctx, "DELETE FROM " + t);
            // Tables in the log database that the writers and the cleanup use.
            foreach (string t in new[] { "T_BAS_PLUGINLOG", "T_BAS_WEBAPILOG", "T_BAS_SCHEDULELOG" })
                db.Exec(ctx.LogDBContext, "DELETE FROM " + t);
            // An empty LogConfig before each test, so keep days and keep flags are set only by the
            // test that needs them.
            Settings.Set("LogConfig", new JObject());
            Settings.Set("IsPublicCloud", false);
        }

        /// <summary>
        /// string_agg over no rows is NULL, which Scalar and Convert turn into an empty string.
        /// </summary>
        private string Rows(Context c, string sql) { return Convert.ToString(db.Scalar(c, sql)); }

        private int Count(Context c, string table, string where = "1=1")
        {
            return Convert.ToInt32(db.Scalar(c, "SELECT COUNT(*) FROM " + table + " WHERE " + where));
        }

        /// <summary>
        /// A quoted local-time literal to the second, e.g. '2026-03-04 05:06:07'.
        /// </summary>
        private static string Ts(DateTime t) { return "'" + t.ToString("yyyy-MM-dd HH:mm:ss") + "'"; }

        private static int ErrorCount() { return Records.Logs.Count(r => r.Level == "Error"); }

        // ---- the log writers (IAsyncService.Excute), one object and a List

        [Fact]
        public void PlugInLogIsWrittenToTheLogDatabaseOneAndAList()
        {
            var t = new DateTime(2026, 3, 4, 5, 6, 7);
            new PlugInLogService().Excute(ctx, new PlugInLogObject { CreatorName = "ann", CreateTime = t, ObjectTypeId = "BD_A",
                ClassName = "P.C", MethodName = "M", Parameter = "p", Content = "one" });
            new PlugInLogService().Excute(ctx, new List<PlugInLogObject>
            {
                new PlugInLogObject { CreatorName = "bob", CreateTime = t, ObjectTypeId = "BD_B", Content = "two" },
                new PlugInLogObject { CreatorName = "bob", CreateTime = t, ObjectTypeId = "BD_B", Content = "three" },
            });

            // Ordered by creator, then content, so "three" comes before "two"; missing class,
            // method and parameter are NULL and show as '-'.
            Assert.Equal("ann|BD_A|P.C|M|p|one;bob|BD_B|-|-|-|three;bob|BD_B|-|-|-|two", Rows(ctx.LogDBContext,
                "SELECT string_agg(concat_ws('|', FCREATORNAME, FOBJECTTYPEID, coalesce(FCLASSNAME,'-'), coalesce(FMETHODNAME,'-'), " +
                "coalesce(FPARAMETER,'-'), FCONTENT), ';' ORDER BY FCREATORNAME, FCONTENT) FROM T_BAS_PLUGINLOG"));
            // Every row gets a 32-character FID and keeps the given create time.
            Assert.Equal(3, Count(ctx.LogDBContext, "T_BAS_PLUGINLOG", "length(FID) = 32 AND FCREATETIME = " + Ts(t)));
            // Nothing is written to the business database.
            Assert.Equal(0, Count(ctx, "T_BAS_PLUGINLOG"));
        }

        [Fact]
        public void WebApiLogFillsTheNamesAndTheIpMacPrefix()
        {
            Settings.Set("SubSystemNames.SS1", new JObject { ["2052"] = "子系统一" });
            Settings.Set("ObjectTypeNames.BD_Cust", new JObject { ["2052"] = "客户", ["1033"] = "Customer" });
            // A new context, so the client info set here stays off the shared one.
            Context c = db.NewContext(true);
            c.ClientInfo = new ClientInfo { IsDefaultInfo = false, IpAddress = "127.0.0.1", MacAddress = "AA-BB" };
            var begin = new DateTime(2026, 3, 4, 10, 0, 0);
            var one = new WebApiLogObject { CreatorId = 7, CreatorName = "ann", BeginTime = begin, EndTime = begin.AddMilliseconds(1250),
                SubSystemId = "SS1", ObjectTypeId = "BD_Cust", OperationName = "Save", RunResult = true, TrackCode = "t1",
                Type = WebApiLogType.Log, Message = "hello" };
            new WebApiLogService().Excute(c, one);
            new WebApiLogService().Excute(c, new List<WebApiLogObject>
            {
                new WebApiLogObject { BeginTime = begin, EndTime = begin, ObjectTypeId = "BD_None", TrackCode = "t2",
                    Type = WebApiLogType.Warm, Message = "m2" },
                new WebApiLogObject { BeginTime = begin, EndTime = begin, ObjectTypeId = "BD_Cust", ObjectTypeName = "given",
                    TrackCode = "t3", Type = WebApiLogType.Error, Message = "m3" },
            });

            // The subsystem name is filled into the passed object itself, from the 2052 entry.
            Assert.Equal("子系统一", one.SubSystemName);
            // Only the first row is expected to have the ip/mac prefix in its content; concat_ws
            // skips NULLs, so the ' ' stored for BD_None and the '' from coalesce show that an
            // unknown type name is stored as a space and an operation name left out is NULL, while
            // a given ObjectTypeName is kept as is.
            Assert.Equal("7|1250|客户|Save|True|Log|ip【127.0.0.1】　mac【AA-BB】" + Environment.NewLine + "hello;0|0| ||False|Warm|m2;0|0|given||False|Error|m3",
                Rows(c.LogDBContext, "SELECT string_agg(concat_ws('|', FCREATORID, FCOSTTIME::float8, FOBJECTTYPENAME, coalesce(FOPERATENAME,''), " +
                "FRUNRESULT, FTYPE, FCONTENT), ';' ORDER BY FTRACKCODE) FROM T_BAS_WEBAPILOG"));
        }

        [Fact]
        public void ScheduleLogLooksUpTheTaskNameInTheBusinessDatabase()
        {
            // Task names live in the business database even though schedule logs go to the log
            // database.
            db.Exec(ctx, "INSERT INTO T_BAS_SCHEDULETYPE_L (FSCHEDULETYPEID, FLOCALEID, FNAME) VALUES ('TASK1', 2052, '清理任务'), ('TASK1', 1033, 'Clean')");
            var begin = new DateTime(2026, 3, 4, 10, 0, 0);
            new ScheduleLogService().Excute(ctx, new ScheduleLogObject { CreatorId = 3, BeginTime = begin, EndTime = begin.AddSeconds(2.5),
                TaskId = "TASK1", Type = ScheduleLogType.TaskRun, RunResult = true, TrackCode = "a", Message = "ran" });
            new ScheduleLogService().Excute(ctx, new List<ScheduleLogObject>
            {
                new ScheduleLogObject { BeginTime = begin, EndTime = begin, TaskId = "TASK_UNKNOWN", Type = ScheduleLogType.Monitor, TrackCode = "b" },
                new ScheduleLogObject { BeginTime = begin, EndTime = begin, TaskId = "TASK1", TaskName = "mine", Type = ScheduleLogType.Error, TrackCode = "c" },
            });

            // Cost is EndTime minus BeginTime in milliseconds (2.5 s gives 2500); an unknown task
            // gets ' ' as its name, a given TaskName is kept, and the default creator is 0 with
            // run result False.
            Assert.Equal("3|2500|TASK1|清理任务|True|TaskRun|ran;0|0|TASK_UNKNOWN| |False|Monitor|;0|0|TASK1|mine|False|Error|",
                Rows(ctx.LogDBContext, "SELECT string_agg(concat_ws('|', FCREATORID, FCOSTTIME::float8, FSCHEDULETYPEID, FSCHEDULETYPENAME, " +
                "FRUNRESULT, FTYPE, coalesce(FCONTENT,'')), ';' ORDER BY FTRACKCODE) FROM T_BAS_SCHEDULELOG"));
        }

        [Fact]
        public void LayoutLogIsWrittenToTheBusinessDatabaseAndAListIsRefused()
        {
            // A context without a log database, since layout logs go to the business database.
            Context c = db.NewContext(false);
            int errors = ErrorCount();
            new LayoutLogService().Excute(c, new LayoutLogObject { ModifierId = 9, ModificationTime = new DateTime(2026, 1, 2),
                ObjectTypeId = "BD_A", OperationType = "Save", IsRead = true, LayoutInfo = "{}" });
            new LayoutLogService().Excute(c, new List<LayoutLogObject> { new LayoutLogObject { ObjectTypeId = "BD_LIST" } });

            // Fields left out of the object are stored as empty strings and not as NULL, because
            // concat_ws would drop NULLs and the string still has eight fields; FISREAD shows as
            // PostgreSQL's 't'.
            Assert.Equal("9|BD_A||Save||t|{}|", Rows(c, "SELECT string_agg(concat_ws('|', FMODIFIERID, FOBJECTTYPEID, FOPERATIONOBJECTKEY, " +
                "FOPERATIONTYPE, FCLIENTTYPE, FISREAD, FLAYOUTINFO, FLAYOUTID), ';') FROM T_BAS_LAYOUTLOG"));
            // The list adds no row and exactly one Error record, which names the refused object's
            // type.
            Assert.Equal(errors + 1, ErrorCount());
            Assert.Contains("BD_LIST", Records.Logs.Last(r => r.Level == "Error").Message);
        }

        public static IEnumerable<object[]> WrongArguments()
        {
            // Null, a JObject, an array and a list of another log type.
            yield return new object[] { null };
            yield return new object[] { JObject.FromObject(new PlugInLogObject { Content = "json" }) };
            yield return new object[] { new[] { new PlugInLogObject { Content = "array" } } };
            yield return new object[] { new List<WebApiLogObject> { new WebApiLogObject { Message = "other list" } } };
        }

        [Theory]
        [MemberData(nameof(WrongArguments))]
        public void AWrongOrNullArgumentIsIgnored(object arg)
        {
            int errors = ErrorCount();
            new PlugInLogService().Excute(ctx, arg);
            // A context with no log database must also be skipped without an error.
            new PlugInLogService().Excute(db.NewContext(false), new PlugInLogObject { Content = "no log database" });
            Assert.Equal(0, Count(ctx.LogDBContext, "T_BAS_PLUGINLOG"));
            Assert.Equal(errors, ErrorCount());
        }

        // ---- the cleanup

        private void SeedForCleanup(DateTime at, string mark)
        {
            // One layout and one plug-in row plus one web API row per type and one schedule row
            // per type, all at the given time and marked in the content or type id, nine rows in
            // the log database per call.
            db.Exec(ctx, $"INSERT INTO T_BAS_LAYOUTLOG (FID, FMODIFICATIONTIME, FOBJECTTYPEID) VALUES ('{Guid.NewGuid()}', {Ts(at)}, '{mark}')");
            db.Exec(ctx.LogDBContext, $"INSERT INTO T_BAS_PLUGINLOG (FID, FCREATETIME, FCONTENT) VALUES ('{Guid.NewGuid()}', {Ts(at)}, '{mark}')");
            foreach (string type in new[] { "Success", "Warm", "Info", "Error", "Log" })
                db.Exec(ctx.LogDBContext, $"INSERT INTO T_BAS_WEBAPILOG (FID, FBEGINTIME, FTYPE, FCONTENT) VALUES ('{Guid.NewGuid()}', {Ts(at)}, '{type}', '{mark}')");
            foreach (string type in new[] { "TaskRun", "TaskEnd", "Error", "Monitor" })
                db.Exec(ctx.LogDBContext, $"INSERT INTO T_BAS_SCHEDULELOG (FID, FBEGINTIME, FTYPE, FCONTENT) VALUES ('{Guid.NewGuid()}', {Ts(at)}, '{type}', '{mark}')");
        }

        /// <summary>
        /// The remaining values of a column, sorted and comma-joined, or an empty string if none
        /// remain.
        /// </summary>
        private string Left(Context c, string table, string column)
        {
            return Rows(c, $"SELECT string_agg({column}, ',' ORDER BY {column}) FROM {table}");
        }

        [Fact]
        public void LogClearServiceDeletesRowsOlderThanTheKeepDays()
        {
            foreach (string k in new[] { "Layout", "PlugIn", "WebApi", "Schedule" }) Settings.Set("LogConfig." + k + "LogKeepDays", 10);
            // Old rows sit three days before the cutoff and new rows one day after it.
            DateTime cutoff = DateTime.Now.Date.AddDays(-10);
            SeedForCleanup(cutoff.AddDays(-3), "old");
            SeedForCleanup(cutoff.AddDays(1), "new");

            new LogClearService().Run(ctx, null);

            Assert.Equal("new", Left(ctx, "T_BAS_LAYOUTLOG", "FOBJECTTYPEID"));
            Assert.Equal("new", Left(ctx.LogDBContext, "T_BAS_PLUGINLOG", "FCONTENT"));
            // Of the old web API rows only the Log type survives.
            Assert.Equal("Log", Left(ctx.LogDBContext, "(SELECT FTYPE FROM T_BAS_WEBAPILOG WHERE FCONTENT = 'old') t", "FTYPE"));
            Assert.Equal(0, Count(ctx.LogDBContext, "T_BAS_SCHEDULELOG", "FCONTENT = 'old'"));
            // All 5 web API and 4 schedule rows marked "new" are kept.
            Assert.Equal(9, Count(ctx.LogDBContext, "T_BAS_WEBAPILOG", "FCONTENT = 'new'") + Count(ctx.LogDBContext, "T_BAS_SCHEDULELOG", "FCONTENT = 'new'"));
            // The web API record counts the 4 old rows it removed, the five types less Log.
            Assert.Contains(Records.Logs, r => r.Category == "WebAPI日志清理完毕" && r.Message == "本次清理4条日志");
        }

        [Fact]
        public void CleanupCutoffIsInclusiveAndKeepsTheChosenTypes()
        {
            foreach (string k in new[] { "Layout", "PlugIn", "WebApi", "Schedule" }) Settings.Set("LogConfig." + k + "LogKeepDays", 5);
            // These two flags keep the web API Error rows and the schedule Monitor rows that are
            // past the cutoff.
            Settings.Set("LogConfig.KeepWebApiErrorLog", true);
            Settings.Set("LogConfig.KeepScheduleMonitorLog", true);
            DateTime cutoff = DateTime.Now.Date.AddDays(-5);
            // Rows exactly at the cutoff and one second after it show that the cutoff itself is
            // deleted.
            SeedForCleanup(cutoff, "at");
            SeedForCleanup(cutoff.AddSeconds(1), "after");

            new LogClearService().Run(ctx, null);

            // P2: the layout row at the cutoff is counted and deleted, as in the other three tables.
            Assert.Equal("after", Left(ctx, "T_BAS_LAYOUTLOG", "FOBJECTTYPEID"));
            Assert.Contains(Records.Logs, r => r.Category == "业务对象布局日志清理完毕" && r.Message == "本次清理1条日志");
            Assert.Equal("after", Left(ctx.LogDBContext, "T_BAS_PLUGINLOG", "FCONTENT"));
            // Error is kept by the flag and Log, as in the other cleanup test, is not removed.
            Assert.Equal("Error,Log", Left(ctx.LogDBContext, "(SELECT FTYPE FROM T_BAS_WEBAPILOG WHERE FCONTENT = 'at') t", "FTYPE"));
            Assert.Equal("Monitor", Left(ctx.LogDBContext, "(SELECT FTYPE FROM T_BAS_SCHEDULELOG WHERE FCONTENT = 'at') t", "FTYPE"));
            Assert.Equal(9, Count(ctx.LogDBContext, "T_BAS_WEBAPILOG", "FCONTENT = 'after'") + Count(ctx.LogDBContext, "T_BAS_SCHEDULELOG", "FCONTENT = 'after'"));
        }

        // ---- the log board: its daily job and its queries

        private void SeedOperateLog(string table, string fid, DateTime at, string type, string op, double? time)
        {
            // A main row, and a sub row with the timing only when one is given; null leaves the
            // main row without a sub row.
            db.Exec(ctx, $"INSERT INTO {table} (FID, FDATETIME, FOBJECTTYPEID, FOPERATENAME) VALUES ('{fid}', {Ts(at)}, '{type}', '{op}')");
            if (time != null) db.Exec(ctx, $"INSERT INTO {table}_S (FID, FTIMECONSUMING) VALUES ('{fid}', {time})");
        }

        private void SeedBoard(long id, string type, string op, DateTime day, int n, decimal avg, decimal sum)
        {
            // FID is 900000 plus id, e.g. 900001 for id 1.
            db.Exec(ctx, "INSERT INTO T_BAS_LOGBOARDDAY (FID, FOBJECTTYPEID, FOPERATENAME, FDATETIME, FNUMOFTIMES, FAVGTIMECONSUMED, FSUMTIMECONSUMED) " +
                $"VALUES ({900000 + id}, '{type}', '{op}', {Ts(day)}, {n}, {avg}, {sum})");
        }

        private string Board(string where = "1=1")
        {
            // One "MM-DD HH24:MI/type/operation/count/sum/average" entry per board row, ordered by
            // day, type and operation.
            return Rows(ctx, "SELECT string_agg(concat_ws('/', to_char(FDATETIME, 'MM-DD HH24:MI'), FOBJECTTYPEID, FOPERATENAME, FNUMOFTIMES, " +
                "FSUMTIMECONSUMED::float8, FAVGTIMECONSUMED::float8), ';' ORDER BY FDATETIME, FOBJECTTYPEID, FOPERATENAME) FROM T_BAS_LOGBOARDDAY WHERE " + where);
        }

        [Fact]
        public void LogBoardScheduleBuildsYesterdayAndBackfillsFromTheBackupTables()
        {
            DateTime y = DateTime.Now.Date.AddDays(-1);
            SeedOperateLog("T_BAS_OPERATELOG", "a1", y.AddHours(1), "BD_A", "Save", 10);
            SeedOperateLog("T_BAS_OPERATELOG", "a2", y.AddHours(23), "BD_A", "Save", 20);
            // A Save at midnight with no sub row still counts, so yesterday's BD_A Save is 3 runs,
            // sum 10+20=30 and average 30/3=10.
            SeedOperateLog("T_BAS_OPERATELOG", "a3", y, "BD_A", "Save", null);
            SeedOperateLog("T_BAS_OPERATELOG", "a4", y.AddHours(2), "BD_A", "Delete", 4);
            SeedOperateLog("T_BAS_OPERATELOG", "b1", y.AddHours(3), "BD_B", "Save", 7);
            // At today's midnight, so it is not part of yesterday.
            SeedOperateLog("T_BAS_OPERATELOG", "t1", y.AddDays(1), "BD_A", "Save", 1000);
            // A backup-table row from the day before yesterday, picked up by the backfill.
            SeedOperateLog("T_BAS_OPERATELOGBK", "k1", y.AddDays(-1).AddHours(5), "BD_A", "Save", 6);

            new LogBoardScheduleService().Run(ctx, null);
            // A second run must leave the same board, with no duplicate day rows.
            new LogBoardScheduleService().Run(ctx, null);

            string d = y.ToString("MM-dd 00:00"), d1 = y.AddDays(-1).ToString("MM-dd 00:00");
            Assert.Equal($"{d1}/BD_A/Save/1/6/6;{d}/BD_A/Delete/1/4/4;{d}/BD_A/Save/3/30/10;{d}/BD_B/Save/1/7/7", Board());
        }

        [Fact]
        public void LogBoardPurgesTheDayPastTheYearAndKeepsTheDaysWithin()
        {
            // P1: the purge takes the day that the backfill no longer builds (Now-365), not the one it still builds.
            DateTime today = DateTime.Now.Date;
            // Day -365 already has a board row and a live log; afterwards neither its old row nor
            // a rebuilt one may remain.
            SeedBoard(1, "BD_A", "Save", today.AddDays(-365), 1, 1, 1);
            SeedBoard(2, "BD_A", "Save", today.AddDays(-364), 1, 2, 2);
            SeedOperateLog("T_BAS_OPERATELOG", "o1", today.AddDays(-365).AddHours(1), "BD_A", "Save", 5);

            new LogBoardScheduleService().Run(ctx, null);

            Assert.Equal(today.AddDays(-364).ToString("MM-dd 00:00") + "/BD_A/Save/1/2/2", Board());
        }

        [Fact]
        public void LogBoardBuildsYesterdayAlsoWhenTheBackupHasMovedItsRows()
        {
            // P3: after the nightly backup, yesterday's rows are in the backup tables; the backfill never comes back to it.
            // A day split between the live and the backup tables gets one row per type and operation, yesterday and backfilled.
            DateTime y = DateTime.Now.Date.AddDays(-1), b = y.AddDays(-6);
            // A board row for another type five days before yesterday.
            SeedBoard(1, "BD_X", "Save", y.AddDays(-5), 1, 1, 1);
            SeedOperateLog("T_BAS_OPERATELOGBK", "k1", y.AddHours(1), "BD_A", "Save", 4);
            SeedOperateLog("T_BAS_OPERATELOGBK", "k2", y.AddHours(2), "BD_A", "Save", 6);
            SeedOperateLog("T_BAS_OPERATELOG", "a1", y.AddHours(3), "BD_A", "Save", 20);
            SeedOperateLog("T_BAS_OPERATELOGBK", "k3", b.AddHours(1), "BD_A", "Save", 50);
            SeedOperateLog("T_BAS_OPERATELOG", "a2", b.AddHours(2), "BD_A", "Save", 100);
            SeedOperateLog("T_BAS_OPERATELOG", "a3", b.AddHours(3), "BD_A", "Save", 300);

            new LogBoardScheduleService().Run(ctx, null);

            // Both days merge the backup and live rows: yesterday 4+6+20=30 over 3 gives 10, and
            // day b gives 50+100+300=450 over 3, that is 150.
            Assert.Equal($"{b:MM-dd 00:00}/BD_A/Save/3/450/150;{y:MM-dd 00:00}/BD_A/Save/3/30/10", Board("FOBJECTTYPEID = 'BD_A'"));
            var trend = new LogBoardService().GetObjOpTimeTrend(ctx, new ObjOperatesAvgTimePara { ObjectTypeId = "BD_A", BeginTime = y, EndTime = y,
                OperateNames = new List<string> { "Save" } });
            // The trend for yesterday reads the built row's average of 10.
            Assert.Equal(10m, trend.OperatesDateAvgTimes.Single().OperateAvgTimes.Single().AvgTimeConsumed);
        }

        [Fact]
        public void LogBoardServiceAnswersTheFourQueries()
        {
            DateTime d1 = new DateTime(2026, 1, 10), d2 = d1.AddDays(1), c1 = new DateTime(2025, 12, 10);
            SeedBoard(1, "BD_A", "Save", d1, 2, 10, 20);
            SeedBoard(2, "BD_A", "Save", d2, 98, 2, 196);
            SeedBoard(3, "BD_A", "Delete", d1, 1, 5, 5);
            SeedBoard(4, "BD_A", "Save", c1, 4, 3, 12);
            SeedBoard(5, "BD_B", "Audit", d1, 10, 50, 500);
            var service = new LogBoardService();

            // BD_A's Save over d1..d2 is the mean of the daily averages, (10+2)/2=6, against 3 for
            // c1; Delete has no comparison data and BD_A has no Audit, so those are 0.
            var comp = service.GetObjOpTimeComp(ctx, new ObjOperatesCompPara { ObjectTypeId = "BD_A", BeginTime = d1, EndTime = d2,
                CompareBeginTime = c1, CompareEndTime = c1, OperateNames = new List<string> { "Save", "Delete", "Audit" } });
            Assert.Equal("Save 6 3;Delete 5 0;Audit 0 0", string.Join(";", comp.OperateCompareTimes.Select(
                x => $"{x.OperateName} {x.AvgTimeConsumed:0.##} {x.CompareAvgTimeConsumed:0.##}")));

            // The trend runs to one day past d2 and gives one entry per day for each name, with 0
            // on days without a row.
            var trend = service.GetObjOpTimeTrend(ctx, new ObjOperatesAvgTimePara { ObjectTypeId = "BD_A", BeginTime = d1, EndTime = d2.AddDays(1),
                OperateNames = new List<string> { "Save", "Delete" } });
            Assert.Equal("10 Save 10,Delete 5;11 Save 2,Delete 0;12 Save 0,Delete 0", string.Join(";", trend.OperatesDateAvgTimes.Select(
                day => day.SpeciDate.Day + " " + string.Join(",", day.OperateAvgTimes.Select(x => $"{x.OperateName} {x.AvgTimeConsumed:0.##}")))));

            // Top across all types over d1..d2: Audit 50, then Delete 5; BD_A Save merges to
            // 216/100 = 2.16 and misses the top 2.
            var top = service.GetObjOpTimeTop(ctx, new ObjOperatesAvgTimeTopPara { BeginTime = d1, EndTime = d2, TopNum = 2 });
            Assert.Equal("1 BD_B Audit 10 50;2 BD_A Delete 1 5", string.Join(";", top.Select(
                x => $"{x.Rank} {x.ObjectTypeId} {x.OperateName} {x.NumOfTimes} {x.AvgTimeConsumed:0.##}")));

            // Distinct operation names on the board.
            Assert.Equal("Audit,Delete,Save", string.Join(",", service.GetOperationList(ctx).OrderBy(x => x)));
        }

        [Fact]
        public void TopNMergesTheDaysPerTypeAndOperationAndRanksByAverageTime()
        {
            DateTime d1 = new DateTime(2026, 2, 1), d2 = d1.AddDays(1);
            SeedBoard(1, "BD_A", "Save", d1, 4, 5, 20);
            SeedBoard(2, "BD_A", "Save", d2, 6, 6.667m, 40);
            SeedBoard(3, "BD_B", "Save", d1, 1, 5.5m, 5.5m);
            SeedBoard(4, "BD_C", "Save", d2, 2, 1, 2);
            // A blank object type with average 99 would rank first if counted, and BD_D falls one
            // day past the range.
            SeedBoard(5, " ", "Save", d1, 1, 99, 99);
            SeedBoard(6, "BD_D", "Save", d2.AddDays(1), 1, 99, 99);

            var top = new LogBoardService().GetObjOpTimeTop(ctx, new ObjOperatesAvgTimeTopPara { BeginTime = d1, EndTime = d2, TopNum = 2 });

            // BD_A's days (5 and 6.667) merge to 60 / 10 = 6, which ranks it above BD_B's 5.5.
            Assert.Equal("1 BD_A Save 10 60 6;2 BD_B Save 1 5.5 5.5", string.Join(";", top.Select(
                x => $"{x.Rank} {x.ObjectTypeId} {x.OperateName} {x.NumOfTimes} {x.SumTimeConsumed:0.##} {x.AvgTimeConsumed:0.##}")));
        }

        // ---- SQL timings

        [Fact]
        public void SqlTimingsAreWrittenOnceMoreThanTheThresholdAreQueued()
        {
            var helper = new LogSqlHelper();
            // One hundred calls, each passing the SQL text and its cost as a string, stay queued
            // without a write.
            for (int i = 1; i <= 100; i++) helper.Persistence(ctx, new[] { "SELECT " + i, i.ToString() });
            Assert.Equal(0, Count(ctx, "T_BAS_SQLTIMECOST"));

            // The 101st call crosses the threshold and all 101 entries are written.
            helper.Persistence(ctx, new[] { "SELECT 101", "101" });

            // The write completes asynchronously, so the test polls up to 50 times 100 ms.
            for (int i = 0; i < 50 && Count(ctx, "T_BAS_SQLTIMECOST") < 101; i++) System.Threading.Thread.Sleep(100);
            // Costs 1 to 101 sum to 101*102/2 = 5151; each row keeps its own text, a 36-character
            // id and a time within the last minute.
            Assert.Equal("101|5151|101", Rows(ctx, "SELECT concat_ws('|', COUNT(*), SUM(FTIMECOST), COUNT(DISTINCT FID)) FROM T_BAS_SQLTIMECOST " +
                "WHERE FSQL = 'SELECT ' || FTIMECOST AND length(FID) = 36 AND FEXCUTETIME > now() - interval '1 minute'"));
        }

        [Fact]
        public void SqlTimingsAreNotKeptOnPublicCloud()
        {
            Settings.Set("IsPublicCloud", true);
            // A threshold of 0 would make any queued entry be written at once, so an empty list
            // and table show that on public cloud nothing is queued.
            var helper = new LogSqlHelper { threshold = 0 };
            helper.Persistence(ctx, new[] { "SELECT 1", "1" });
            Assert.Empty(helper.sqlComsumLst);
            Assert.Equal(0, Count(ctx, "T_BAS_SQLTIMECOST"));
        }
    }
}
