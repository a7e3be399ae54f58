/*
 * Drives the Log operation-log service against real PostgreSQL databases, with a new business
 * database and a new log database for every test, because xUnit builds the class once per test and
 * the constructor calls NewContext(true). The constructor seeds one user, organization, subsystem,
 * object type and enum caption, so the tests can check the names the service joins in, and it
 * points the file settings at a temporary folder that Dispose deletes. Helpers store the backup
 * rule as a JSON string, push rows into the backup table and read xlsx output. Tests then write
 * logs, parse the rule, test each backup gate, back up to the log database, to xlsx files or to
 * the file server, and run the queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Kingdee.BOS;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.App.LogService.Tests
{
    /// <summary>The operation-log service (src/Log.cs) as the application server calls it, each test on fresh databases.</summary>
    public class LogTests : IClassFixture<DbFixture>, IDisposable
    {
        /// <summary>
        /// FPARAMETEROBJID of the single T_BAS_USERPARAMETER row that Rule writes and StoredRule
        /// reads back.
        /// </summary>
        private const string RuleKey = "BOS_OperateLogBKRule";
        private readonly DbFixture fx;
        private readonly Context ctx;
        private readonly Log log = new Log();
        /// <summary>
        /// A unique temp folder per test instance, used as the web site path and the file server
        /// root, and removed by Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "logtests-" + Guid.NewGuid().ToString("N"));

        public LogTests(DbFixture fx)
        {
            this.fx = fx;
            // A context of its own per test, not fx.Ctx, so rows written or moved by one test
            // never show up in another test's counts.
            ctx = fx.NewContext(true);
            // Matches the 'demo' user seeded below; the tests expect FUSERID, FBKUSERID and the
            // user names to come out as 100001 and 'demo'.
            ctx.UserId = 100001;
            // User 1 is also set as AdministratorID below; the log-database test expects rows
            // backed up under UserId 0 to carry user 1 and the name 'Administrator'.
            Exec("insert into T_SEC_USER(FUSERID,FNAME) values(1,'Administrator'),(100001,'demo')");
            // Name rows for organization 1, subsystem BOS, object type BD_Material and enum value
            // '1' (Obj sets Environment 1), all in locale 2052; they produce the 'HQ', 'Basics',
            // 'Material' and 'Client' values the backup and query tests compare.
            Exec("insert into T_ORG_ORGANIZATIONS_L(FPKID,FORGID,FLOCALEID,FNAME) values(1,1,2052,'HQ')");
            Exec("insert into T_META_SUBSYSTEM_L(FPKID,FID,FLOCALEID,FNAME) values('s1','BOS',2052,'Basics')");
            Exec("insert into T_META_OBJECTTYPE_L(FPKID,FID,FLOCALEID,FNAME) values('o1','BD_Material',2052,'Material')");
            Exec("insert into T_META_FORMENUMITEM(FID,FENUMID,FVALUE) values('6e38ee01-84ba-439d-9f20-ca75a0e806f2','e1','1')");
            Exec("insert into T_META_FORMENUMITEM_L(FPKID,FENUMID,FLOCALEID,FCAPTION) values('l1','e1',2052,'Client')");
            Settings.Set("AdministratorID", 1);
            Settings.Set("IsPublicCloud", false);
            Settings.Set("FileServerFolder", Path.Combine(folder, "fileserver"));
            Settings.Set("WebSitePath", folder);
            // Sets the clear hour to the current hour so the hour gate of BackupLog is open;
            // ClosedGatesLeaveTheLiveLogs moves it away to close the gate.
            KDConfiguration.Current.YunZhiJiaMsgClearTime = DateTime.Now.Hour;
        }

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        private void Exec(string sql) { fx.Exec(ctx, sql); }
        /// <summary>
        /// Convert turns the null that Scalar returns for no row or NULL into 0 here and into an
        /// empty string in Text.
        /// </summary>
        private long Count(Context c, string sql) { return Convert.ToInt64(fx.Scalar(c, sql)); }
        private string Text(Context c, string sql) { return Convert.ToString(fx.Scalar(c, sql)); }

        /// <summary>
        /// Builds a log for one key, e.g. Obj("Audit", "2", 5) gives EncodeId "M2", Description
        /// "Audit material 2" and TimeConsuming 5; with ms null the timing stays unset.
        /// </summary>
        private static LogObject Obj(string op, string pk = "1001", double? ms = null)
        {
            return new LogObject
            {
                SubSystemId = "BOS", Description = op + " material " + pk, Environment = (OperatingEnvironment)1, ObjectTypeId = "BD_Material",
                OperateName = op, BizOrgId = 1, pkValue = pk, EncodeId = "M" + pk, TimeConsuming = ms
            };
        }

        private void Rule(string value)
        {
            // Deletes every user parameter first, so exactly one rule row exists and StoredRule's
            // select returns that row.
            Exec("delete from T_BAS_USERPARAMETER");
            // The value is put inside a quoted SQL literal as is, so the rule strings passed here
            // contain no single quote.
            Exec("insert into T_BAS_USERPARAMETER(FPARAMETEROBJID,FUSERID,FFORMID,FPARAMETERS) values('" + RuleKey + "',-1,'','" + value + "')");
        }

        private JObject StoredRule() { return JObject.Parse(Text(ctx, "select FPARAMETERS from T_BAS_USERPARAMETER")); }

        /// <summary>Writes logs through the service and moves them to the backup table, then ages some of them.</summary>
        private void BackupRows(params string[] agedOps)
        {
            log.BatchWriteLog(ctx, new List<LogObject> { Obj("Save", "1"), Obj("Audit", "2", 5), Obj("Delete", "3", 7) });
            // A count of 0.0001 lets the three new rows pass the size gate, so BackupLog moves
            // them to the backup table.
            Rule("{\"count\":0.0001}");
            Assert.True(log.BackupLog(ctx).Backuped);
            // The i-th name is aged by i+1 months, so BackupRows("Save", "Audit", "Delete") makes
            // Save one, Audit two and Delete three months older.
            for (int i = 0; i < agedOps.Length; i++)
                Exec(string.Format("update T_BAS_OPERATELOGBK set FDATETIME = FDATETIME - interval '{0} months' where FOPERATENAME='{1}'", i + 1, agedOps[i]));
        }

        /// <summary>The cells of an xlsx file's first sheet, opened with the Open XML SDK.</summary>
        private static List<string[]> Sheet(string path)
        {
            // Opened read-only (false), so the file under test is not changed.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                WorksheetPart ws = doc.WorkbookPart.WorksheetParts.First();
                // InnerText is the raw cell value, so these strings equal the shown text only for
                // cells that hold their text themselves and not an index into a shared string
                // table.
                return ws.Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
            }
        }

        // ---- writes ----

        [Fact]
        public void WriteLogWritesOneRowAndItsSubRow()
        {
            log.WriteLog(ctx, Obj("Save", "1001", 12.5));

            Assert.Equal(1L, Count(ctx, "select count(*) from T_BAS_OPERATELOG where FOPERATENAME='Save' and FUSERID=100001 and FENVIRONMENT='1' and FOBJECTTYPEID='BD_Material' and FINTERID='1001' and FSUBSYSTEMID='BOS' and FLOGONORGID=1"));
            // The sub row, joined on FID, carries the encode id and the timing: Obj("Save",
            // "1001", 12.5) gives "M1001|12.5".
            Assert.Equal("M1001|12.5", Text(ctx, "select s.FENCODEID || '|' || s.FTIMECONSUMING from T_BAS_OPERATELOG o join T_BAS_OPERATELOG_S s on s.FID=o.FID"));
        }

        [Fact]
        public void BatchAndAsyncWritesWriteEveryObjectAndIgnoreOtherArguments()
        {
            var two = new List<LogObject> { Obj("Audit", "1"), Obj("Delete", "2", 3) };
            log.BatchWriteLog(ctx, two);
            log.DoWriteLog(ctx, two);
            log.BatchWriteLogNoCathException(ctx, two);
            log.Excute(ctx, two);
            log.Excute(ctx, Obj("Save"));
            log.Excute(ctx, "not a log");
            log.BatchWriteLog(ctx, new List<LogObject>());

            // Four list calls of two objects plus one single object give 9 rows; the string
            // argument and the empty list add none.
            Assert.Equal(9L, Count(ctx, "select count(*) from T_BAS_OPERATELOG"));
            Assert.Equal(9L, Count(ctx, "select count(*) from T_BAS_OPERATELOG o join T_BAS_OPERATELOG_S s on s.FID=o.FID"));
            // The Delete object with timing 3 and key 2 goes through each of the four list calls,
            // so four sub rows match.
            Assert.Equal(4L, Count(ctx, "select count(*) from T_BAS_OPERATELOG_S where FTIMECONSUMING=3 and FENCODEID='M2'"));
        }

        [Fact]
        public void AFailingBatchReachesTheCallerOnlyThroughNoCatchWrite()
        {
            // Points at a database that does not exist and has no log database, so every write
            // fails on connect.
            Context broken = Kingdee.BOS.Stubs.ContextFactory.Create("Host=localhost;Username=kd;Password=kd;Database=log_no_such_db", null);
            var two = new List<LogObject> { Obj("Audit", "1"), Obj("Delete", "2") };

            Assert.Throws<KDException>(() => log.BatchWriteLogNoCathException(broken, two));
            // Records seen before the call are skipped, so only an error logged by BatchWriteLog
            // itself can satisfy the check that follows.
            int before = Records.Logs.Count;
            // Must not throw: the failure is expected only as an Error record whose message
            // mentions the Delete object.
            log.BatchWriteLog(broken, two);
            Assert.Contains(Records.Logs.Skip(before), r => r.Level == "Error" && r.Message.Contains("Delete"));
        }

        [Fact]
        public void HasOperateLogLooksForTheOperationInTheLiveTable()
        {
            log.WriteLog(ctx, Obj("Audit"));
            Assert.True(log.HasOperateLog(ctx, "Audit"));
            Assert.False(log.HasOperateLog(ctx, "Unaudit"));
        }

        // ---- the backup rule ----

        [Theory]
        [InlineData("", true, 5.0, false, 1)]
        [InlineData("3", true, 3.0, false, 1)]
        [InlineData("{\"count\":0.5,\"enablefilebackup\":true,\"backuptime\":\"04:00\",\"backupDay\":12,\"backupLength\":2}", true, 0.5, true, 4)]
        [InlineData("{\"enablefilebackup\":true}", false, 5.0, true, 2)]
        public void TheRuleIsReadFromTheStoredNumberOrJson(string stored, bool parsed, double count, bool fileBackup, int hour)
        {
            // Expected cases: an empty value gives the defaults (count 5, hour 1); a bare number
            // is the count; full JSON sets every field, "04:00" giving hour 4; JSON without count
            // reports parseResult false but still keeps the other fields, with count 5 and hour 2.
            Rule(stored);
            OperateLogRule rule = log.GetOperateLogRule(ctx);

            Assert.Equal(parsed, rule.parseResult);
            Assert.Equal(count, rule.count);
            Assert.Equal(fileBackup, rule.enableFileBackup);
            Assert.Equal(hour, rule.backupTime);
            Assert.Equal(Path.Combine(folder, "BackupLog"), rule.backupPath);   // L4: no "path" keeps the default folder
        }

        [Fact]
        public void ABadRuleFailsTheBackupWithItsMessage()
        {
            // Neither a number nor JSON, so the rule cannot be parsed and BackupLog reports
            // failure with the parser's message.
            Rule("every night");
            BackupResult r = log.BackupLog(ctx);
            Assert.False(r.Backuped);
            Assert.Contains("Unexpected character", r.Message);
        }

        // ---- backups ----

        [Fact]
        public void ScheduledRunMovesLiveLogsToTheBackupTable()
        {
            log.BatchWriteLog(ctx, new List<LogObject> { Obj("Audit", "1", 5), Obj("Delete", "2") });
            Rule("{\"count\":0.0001}");

            // Run is the scheduler entry; with a null second argument it must still do the same
            // backup as BackupLog.
            log.Run(ctx, null);

            Assert.Equal(0L, Count(ctx, "select count(*) from T_BAS_OPERATELOG") + Count(ctx, "select count(*) from T_BAS_OPERATELOG_S"));
            // Backed-up rows are stamped with the running user (100001) and a backup time.
            Assert.Equal(2L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK where FBKUSERID=100001 and FBKDATETIME is not null"));
            // The timing moves with its row into the backup sub table.
            Assert.Equal(5.0, Convert.ToDouble(fx.Scalar(ctx, "select s.FTIMECONSUMING from T_BAS_OPERATELOGBK b join T_BAS_OPERATELOGBK_S s on s.FID=b.FID where b.FOPERATENAME='Audit'")));
        }

        /// <summary>
        /// The last two cases add log-database and file backup options under the shifted hour, and
        /// they still expect Backuped true with nothing moved.
        /// </summary>
        [Theory]
        [InlineData("{\"count\":1}", 0, false)]                      // 10000 rows needed
        [InlineData("{\"count\":0.0001}", 1, true)]                   // another hour than YunZhiJiaMsgClearTime
        [InlineData("{\"count\":0.0001,\"enableLogDBBackup\":true,\"backupToLogDBDay\":40}", 1, true)]
        [InlineData("{\"count\":0.0001,\"enablefilebackup\":true,\"backupDay\":40}", 1, true)]
        public void ClosedGatesLeaveTheLiveLogs(string rule, int hourShift, bool backuped)
        {
            log.BatchWriteLog(ctx, new List<LogObject> { Obj("Audit", "1"), Obj("Delete", "2") });
            Rule(rule);
            // The modulo wraps hour 23 to 0, so a shift of 1 always names an hour other than the
            // current one.
            KDConfiguration.Current.YunZhiJiaMsgClearTime = (DateTime.Now.Hour + hourShift) % 24;

            Assert.Equal(backuped, log.BackupLog(ctx).Backuped);
            Assert.Equal(2L, Count(ctx, "select count(*) from T_BAS_OPERATELOG"));
            // Neither the backup table nor the log database may receive a row while a gate is
            // closed.
            Assert.Equal(0L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK") + Count(ctx.LogDBContext, "select count(*) from T_BAS_OPERATELOG"));
        }

        [Fact]
        public void LogDbBackupArchivesLiveAndBackupLogsWithNamesAndSubRows()
        {
            // Three backup rows stamped with user 100001 plus two new live rows, so the log
            // database must end up with the contents of both tables.
            BackupRows();
            log.BatchWriteLog(ctx, new List<LogObject> { Obj("Unaudit", "4", 9), Obj("Forbid", "5") });
            ctx.UserId = 0;   // the scheduler's session (L2: the backup user is the administrator)
            Rule("{\"count\":0.0001,\"enableLogDBBackup\":true,\"backuprightnow\":true}");

            Assert.True(log.BackupLog(ctx).Backuped);

            Context logDb = ctx.LogDBContext;
            // Both backup tables in the business database are emptied.
            Assert.Equal(0L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK") + Count(ctx, "select count(*) from T_BAS_OPERATELOGBK_S"));
            Assert.Equal(5L, Count(logDb, "select count(*) from T_BAS_OPERATELOG where FOPERATENAME in ('Save','Audit','Delete','Unaudit','Forbid')"));
            Assert.Equal(5L, Count(logDb, "select count(*) from T_BAS_OPERATELOG_S"));          // L1: backup-table sub rows too
            Assert.Equal(0L, Count(logDb, "select count(*) from T_BAS_OPERATELOGBK_S"));
            // The two live rows are backed up in this run under user 1, while the three older
            // backup rows keep user 100001, which gives the 2 and 3 below.
            Assert.Equal(2L, Count(logDb, "select count(*) from T_BAS_OPERATELOGBKSUB where FBKUSERID=1 and FBKUSERNAME='Administrator'"));
            Assert.Equal(3L, Count(logDb, "select count(*) from T_BAS_OPERATELOGBKSUB where FBKUSERID=100001 and FBKUSERNAME='demo'"));
            Assert.Equal(5L, Count(logDb, "select count(*) from T_BAS_OPERATELOGSUB where FUSERNAME='demo'"));
            // The name tables are copied into the log database, so it can show names without the
            // business database.
            Assert.Equal("HQ|Basics|Material|Client", Text(logDb, "select (select FNAME from T_ORG_ORGANIZATIONSFORLOG_L) || '|' || (select FNAME from T_META_SUBSYSTEMFORLOG_L) || '|' || (select FNAME from T_META_OBJECTTYPEFORLOG_L) || '|' || (select FCAPTION from T_META_FORMENUMITEMFORLOG_L)"));
            // The backup writes its own LogBackupToLogDB entry into the live table.
            Assert.Equal(1L, Count(ctx, "select count(*) from T_BAS_OPERATELOG where FOPERATENAME='LogBackupToLogDB'"));
            // After a run the stored rule has backuprightnow turned off and lastbkdate set to
            // today as MMdd.
            JObject stored = StoredRule();
            Assert.False((bool)stored["backuprightnow"]);
            Assert.Equal(DateTime.Now.ToString("MMdd"), (string)stored["lastbkdate"]);
        }

        [Fact]
        public void FileBackupWritesOldMonthsOfTheBackupTableToXlsxAndKeepsTheReserveMonths()
        {
            // With backupLength 1 only Save (one month old) stays in the backup table; Audit and
            // Delete go to one file per month.
            BackupRows("Save", "Audit", "Delete");   // 1, 2 and 3 months old
            string path = Path.Combine(folder, "backup");
            Directory.CreateDirectory(path);
            Rule("{\"count\":0.0001,\"enablefilebackup\":true,\"backuprightnow\":true,\"backupLength\":1,\"path\":\"" + path + "\"}");

            Assert.True(log.BackupLog(ctx).Backuped);

            // Names hold year*100+month, e.g. 202601, so a sort by name puts the older month first
            // and files[0] is Delete's three-month-old file.
            string[] files = Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            Assert.Equal("Save", Text(ctx, "select string_agg(FOPERATENAME, ',') from T_BAS_OPERATELOGBK"));
            Assert.Equal(1L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK_S"));
            DateTime m3 = DateTime.Now.AddMonths(-3);
            Assert.StartsWith("LogBackup" + (m3.Year * 100 + m3.Month) + "(", files[0]);
            Assert.EndsWith("(" + ctx.DataCenterName + ").xlsx", files[0]);
            List<string[]> rows = Sheet(Path.Combine(path, files[0]));
            // A header row plus Delete's one row.
            Assert.Equal(2, rows.Count);
            Assert.Equal("FClientType", rows[0].Last());
            // Columns are found by their header captions, so the test does not fix their order
            // beyond the last column.
            string[] header = rows[0], row = rows[1];
            Assert.Equal("demo", row[Array.IndexOf(header, "操作用户")]);
            Assert.Equal("HQ", row[Array.IndexOf(header, "当前组织")]);
            Assert.Equal("Delete", row[Array.IndexOf(header, "操作名称")]);
            Assert.Equal("Client", row[Array.IndexOf(header, "操作场景")]);
            // Delete was written with timing 7 in BackupRows.
            Assert.Equal("7", row[Array.IndexOf(header, "FTIMECONSUMING")]);
            Assert.Equal("Background", row.Last());
            Assert.Contains("备份文件路径", Text(ctx, "select FDESCRIPTION from T_BAS_OPERATELOG where FOPERATENAME='LogFileBackup'"));
        }

        [Fact]
        public void AMonthOfExactly200000RowsGivesOneFile()   // L5: no empty file after the last full chunk
        {
            // 200000 rows one second apart from the start of the month three months back, about
            // 2.3 days, so all of them fall in a single month.
            Exec("insert into T_BAS_OPERATELOGBK(FID,FDATETIME,FUSERID,FLOGONORGID,FENVIRONMENT,FOPERATENAME,FBKDATETIME,FBKUSERID) select md5(g::text), "
                + "date_trunc('month', now()) - interval '3 months' + g * interval '1 second', 100001, 1, '1', 'Save', now(), 100001 from generate_series(1, 200000) g");
            string path = Path.Combine(folder, "big");
            Directory.CreateDirectory(path);
            Rule("{\"count\":0.0001,\"enablefilebackup\":true,\"backuprightnow\":true,\"path\":\"" + path + "\"}");

            Assert.True(log.BackupLog(ctx).Backuped);

            // Exactly one file for that month, and under the default reserve every row leaves the
            // backup table.
            Assert.Single(Directory.GetFiles(path));
            Assert.Equal(0L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK"));
        }

        [Fact]
        public void ClosedFileBackupGateMovesLiveLogsToTheBackupTableInstead()
        {
            log.BatchWriteLog(ctx, new List<LogObject> { Obj("Audit", "1"), Obj("Delete", "2") });
            // A last backup today with backupDay 40 closes the file-backup gate, but the live rows
            // still move to the backup table.
            Rule("{\"count\":0.0001,\"enablefilebackup\":true,\"backupDay\":40,\"lastbkdate\":\"" + DateTime.Now.ToString("MMdd") + "\"}");

            Assert.True(log.BackupLog(ctx).Backuped);

            Assert.Equal(2L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK"));
            // No file is written, so the default BackupLog folder is never created.
            Assert.False(Directory.Exists(Path.Combine(folder, "BackupLog")));
        }

        [Fact]
        public void FileServerBackupUploadsOldMonthsOfBothDatabasesAndListsTheFiles()
        {
            BackupRows();
            // Only Save is aged three months in the business backup table, and only Delete is aged
            // two months in the log database below; with backupLength 1 just those two rows are
            // uploaded.
            Exec("update T_BAS_OPERATELOGBK set FDATETIME = FDATETIME - interval '3 months' where FOPERATENAME='Save'");
            Exec("update T_BAS_OPERATELOGBK set FCLIENTTYPE='WebApi'");
            log.BatchWriteLog(ctx.LogDBContext, new List<LogObject> { Obj("Audit", "7"), Obj("Delete", "8", 2) });
            fx.Exec(ctx.LogDBContext, "update T_BAS_OPERATELOG set FDATETIME = FDATETIME - interval '2 months', FCLIENTTYPE='Html' where FOPERATENAME='Delete'");
            Rule("{\"count\":0.0001,\"backToFileServer\":true,\"backuprightnow\":true,\"backupLength\":1}");

            Assert.True(log.BackupLog(ctx).Backuped);

            // One T_BAS_BACKUPFILE row per database's file, created by the context's user.
            Assert.Equal(2L, Count(ctx, "select count(*) from T_BAS_BACKUPFILE where FLOCATION='文件服务器' and FSIZE >= 0 and FCREATEBY='" + ctx.UserName + "'"));
            Assert.Equal(2L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK"));
            // The log database keeps its recent Audit row.
            Assert.Equal(1L, Count(ctx.LogDBContext, "select count(*) from T_BAS_OPERATELOG"));
            var listed = new Dictionary<string, string[]>();
            foreach (string id in new[] { "1", "2" })
            {
                // The uploads are read back from FileServerFolder/FFILEID/FNAME; the two rows are
                // expected to have FID 1 and 2.
                string name = Text(ctx, "select FNAME from T_BAS_BACKUPFILE where FID=" + id), fileId = Text(ctx, "select FFILEID from T_BAS_BACKUPFILE where FID=" + id);
                List<string[]> rows = Sheet(Path.Combine(folder, "fileserver", fileId, name));
                Assert.Equal(2, rows.Count);
                // The log-database file is known by its first two header captions; otherwise the
                // file is the business database's.
                listed[rows[0][0] == "操作用户" && rows[0][1] == "对象内码" ? "logdb" : "biz"] = rows[1];
            }
            Assert.Equal("WebApi", listed["biz"].Last());
            // Each file has its own column layout: the operation name is column 9 in the business
            // file and column 14 in the log-database file, with the client type last in both.
            Assert.Equal("Save", listed["biz"][9]);
            Assert.Equal("Html", listed["logdb"].Last());                            // L3
            Assert.Equal("Delete", listed["logdb"][14]);
        }

        [Fact]
        public void ClearSubLogDataDropsOrphanSubRows()
        {
            log.WriteLog(ctx, Obj("Audit"));
            // Sub rows with no main row in each table; the live table also has one matched sub row
            // from WriteLog.
            Exec("insert into T_BAS_OPERATELOG_S values('orphan','x',1); insert into T_BAS_OPERATELOGBK_S values('orphan','x',1)");

            // Only the named table's sub table is cleaned: the live orphan goes, the matched row
            // and the backup orphan stay.
            log.ClearSubLogData(ctx, "t_bas_operateLog");
            Assert.Equal(1L, Count(ctx, "select count(*) from T_BAS_OPERATELOG_S"));
            Assert.Equal(1L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK_S"));
            log.ClearSubLogData(ctx, "t_bas_operateLogBK");
            Assert.Equal(0L, Count(ctx, "select count(*) from T_BAS_OPERATELOGBK_S"));
        }

        // ---- queries ----

        [Fact]
        public void QueriesReadTheBackupTableOrTheLogDatabaseWithNames()
        {
            BackupRows();
            // With false the count covers the business backup table, where BackupRows put three
            // rows.
            Assert.Equal(3, log.GetLogCount(ctx, false));
            // The third argument is a SQL condition on the log's field names.
            Assert.Equal(1, log.GetLogCount(ctx, false, "FOperateName='Audit'"));
            var bk = log.GetLoginfo(ctx, false, "FOperateName<>'Save'", "FOperateName");
            Assert.Equal(new[] { "Audit", "Delete" }, bk.Select(o => (string)o["FOperateName"]).ToArray());
            // The first row by FOperateName is Audit, with the user, organization, subsystem,
            // object type, environment and backup user names joined in.
            Assert.Equal("demo|HQ|Basics|Material|Client|demo", string.Join("|", new[] { "FName", "FLogonOrgName", "FSubsystemName", "FObjectTypeName", "FEnvironmentName", "FBKUserNAME" }.Select(k => bk[0][k])));

            Rule("{\"count\":0.0001,\"enableLogDBBackup\":true,\"backuprightnow\":true}");
            // Moves the three backup rows to the log database, where the true queries read.
            log.BackupLog(ctx);
            Context logDb = ctx.LogDBContext;
            logDb.CurrentOrganizationInfo = new OrganizationInfo { ID = 1, Name = "HQ" };
            // Name fields such as FEnvironmentName can be filtered in the log database too.
            Assert.Equal(1, log.GetLogCount(logDb, true, "FEnvironmentName='Client' and FOperateName='Delete'"));
            var all = log.GetLoginfo(logDb, true);
            Assert.Equal(3, all.Count(o => (string)o["FEnvironmentName"] == "Client"));
            // Without an order argument the rows come newest first by FDatetime.
            Assert.True(all.Zip(all.Skip(1), (a, b) => (DateTime)a["FDatetime"] >= (DateTime)b["FDatetime"]).All(x => x));
            var named = log.GetLoginfo(logDb, true, "FOperateName='Audit'", "FID");
            // FBizOrgName is expected to come from the organization name table, giving 'HQ' for
            // BizOrgId 1.
            Assert.Equal("demo|HQ|Basics|Material|HQ", string.Join("|", new[] { "FName", "FLogonOrgName", "FSubsystemName", "FObjectTypeName", "FBizOrgName" }.Select(k => named.Single()[k])));
        }
    }
}
