/*
 * Tests the scheduled statistics jobs and the OSS log upload against the database that DbFixture
 * provides. Each test seeds tables with plain SQL inserts. It then runs a job, either in process
 * through Run(ctx, Schedule) or, for UserOnlineStatisticsJob, in a separate mono host process
 * whose TZ sets the hour it sees. Results are read back as single strings built by string_agg
 * queries, or as JSON files in the upload folder. Dates are taken relative to Today, Month (the
 * first of this month) and Pre (the first of last month), so the expectations hold on any run day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.App.LogService.Tests
{
    /// <summary>The scheduled statistics (LocalDataStatisticsJob, UserOnlineStatisticsJob) and the OSS log upload.</summary>
    public class StatisticsTests : IClassFixture<DbFixture>
    {
        /// <summary>
        /// Tables that the constructor empties before each test. xUnit builds a new instance per
        /// test, so every test starts from empty tables, and rows left behind by one test cannot
        /// leak into the next.
        /// </summary>
        private static readonly string[] Tables = { "T_BAS_USERLOGINSTATISTICS", "T_BAS_USERLOGINTOP", "T_BAS_USERLOGINMONTH",
            "T_BAS_OPERATELOG", "T_BAS_OPERATELOGBK", "T_BAS_OPERATIVETRACK", "T_BAS_OPERATIVETRACKMONTH", "T_BAS_STCUSERPROCESS",
            "T_WF_PROCINST", "T_WF_ASSIGN", "T_WF_APPROVALASSIGN", "T_WF_APPROVALITEM", "T_WF_PROCINSTHIS", "T_WF_ASSIGNHIS",
            "T_WF_APPROVALASSIGNHIS", "T_WF_APPROVALITEMHIS", "T_META_OBJECTTYPE", "T_BAS_USERUSEDMODULES", "T_SEC_USER",
            "T_BAS_USERONLINEDETAIL", "T_BAS_OSSTABLEROWSLOG", "T_SEC_USERGROUP_L", "T_ORG_ORGANIZATIONS_L", "T_SEC_USERORG",
            "T_SEC_USERROLEMAP", "T_SEC_ROLE_L", "T_SEC_USERPASSPORT", "T_BAS_USERPARAMETER" };

        private readonly DbFixture fx;
        private readonly Context ctx;
        private readonly string ossFolder;
        /// <summary>
        /// Month is Today.AddDays(1 - Today.Day): on the 17th that is AddDays(-16), the 1st. Pre is
        /// one month earlier, the first of last month.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today, Month = Today.AddDays(1 - Today.Day), Pre = Month.AddMonths(-1);

        public StatisticsTests(DbFixture fx)
        {
            this.fx = fx;
            ctx = fx.Ctx;
            foreach (string t in Tables) Exec("delete from " + t);
            // A fresh folder name per test means Uploads sees only the files written by this
            // test's job.
            ossFolder = Path.Combine(Path.GetTempPath(), "stats-oss-" + Guid.NewGuid().ToString("N"));
            // Settings is global, and one test switches the upload off, so the constructor turns
            // it back on for every test.
            Settings.Set("OSSLog.Folder", ossFolder);
            Settings.Set("OSSLog.IsOpen", true);
        }

        private void Exec(string sql) { fx.Exec(ctx, sql); }
        /// <summary>
        /// Gives null both for no row and for SQL NULL. Several assertions rely on that, since
        /// string_agg over no rows is NULL.
        /// </summary>
        private string Text(string sql) { object o = fx.Scalar(ctx, sql); return o == null || o is DBNull ? null : o.ToString(); }
        /// <summary>
        /// Builds a quoted SQL timestamp literal to the second.
        /// </summary>
        private static string Ts(DateTime d) { return "'" + d.ToString("yyyy-MM-dd HH:mm:ss") + "'"; }
        /// <summary>
        /// Uses minute precision to match the to_char 'YYYY-MM-DD HH24:MI' format in the queries.
        /// </summary>
        private static string Day(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm"); }
        /// <summary>
        /// Passing today's two-digit day makes today the month-start day, so the job's monthly
        /// tasks run.
        /// </summary>
        private static Schedule MonthStart(string dd) { return new Schedule { ParameterFormId = "MonthStart:" + dd }; }

        private void Login(int fid, long user, DateTime login, DateTime? logoff, int org = 1)
        {
            Exec(string.Format("insert into T_BAS_USERLOGINSTATISTICS(FID,FUSERID,FLOGINTIME,FLOGOFFTIME,FORGID,FIP) values({0},{1},{2},{3},{4},'10.0.0.{0}')",
                fid, user, Ts(login), logoff == null ? "null" : Ts(logoff.Value), org));
        }

        private void OperateLog(string table, long user, string form, DateTime at)
        {
            Exec(string.Format("insert into {0}(FID,FUSERID,FOBJECTTYPEID,FDATETIME) values('{1}',{2},'{3}',{4})", table, Guid.NewGuid(), user, form, Ts(at)));
        }

        /// <summary>
        /// Records.Logs is indexed from its count before the run, so only Error entries written
        /// during this run are returned.
        /// </summary>
        private List<LogRecord> ErrorsDuring(Action run)
        {
            int before = Records.Logs.Count;
            run();
            return Records.Logs.Skip(before).Where(r => r.Level == "Error").ToList();
        }

        /// <summary>
        /// Files are ordered by ordinal name, which fixes which upload counts as first and the
        /// order of batches. A missing folder means nothing was written.
        /// </summary>
        private List<JObject> Uploads()
        {
            if (!Directory.Exists(ossFolder)) return new List<JObject>();
            return Directory.GetFiles(ossFolder).OrderBy(f => f, StringComparer.Ordinal).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
        }

        // ---- LocalDataStatisticsJob, one test per task, through the job as the scheduler calls it ----

        [Fact]
        public void UserLoginStatisticsWritesLastMonthsReportOnTheMonthStartDay()
        {
            // Expected row for user 11: three login days (d2, d5 and last month's last day, with
            // d3 02:00 counted into d2). The earliest time is 07:30, because by the 06:00 clock
            // 07:30 is 1.5 hours in, ahead of 09:00 (3), 02:00 (20), 23:00 (17) and 05:00 (23).
            // User 12 has nothing in the window, so it gets no row.
            DateTime d2 = Pre.AddDays(2), d3 = Pre.AddDays(3), d5 = Pre.AddDays(5);
            Login(1, 11, d2.AddHours(9), d2.AddHours(10).AddMinutes(1));          // 61 minutes
            Login(2, 11, d2.AddHours(23), d2.AddHours(23.5));                     // 30 minutes, same cycle day
            Login(3, 11, d3.AddHours(2), d3.AddHours(2.5));                       // 02:00 belongs to the cycle day before (S6)
            Login(4, 11, d5.AddHours(7.5), null);                                  // earliest by the 06:00 clock; no duration
            Login(5, 11, Month.AddHours(5), Month.AddHours(5).AddMinutes(10));     // before 06:00 on the 1st: last month's last day
            Login(6, 11, d2.AddHours(12), d2.AddHours(11));                        // logoff before login: no duration
            Login(7, 12, Pre.AddHours(5), Pre.AddHours(6));                        // before the window
            Login(8, 12, Month.AddMonths(-2).AddDays(-1), null);                   // older than two months: removed
            // Of user 11's top rows, Pre 01:00 falls before 06:00 on the first, so only 2 are
            // counted.
            Exec($"insert into T_BAS_USERLOGINTOP values(11,{Ts(d2.AddHours(9))}),(11,{Ts(d5.AddHours(8))}),(11,{Ts(Pre.AddHours(1))})");
            // This placeholder row for last month must disappear: the assertion expects exactly
            // one row, so last month's rows are rebuilt, not appended to.
            Exec($"insert into T_BAS_USERLOGINMONTH(FID,FMONTH,FUSERID) values(-1,{Ts(Pre)},99)");

            new LocalDataStatisticsJob().Run(ctx, MonthStart(Today.ToString("dd")));

            Assert.Equal($"11/{Day(Pre)}/3/3/{Day(d5.AddHours(7.5))}/2/0", Text("select string_agg(FUSERID||'/'||to_char(FMONTH,'YYYY-MM-DD HH24:MI')||'/'||" +
                "FLOGINDAYS||'/'||FTOTALDURATION||'/'||to_char(FEARLISTTIME,'YYYY-MM-DD HH24:MI')||'/'||FTOPCOUNTS||'/'||FPUSHED, ' ') from T_BAS_USERLOGINMONTH"));
            // Only FID 8, more than two months old, is deleted. The other logins stay.
            Assert.Equal("1,2,3,4,5,6,7", Text("select string_agg(FID::text, ',' order by FID) from T_BAS_USERLOGINSTATISTICS"));
        }

        [Fact]
        public void OperativeTrackCountsYesterdayAndSumsLastMonthWithoutGrowth()
        {
            DateTime y = Today.AddDays(-1);
            // The blank form id and BOS_MainConsole are expected not to be counted. Only BD_A and
            // BD_B appear for user 11.
            foreach (string f in new[] { "BD_A", "BD_A", "BD_B", " ", "BOS_MainConsole" }) OperateLog("T_BAS_OPERATELOG", 11, f, y.AddHours(10));
            OperateLog("T_BAS_OPERATELOG", 12, "BD_A", y.AddHours(23));
            // Two days ago falls outside yesterday and is not counted.
            OperateLog("T_BAS_OPERATELOG", 12, "BD_A", Today.AddDays(-2));
            // 'old-y' holds 9 for yesterday but the result shows 2, so yesterday's rows are
            // replaced. 'gone' is older than two months and is deleted.
            Exec($"insert into T_BAS_OPERATIVETRACK values('old-y',11,'BD_A',9,{Ts(y)}),('p1',11,'BD_A',5,{Ts(Pre.AddDays(1))})," +
                $"('p2',11,'BD_A',3,{Ts(Pre.AddDays(10))}),('p3',12,'BD_B',1,{Ts(Pre.AddDays(2))}),('gone',11,'BD_A',1,{Ts(Month.AddMonths(-2).AddDays(-1))})");
            Exec($"insert into T_BAS_OPERATIVETRACKMONTH values('m0',11,'BD_A',100,{Ts(Pre)},null)");

            var errors = ErrorsDuring(() => new LocalDataStatisticsJob().Run(ctx, MonthStart(Today.ToString("dd"))));

            Assert.Equal("11/BD_A/2 11/BD_B/1 12/BD_A/1", Text($"select string_agg(FUSERID||'/'||FOBJECTTYPEID||'/'||FCOUNTS, ' ' order by FUSERID,FOBJECTTYPEID) from T_BAS_OPERATIVETRACK where FDATE={Ts(y)}"));
            // 36 characters is the length of a hyphenated Guid string.
            Assert.Equal(36, Text("select FID from T_BAS_OPERATIVETRACK where FDATE=" + Ts(y) + " limit 1").Length);
            // On the 1st, yesterday belongs to last month, so its counts join the sum: 5+3+2=10
            // for 11/BD_A. On other days only p1+p2=8 and p3 remain. The seeded 100 in m0 is
            // replaced, and growth stays null.
            Assert.Equal(Today.Day == 1 ? "11/BD_A/10/ 11/BD_B/1/ 12/BD_A/1/ 12/BD_B/1/" : "11/BD_A/8/ 12/BD_B/1/", Text($"select string_agg(FUSERID||'/'||FOBJECTTYPEID||'/'||FCOUNTS||'/'||coalesce(FGROWTH::text,''), ' ' order by FUSERID,FOBJECTTYPEID) from T_BAS_OPERATIVETRACKMONTH where FMONTH={Ts(Pre)}"));
            Assert.Null(Text("select FID from T_BAS_OPERATIVETRACK where FID='gone'"));
            // The growth update has no form for this database: nothing is executed, and nothing fails.
            Assert.DoesNotContain(errors, e => e.Message == "OperativeTrackMonth Update Growth");
        }

        [Fact]
        public void UserProcessCountsLastMonthsApprovalsPerReceiverFromLiveAndHistoryTables()
        {
            // Runs once for the live tables and once for the HIS tables. The prefix keeps the ids
            // distinct across both passes.
            foreach (string his in new[] { "", "HIS" })
            {
                int n = 0;
                // Each approval is a process instance, an assign, an approval assign on BD_X, and
                // two items for the same receiver. The expected counts show the two items count
                // once.
                Action<long, string, string, DateTime> approval = (receiver, procStatus, itemStatus, done) =>
                {
                    string p = his + "p" + (++n), a = his + "a" + n;
                    Exec($"insert into T_WF_PROCINST{his} values('{p}','{procStatus}',{Ts(done)})");
                    Exec($"insert into T_WF_ASSIGN{his} values('{his}s{n}','{p}')");
                    Exec($"insert into T_WF_APPROVALASSIGN{his} values('{a}','{his}s{n}','BD_X')");
                    Exec($"insert into T_WF_APPROVALITEM{his} values('{his}i{n}a','{a}',{receiver},'{itemStatus}'),('{his}i{n}b','{a}',{receiver},'{itemStatus}')");
                };
                // Counted approvals have both statuses '1' and finish inside last month. The third
                // (process '0'), fourth (item '0') and fifth (this month) are left out.
                approval(21, "1", "1", Pre.AddDays(3));
                approval(his == "" ? 21 : 22, "1", "1", Pre.AddDays(4));
                approval(21, "0", "1", Pre.AddDays(4));
                approval(21, "1", "0", Pre.AddDays(4));
                approval(21, "1", "1", Month.AddHours(1));
            }
            Exec($"insert into T_BAS_STCUSERPROCESS values('old',21,'BD_X',50,{Ts(Pre)})");

            new LocalDataStatisticsJob().Run(ctx, MonthStart(Today.ToString("dd")));

            // User 21 gets 2 from the live tables and 1 from history as separate rows, not a
            // merged 3. User 22 gets 1 from history. The seeded 50 is replaced.
            Assert.Equal("21/BD_X/1 21/BD_X/2 22/BD_X/1", Text($"select string_agg(FUSERID||'/'||FOBJECTTYPEID||'/'||FCOUNTS, ' ' order by FUSERID,FCOUNTS) from T_BAS_STCUSERPROCESS where FMONTH={Ts(Pre)}"));
        }

        [Fact]
        public void UserOnlineStatisticsTaskRebuildsUsedModulesAndBackfillsOnTheFirstRun()
        {
            DateTime y = Today.AddDays(-1);
            Exec("insert into T_META_OBJECTTYPE values('BD_A','GL'),('BD_B','AR')");
            OperateLog("T_BAS_OPERATELOG", 11, "BD_A", y.AddHours(9));
            OperateLog("T_BAS_OPERATELOG", 11, "BD_A", y.AddHours(10));
            OperateLog("T_BAS_OPERATELOGBK", 11, "BD_B", y.AddHours(11));
            // BD_NONE has no T_META_OBJECTTYPE row, so today's row carries an empty subsystem
            // list.
            OperateLog("T_BAS_OPERATELOG", 11, "BD_NONE", Today.AddHours(1));
            OperateLog("T_BAS_OPERATELOGBK", 12, "BD_A", Today.AddMonths(-2));
            // After the run -1 (yesterday) is gone and -2 (four months back) remains, so the
            // rebuild deletes only within a range shorter than four months.
            Exec($"insert into T_BAS_USERUSEDMODULES values(-1,99,{Ts(y)},'X'),(-2,99,{Ts(Today.AddMonths(-4))},'X')");

            // "00" matches no calendar day, so only the non-monthly tasks run here.
            new LocalDataStatisticsJob().Run(ctx, MonthStart("00"));

            var rows = Text("select string_agg(FUSERID||'/'||to_char(FDATE,'YYYY-MM-DD HH24:MI')||'/'||FSUBSYS, ';' order by FUSERID,FDATE) from T_BAS_USERUSEDMODULES where FUSERID<>99").Split(';');
            Assert.Equal(3, rows.Length);
            // The two subsystems from BD_A and BD_B (the latter from the backup table) share one
            // row. Their order is not fixed, so they are sorted before comparing.
            Assert.Equal(new[] { "AR", "GL" }, rows[0].Split('/')[2].Split(',').OrderBy(s => s));
            Assert.Equal($"11/{Day(y)}", rows[0].Substring(0, rows[0].LastIndexOf('/')));
            Assert.Equal($"11/{Day(Today)}/", rows[1]);
            Assert.Equal($"12/{Day(Today.AddMonths(-2))}/GL", rows[2]);
            Assert.Equal("-2", Text("select string_agg(FID::text, ',') from T_BAS_USERUSEDMODULES where FUSERID=99"));
            // Afterwards the task's user parameter reads "1".
            Assert.Equal("1", ServiceHelper.GetService<IUserParameterService>().Load(ctx, "UserOnlineStatisticsTask", -1, ""));
        }

        [Theory]
        [InlineData("", null)]                                   // the default day, 03
        [InlineData("MonthStart:3", null)]                       // one digit never matches
        [InlineData("Other:x,MonthStart:{dd}", null)]
        [InlineData("MonthStart:{dd},MonthStart:{dd}", typeof(ArgumentException))]
        [InlineData(null, typeof(NullReferenceException))]
        public void MonthStartIsReadFromTheScheduleParameter(string parameter, Type error)
        {
            Login(1, 11, Pre.AddDays(1).AddHours(9), Pre.AddDays(1).AddHours(10));
            string p = parameter == null ? null : parameter.Replace("{dd}", Today.ToString("dd"));

            var errors = ErrorsDuring(() => new LocalDataStatisticsJob().Run(ctx, new Schedule { ParameterFormId = p }));

            // A monthly row appears only when the parameter is empty and today is the 3rd, or when
            // the MonthStart entry follows another key. "MonthStart:3" and a repeated key give no
            // monthly run.
            bool monthly = p == "" ? Today.Day == 3 : p != null && p.StartsWith("Other");
            Assert.Equal(monthly ? "1" : "0", Text("select count(*) from T_BAS_USERLOGINMONTH"));
            // A repeated key or a null parameter must log exactly three AbstractDataFromLog errors
            // of the given exception type.
            if (error == null) Assert.DoesNotContain(errors, e => e.Category == "AbstractDataFromLog");
            else Assert.Equal(3, errors.Count(e => e.Category == "AbstractDataFromLog" && e.Exception.GetType() == error));
        }

        // ---- UserOnlineStatisticsJob: the hour comes from the machine clock, chosen through the host's time zone ----

        /// <summary>The Etc/GMT zone in which it is now the given hour.</summary>
        private static string Zone(int hour)
        {
            // Shifts from the UTC hour to the wanted hour, then wraps into -12..+14, the offsets
            // Etc/GMT zones cover. Etc/GMT signs are inverted, so UTC+8 is Etc/GMT-8. Example:
            // wanted 1 at UTC 23 gives -22, wrapped to 2, so Etc/GMT-2 and 23+2 = 01.
            int offset = hour - DateTime.UtcNow.Hour;
            if (offset < -12) offset += 24;
            if (offset > 14) offset -= 24;
            return "Etc/GMT" + (offset > 0 ? "-" + offset : "+" + -offset);
        }

        private static DateTime HostToday(int hour)
        {
            // The host's date at that hour can differ from the test process's DateTime.Today, so
            // seeded times are built from this date.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(Zone(hour))).Date;
        }

        /// <summary>Runs the host example as the scheduler would, at the given hour (TZ), on this test's database; returns its standard error.</summary>
        private string RunHostAtHour(int hour, string cls, string arg)
        {
            // Host.exe is looked for beside the test assembly.
            string dir = Path.GetDirectoryName(new Uri(typeof(StatisticsTests).Assembly.CodeBase).LocalPath);
            // The settings path derives from the per-test folder, so parallel runs do not share
            // it. It points the child at the same database and upload folder, with verbose logging
            // on.
            string settings = ossFolder + ".json";
            File.WriteAllText(settings, new JObject { ["BizConnection"] = ctx.ConnectionString, ["LogConnection"] = "", ["DBId"] = ctx.DBId,
                ["Verbose"] = true, ["OSSLog"] = new JObject { ["Folder"] = ossFolder } }.ToString());
            // Embedded quotes in arg are backslash-escaped so the JSON argument survives as one
            // argument.
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Host.exe")}\" {cls} Run \"{arg.Replace("\"", "\\\"")}\"")
            { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            // TZ makes the child's local clock read the requested hour.
            psi.EnvironmentVariables["TZ"] = Zone(hour);
            psi.EnvironmentVariables["KD_SETTINGS"] = settings;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var proc = Process.Start(psi);
            // Standard output is drained in the background while standard error is read to the
            // end. A full output pipe therefore cannot stall the child.
            proc.StandardOutput.ReadToEndAsync();
            string stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            // A nonzero exit fails the test with the child's standard error as the message.
            Assert.True(proc.ExitCode == 0, stderr);
            return stderr;
        }

        [Fact]
        public void UserOnlineStatisticsJobClosesOldLoginsAndRebuildsTheOnlineDetails()
        {
            // All times are on the host's calendar at noon. The tuples asserted below are online,
            // continuous and offline hours.
            DateTime t = HostToday(12), y = t.AddDays(-1), d2 = t.AddDays(-2);
            Exec("insert into T_SEC_USER(FUSERID,FUSERACCOUNT,FNAME,FFORBIDSTATUS,FAPPGROUP) values(31,'u31','User 31','A','g1')");
            Login(3101, 31, d2.AddHours(10), d2.AddHours(11));     // loaded for the previous session only, not written
            Login(3102, 31, y.AddHours(8), y.AddHours(9));
            Login(3103, 31, y.AddHours(10), y.AddHours(11.5));      // 10:00-11:30 and 11:00-12:00 merge into 2 hours
            Login(3104, 31, y.AddHours(11), y.AddHours(12));
            Login(3105, 31, y.AddHours(13), y.AddHours(14));
            Login(3106, 31, y.AddHours(16), null);                  // closed in the database with 20 minutes
            Login(3107, 31, t.AddHours(9), null);                   // today's open login stays open
            Login(3201, 32, y.AddHours(8), y.AddHours(9));          // S2: the last block keeps its hours
            Login(3202, 32, y.AddHours(13), y.AddHours(14));
            Exec($"insert into T_BAS_USERONLINEDETAIL(FID,FUSERID,FDATE,FLOGINTIME) values(998,39,{Ts(d2)},{Ts(d2.AddHours(1))}),(999,39,{Ts(y)},{Ts(y.AddHours(1))})");
            // The job here runs with this parameter at "1". The purge test runs without it and
            // expects no closing and no details.
            ServiceHelper.GetService<IUserParameterService>().Save(ctx, "UserOnlineStatisticsJob", -1L, "1", "", true);

            RunHostAtHour(12, "UserOnlineStatisticsJob", "{}");

            Assert.Equal(Day(y.AddHours(16).AddMinutes(20)), Text("select to_char(FLOGOFFTIME,'YYYY-MM-DD HH24:MI') from T_BAS_USERLOGINSTATISTICS where FID=3106"));
            Assert.Null(Text("select FLOGOFFTIME from T_BAS_USERLOGINSTATISTICS where FID=3107"));
            string cols = "FID||'/'||round(FONLINEDURATION,2)||'/'||round(FCONTINUEDURATION,2)||'/'||round(FOFFLINEDURATION,2)";
            // Offline is the gap since the previous session's logoff. 3102 counts 21 hours from d2
            // 11:00. 3107 counts 16.67 from 16:20 to 09:00. A merged block's continuous time sits
            // on its last row: 3104 gets 2, 3103 gets 0.
            Assert.Equal("3102/1.00/1.00/21.00 3103/1.50/0.00/1.00 3104/1.00/2.00/0.00 3105/1.00/1.00/1.00 3106/0.33/0.33/2.00 3107/0.00/0.00/16.67",
                Text($"select string_agg({cols}, ' ' order by FLOGINTIME) from T_BAS_USERONLINEDETAIL where FUSERID=31"));
            // 3201 has no earlier session, so its offline time is 0.
            Assert.Equal("3201/1.00/1.00/0.00 3202/1.00/1.00/4.00", Text($"select string_agg({cols}, ' ' order by FLOGINTIME) from T_BAS_USERONLINEDETAIL where FUSERID=32"));
            // Each detail row copies name, forbid status and app group from T_SEC_USER. It also
            // holds the previous session's login time, here 3101's.
            Assert.Equal($"User 31/A/g1/{Day(y)}/{Day(d2.AddHours(10))}", Text("select FUSERNAME||'/'||FISFORBIDDEN||'/'||FAPPGROUPS||'/'||to_char(FDATE,'YYYY-MM-DD HH24:MI')||'/'||" +
                "to_char(FLOGINTIMELAST,'YYYY-MM-DD HH24:MI') from T_BAS_USERONLINEDETAIL where FID=3102"));
            Assert.Null(Text("select FLOGOUTTIME from T_BAS_USERONLINEDETAIL where FID=3107"));
            // User 39's detail for yesterday (999) is removed, while the one for two days back
            // (998) stays.
            Assert.Equal("998", Text("select string_agg(FID::text, ',') from T_BAS_USERONLINEDETAIL where FUSERID=39"));
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(4, false)]
        public void UserOnlineStatisticsJobOnlyPurgesSearchesBeforeSixOClock(int hour, bool purges)
        {
            Login(1, 31, HostToday(hour).AddDays(-1).AddHours(8), null);
            string stderr = RunHostAtHour(hour, "UserOnlineStatisticsJob", "{}");

            // The DeleteSearch line appears in verbose standard error at hour 1 and is absent at
            // hour 4.
            Assert.Equal(purges, stderr.Contains("[UserBehaviorServiceHelper] DeleteSearch"));
            // In both cases yesterday's open login stays open, no details are written and the
            // parameter stays empty.
            Assert.Null(Text("select FLOGOFFTIME from T_BAS_USERLOGINSTATISTICS"));
            Assert.Equal("0", Text("select count(*) from T_BAS_USERONLINEDETAIL"));
            Assert.True(string.IsNullOrEmpty(ServiceHelper.GetService<IUserParameterService>().Load(ctx, "UserOnlineStatisticsJob", -1L, "")));
        }

        // ---- OSSLogUploadJob ----

        [Fact]
        public void TableRowCountsAreSentForTheListedTablesThatExist()
        {
            // The listed names include a duplicate, a missing table and a non-table string. Only
            // one entry, for the real table, is expected.
            Exec("insert into T_BAS_OSSTABLEROWSLOG values('T_BAS_USERLOGINTOP'),('T_BAS_USERLOGINTOP'),('T_NO_SUCH_TABLE'),('T_X;drop table T_SEC_USER')");
            Exec($"insert into T_BAS_USERLOGINTOP values(1,{Ts(Today)}),(2,{Ts(Today)}),(3,{Ts(Today)})");

            new OSSLogUploadJob().Run(ctx, new Schedule());

            var uploads = Uploads();
            Assert.Equal("TableRowCountsLog", (string)uploads[0]["Type"]);
            var log = (JObject)Assert.Single(uploads[0]["Logs"]);
            // TotleCount, spelled so, is the three rows inserted just below.
            Assert.Equal(3L, (long)log["TotleCount"]);
            Assert.Equal("T_BAS_USERLOGINTOP", (string)log["TableName"]);
            Assert.Equal(ctx.DBId, (string)log["DBId"]);
            // An ErpUserInfoLog upload is allowed only when today is the 1st.
            Assert.DoesNotContain(uploads, u => (string)u["Type"] == "ErpUserInfoLog" && Today.Day != 1);
        }

        [Fact]
        public void UserLoginLogoutSendsTheLastDaysLoginsInBatches()
        {
            Exec("insert into T_SEC_USER(FUSERID,FKDPASSPORTID) values(31,'pass-31')");
            // 203 logins two days ago, at org 7. Login 1 stays open, the rest close 5 minutes
            // after login. Login 204, three days ago, must not be sent.
            for (int i = 1; i <= 203; i++) Login(i, 31, Today.AddDays(-2).AddMinutes(i), i == 1 ? (DateTime?)null : Today.AddDays(-2).AddMinutes(i + 5), 7);
            Login(204, 31, Today.AddDays(-3), null);

            new OSSLogUploadJob().Run(ctx, new Schedule());

            var batches = Uploads().Where(u => (string)u["Type"] == "UserLoginLogoutLog").Select(u => (JArray)u["Logs"]).ToList();
            // 203 rows split into 101, 101 and 1, so a batch holds 101 rows.
            Assert.Equal(new[] { 101, 101, 1 }, batches.Select(b => b.Count));
            var first = batches.SelectMany(b => b).Single(l => (int)l["ID"] == 1);
            // An open session sends an empty LogoffTime, times use yyyyMMddHHmmss, and
            // KDPassportId comes from T_SEC_USER.
            Assert.True(JToken.DeepEquals(JObject.FromObject(new { LogItem = 1, ID = 1, KDPassportId = "pass-31", UserId = 31L,
                LoginTime = Today.AddDays(-2).AddMinutes(1).ToString("yyyyMMddHHmmss"), LogoffTime = "", OrgId = 7, IP = "10.0.0.1" }), first), first.ToString());
            // Login 2 is at minute 2 and closes at 2+5 = 7.
            Assert.Equal(Today.AddDays(-2).AddMinutes(7).ToString("yyyyMMddHHmmss"), (string)batches.SelectMany(b => b).Single(l => (int)l["ID"] == 2)["LogoffTime"]);
        }

        [Fact]
        public void NothingIsSentWhenTheUploadIsSwitchedOff()
        {
            // With the switch off no file is written, not even the folder.
            Settings.Set("OSSLog.IsOpen", false);
            Exec("insert into T_BAS_OSSTABLEROWSLOG values('T_BAS_USERLOGINTOP')");
            Login(1, 31, Today, null);

            new OSSLogUploadJob().Run(ctx, new Schedule());

            Assert.Empty(Uploads());
        }

        [Fact]
        public void ErpUserInfoTaskIsScheduledAndSendsEachUsersOrganisationsRolesAndPrimaryGroup()
        {
            // Reads the private task list through reflection and expects ErpUserInfoTask to run
            // last.
            Assembly asm = typeof(OSSLogUploadJob).Assembly;
            Type taskType = asm.GetType("Kingdee.BOS.App.LogService.OSSLogs.ErpUserInfoTask");
            object tasks = Activator.CreateInstance(asm.GetType("Kingdee.BOS.App.LogService.OSSLogs.OSSLogUploadTasks"), true);
            var list = (System.Collections.IEnumerable)tasks.GetType().GetField("_tasks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tasks);
            Assert.Equal(taskType, list.Cast<object>().Last().GetType());   // S3

            // User 100 is seeded too, but only one log comes out, for user 41.
            Exec("insert into T_SEC_USER(FUSERID,FUSERACCOUNT,FNAME,FPHONE,FEMAIL,FPRIMARYGROUP) values(41,'u41','User 41','123','u41@x',5),(100,'admin','Admin','','',5)");
            Exec("insert into T_SEC_USERPASSPORT values(41,'pp-41')");
            // Names are expected in locale 2052 ("Group 5", not "Group five"). Only the primary
            // group 5 is sent, not 7.
            Exec("insert into T_SEC_USERGROUP_L values(5,2052,'Group 5'),(7,2052,'Group 7'),(5,1033,'Group five')");
            Exec("insert into T_ORG_ORGANIZATIONS_L(FORGID,FLOCALEID,FNAME) values(1,2052,'Org 1'),(7,2052,'Org 7')");
            Exec("insert into T_SEC_USERORG values(1,41,1),(2,41,7)");
            Exec("insert into T_SEC_USERROLEMAP values(1,3),(2,4)");
            Exec("insert into T_SEC_ROLE_L values(3,2052,'Role 3'),(4,2052,'Role 4')");

            // The task's day-1 gate reads the machine date; its upload is called directly here.
            taskType.GetMethod("PutStatisticData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Activator.CreateInstance(taskType, true), new object[] { ctx });

            var log = (JObject)Assert.Single(Assert.Single(Uploads())["Logs"]);
            Assert.Equal("u41/User 41/123/u41@x/pp-41/Org 1\u0003Org 7/Role 3\u0003Role 4/Group 5", string.Join("/",
                new[] { "UserAccount", "Name", "Phone", "Email", "PassportId", "OrgList", "RoleList", "GroupList" }.Select(k => (string)log[k])));
        }
    }
}
