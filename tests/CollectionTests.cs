/*
 * Drives usage-data collection end to end against a database fixture: each test gets a fresh
 * database, optionally seeds source tables, hands a collector config to
 * CloudAnalyseData.GetSendInfo, runs the schedule, then checks which rows reached
 * T_BAS_INFOCOLLECTION and which source rows were consumed. Fresh clears the process-wide
 * CollectionManager field by reflection, so the next run builds a new manager that reads its
 * config from the database. The constructor starts a local HTTP server for the management site and
 * points the cloud log API and compute site at port 1, where nothing answers, so the background
 * sender stops; Dispose restores the settings. Other tests call internal collectors directly
 * through reflection, or run them in a child process under a faked clock to reach their day gates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Stubs;
using Kingdee.BOS.Stubs.Cloud;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.App.LogService.Tests
{
    /// <summary>A plug-in collector, named in T_BAS_ICPLUGININFO; with Hold set, it waits there once it has signalled Entered.</summary>
    public class TestPlugInCollector : IInfoCollector
    {
        /// <summary>
        /// Only Entered is initialised here; Hold stays null, so the collector returns at once
        /// unless a test sets it. Both fields are static because the collector is created by name
        /// and the test cannot reach the instance. Entered stays set once signalled, so a test must
        /// Reset it before relying on it.
        /// </summary>
        public static System.Threading.ManualResetEventSlim Hold, Entered = new System.Threading.ManualResetEventSlim();
        /// <summary>
        /// Type 50 is not a named enum member; configs built with Entry(50, ...) select this
        /// collector, and its stored rows have FTYPE 50.
        /// </summary>
        public InfoCollectorEnum InfoCollector => (InfoCollectorEnum)50;
        public bool IsCollectByManager => true;
        public void CollectDirectly(Context ctx, List<UserBehavior> behaviors) { }
        public object AdjustContent(object content) { return content; }
        public List<UserBehavior> CollectInBackground(Context ctx, List<CollectorConfig> configs)
        {
            // Entered is signalled before waiting. If the order were reversed, the test would
            // never learn that the run had reached collection, and its 30-second wait would fail.
            if (Hold != null) { Entered.Set(); Hold.Wait(); }
            // Gives exactly one record per call, so a configured run stores one row of type 50.
            return new List<UserBehavior> { new UserBehavior { InfoCollector = InfoCollector, Content = "{\"plugin\":1}" } };
        }
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test,
    /// while DbFixture is shared by the whole class.
    /// </summary>
    public class CollectionTests : IClassFixture<DbFixture>, IDisposable
    {
        /// <summary>
        /// The service assembly; internal collector types and the manager are reached through it by
        /// full name, built as Ns + relative name.
        /// </summary>
        private static readonly Assembly Service = typeof(CloudAnalyseData).Assembly;
        private const string Ns = "Kingdee.BOS.App.LogService.";
        /// <summary>
        /// The global (type 0) config. Its collectCount of 10000 is high enough not to cut any
        /// test's records, and importentCollectors 10, 2 and 1 are the types the pruning test
        /// expects to keep.
        /// </summary>
        private const string Global = "{\"sendCount\":300,\"singleBlockSize\":6,\"collectCount\":10000,\"clientNo\":10,\"importentCollectors\":[10,2,1],\"collectSize\":1048576}";

        /// <summary>
        /// The two user-experience rows share a function key and yesterday's period, so
        /// UserOperation merges them: count 2, average (300 + 100) / 2 = 200, maximum 300. Online
        /// actions form three (type, date) groups out of four rows, which gives three type-17
        /// records. One online-history row lies a minute in the future.
        /// </summary>
        private const string SourceRows = @"
INSERT INTO T_BAS_USEREXPERIENCE (FID, FACCOUNTUSER, KDPASSPORTID, FPERIOD, FFUNCTIONKEY, FPREFUNCTIONKEY, FOPERATIONCOUNT, FMAXRESPONSE, FAVGRESPONSE, FOPTIME)
  VALUES ('u1', 100001, 'p1', to_char(now() - interval '1 day', 'YYYYMMDD'), 'BD_MATERIAL.Save', 'BD_MATERIAL', 1, 300, 300, now()),
         ('u2', 100001, 'p1', to_char(now() - interval '1 day', 'YYYYMMDD'), 'BD_MATERIAL.Save', 'BD_MATERIAL', 1, 100, 100, now());
INSERT INTO T_BAS_SQLTIMECOST (FID, FSQL, FEXCUTETIME, FTIMECOST) VALUES ('s1', 'select 1', now() - interval '1 day', 1200), ('s2', 'select 2', now(), 5);
INSERT INTO T_BAS_CLIENTTYPESTATISTIC (FUSERID, FPASSPORTID, FCLIENTTYPE, FAUTHENTICATIONTYPE, FSTCDATE) VALUES (100001, 'p1', 1, 0, '20261212'), (100002, NULL, 2, 1, '20261212');
INSERT INTO T_BAS_UIPATTERNSTATISTIC (FUSERID, FPASSPORTID, FCLIENTTYPE, FUIPATTERN, FSTCDATE) VALUES (100001, 'p1', 1, 2, '20261212');
INSERT INTO T_BAS_FORGETPWDSTATISTIC (FUSERID, FCLIENTTYPE, FSENDMETHOR, FISRESETPWD, FSTCTIME) VALUES (100001, 1, 'sms', '1', '20261212');
INSERT INTO T_BAS_ONLINEACTIONSTATISTIC (FACTIONTYPE, FSTCDATE) VALUES ('1', '20261212'), ('1', '20261212'), ('2', '20261212'), ('3', '20261211');
INSERT INTO T_SEC_USERONLINEHISNUMB (FCOUNT, FHOURTIME) VALUES (5, date_trunc('day', now()) - interval '14 hours'), (2, date_trunc('day', now()) - interval '14 hours'), (4, now() + interval '1 minute');
INSERT INTO T_BAS_USERPRIVACYSTATICS (FUSERID, FINST_CODE, FOPERATIONTIME, FISAGREE, FDBID, FCLIENTTYPE, FIPADDRESS, FVERSION)
  VALUES (100001, 'i1', '2026-12-12 10:00:00', '1', 'db1', 1, '127.0.0.1', '1.0');";

        /// <summary>
        /// User 100001's primary group is 7 ("Finance group") and its organisation id is 1. Group 1
        /// also exists, under another name, so a user list that used the organisation id as a group
        /// would show the wrong name. Role 3 and the GL_Accountant parameter feed the FINUserList
        /// records.
        /// </summary>
        private const string UserRows = @"
INSERT INTO T_SEC_USER (FUSERID, FUSERACCOUNT, FNAME, FPHONE, FEMAIL, FPRIMARYGROUP, FDESCRIPTION, FKDPASSPORTID) VALUES (100001, 'zhang', 'Zhang San', '123', 'z@x', 7, '', 'p1');
INSERT INTO T_SEC_USERGROUP_L (FPKID, FLOCALEID, FNAME) VALUES (7, 2052, 'Finance group'), (1, 2052, 'Org-id group');
INSERT INTO T_ORG_ORGANIZATIONS_L (FPKID, FORGID, FLOCALEID, FNAME) VALUES (1, 1, 2052, 'Head office');
INSERT INTO T_SEC_USERORG (FENTITYID, FUSERID, FORGID) VALUES (1, 100001, 1);
INSERT INTO T_SEC_USERROLEMAP (FENTITYID, FROLEID) VALUES (1, 3);
INSERT INTO T_SEC_ROLE (FROLEID) VALUES (3);
INSERT INTO T_SEC_ROLE_L (FROLEID, FLOCALEID, FNAME) VALUES (3, 2052, 'Accountant');
INSERT INTO T_BAS_USERPARAMETER (FPARAMETEROBJID, FUSERID, FFORMID, FPARAMETERS) VALUES ('UserIdSelectValue', 100001, '', '{""key"":""GL_Accountant""}');
INSERT INTO T_SEC_SYSPERMISSIONINFO (FID, FROLEID, FSUBSYSTEMID) VALUES (1, 3, 'GL');
INSERT INTO T_SEC_SYSPERMISSIONINFOENTRY (FID, FGROUP, FPERMISSIONSTATUS) VALUES (1, '1', '0');
INSERT INTO T_META_SUBSYSTEM (FID) VALUES ('GL');
INSERT INTO T_META_FORMENUMITEM (FID, FVALUE) VALUES ('af6f30ae-8ad4-45d5-9fa9-6da06a690e2c', '1'), ('a1d6b10c-87d4-4fb0-97f8-3fa983f50c44', '0');";

        private readonly DbFixture db;
        /// <summary>
        /// A deep copy taken before the constructor changes anything, so Dispose can undo every
        /// Settings.Set made by the test or the constructor.
        /// </summary>
        private readonly JObject savedSettings;
        private readonly CloudServer site;

        /// <summary>The management site's replacement answers the customer name; the cloud log API is not there,
        /// so the background sender stops at once.</summary>
        public CollectionTests(DbFixture db)
        {
            this.db = db;
            savedSettings = (JObject)Settings.Data.DeepClone();
            // Binding port 0 lets the OS choose a free port; the listener is stopped so that the
            // local server can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The last argument is the customer name that the first test expects in ctx.CustomName
            // after a run.
            site = new CloudServer(port, Path.Combine(Path.GetTempPath(), "none.json"), Path.GetTempPath(), "Collect customer");
            Settings.Set("KDConfiguration.ManagementSiteUrl", "http://127.0.0.1:" + port + "/");
            // Port 1 on loopback has no listener, so connections to the cloud log API fail at
            // once.
            Settings.Set("KDConfiguration.KingdeeApiUrl", "http://127.0.0.1:1/");
            Settings.Set("KDConfiguration.ComputeSiteUrl", "http://127.0.0.1:1/");
        }

        public void Dispose()
        {
            site.Dispose();
            // Runs after the server is disposed; it reloads the snapshot, which also drops
            // settings such as IsPublicCloud set by single tests.
            Settings.Load(savedSettings);
        }

        /// <summary>A fresh database (with or without the stored consent) and a fresh process-wide manager.</summary>
        private Context Fresh(bool agreed = true, string seed = null)
        {
            Context ctx = db.NewContext(false);
            // The database name becomes DBId, so every fresh database has its own id; the
            // cross-database test depends on the two ids differing.
            ctx.DBId = new Npgsql.NpgsqlConnectionStringBuilder(ctx.ConnectionString).Database;
            // The consent parameter for user -1; leaving it out (agreed: false) is how the
            // no-consent test stops storage.
            if (agreed) db.Exec(ctx, "INSERT INTO T_BAS_USERPARAMETER VALUES ('UserExperienceAgreement', -1, '', '1')");
            if (seed != null) db.Exec(ctx, seed);
            // Without this reset the manager from an earlier test, with its loaded config and
            // context, would be reused.
            Service.GetType(Ns + "CollectionManager").GetField("_collectionManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return ctx;
        }

        private static string Entry(object type, string config, string lic = "")
        {
            // type is written unquoted, so callers pass a number, and config must already be JSON
            // text. For example, Entry(17, "[]") gives
            // {"type":17,"lic":"","modifyTime":"2015-09-15 17:00:00.000","config":[]}.
            return "{\"type\":" + type + ",\"lic\":\"" + lic + "\",\"modifyTime\":\"2015-09-15 17:00:00.000\",\"config\":" + config + "}";
        }

        private static string Config(params string[] entries) { return "{\"configs\":[" + string.Join(",", entries) + "]}"; }

        /// <summary>Stores the config as the platform hands it over (GetSendInfo saves it first), then runs the schedule.</summary>
        private static void Run(Context ctx, string config)
        {
            var service = new CloudAnalyseData();
            // GetSendInfo stores the config first; the assertion needs its answer to be an empty
            // object when the server is not online.
            Assert.Equal(0, service.GetSendInfo(ctx, JSONObject.Parse(config), false).Count);
            var param = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IUserParameterService>();
            // Sets the background flag so that the wait after the run can tell when the sender has
            // cleared it back to "0".
            param.Save(ctx, "SendInBackground", -1, "", "", true);
            UploadTests.NewSender();
            // After the schedule, the wait below polls at most 100 times at 50 ms, about 5
            // seconds, and then goes on without failing.
            service.Run(ctx, new Schedule());
            // The background sender finds no cloud log API and stops: wait for it to clear its flag.
            for (int i = 0; i < 100 && param.Load(ctx, "SendInBackground", -1, "") != "0"; i++) System.Threading.Thread.Sleep(50);
        }

        private List<long> Types(Context ctx)
        {
            var list = new List<long>();
            // Types come back in ascending order with duplicates kept. string_agg yields NULL when
            // no rows exist, which gives an empty list.
            string text = (string)db.Scalar(ctx, "SELECT string_agg(FTYPE::text, ',' ORDER BY FTYPE) FROM T_BAS_INFOCOLLECTION");
            if (text != null) list.AddRange(text.Split(',').Select(long.Parse));
            return list;
        }

        /// <summary>
        /// count(*) comes back as a bigint object, so it is converted rather than cast.
        /// </summary>
        private long Count(Context ctx, string sql) { return Convert.ToInt64(db.Scalar(ctx, sql)); }

        private static IInfoCollector Collector(string name)
        {
            // The name is relative to Ns; for example, "Collector.ClientTypeCollector" becomes
            // Kingdee.BOS.App.LogService.Collector.ClientTypeCollector. The true argument allows a
            // non-public constructor.
            return (IInfoCollector)Activator.CreateInstance(Service.GetType(Ns + name), true);
        }

        private static List<CollectorConfig> Configs(InfoCollectorEnum type, string config)
        {
            // One config for the given type, with an empty licence and the config text parsed as a
            // JSON array.
            return new List<CollectorConfig> { new CollectorConfig { InfoCollector = type, Lic = "", Config = JSONArray.Parse(config) } };
        }

        /// <summary>The stored text of a content, as the code's own CollectorAssistant encodes it.</summary>
        private static string Encoded(Context ctx, string text)
        {
            object assistant = Activator.CreateInstance(Service.GetType(Ns + "Collector.CollectorAssistant"), ctx);
            // The private Encrypt method of a CollectorAssistant built for this context is called,
            // so the test compares with the code's own encoding instead of a fixed encoded string.
            return (string)assistant.GetType().GetMethod("Encrypt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(assistant, new object[] { text });
        }

        private static string AllTypes(params int[] types)
        {
            // The global entry comes first. Type 4 gets a table list that includes a missing
            // table, type 8 a count and package size, type 11 an open consumption setting, and
            // every other type an empty array. The result has no outer wrapper; callers add it.
            return string.Join(",", new[] { Entry(0, "[" + Global + "]") }.Concat(types.Select(t =>
                Entry(t, t == 4 ? "[\"T_SEC_USER\",\"T_NOT_THERE\"]" : t == 8 ? "[{\"count\":100000,\"countInOnePackage\":10}]" : t == 11 ? "[{\"isopen\":1,\"consum\":300000}]" : "[]"))));
        }

        // Each configured collector with data gives its rows; the ones without data (LicInfo, IDEBehavior, SpecialBillCount,
        // SMSInfo) give none. T1: before the mend the records were gathered and never stored.
        [Fact]
        public void RunStoresOneRowPerConfiguredCollectorThatHasData()
        {
            // Seeds every source table, then configures the global entry and thirteen collector
            // types.
            Context ctx = Fresh(seed: SourceRows);
            Run(ctx, "{\"configs\":[" + AllTypes(2, 3, 4, 6, 7, 8, 11, 14, 15, 16, 17, 18, 181) + "]}");

            Assert.Equal("Collect customer", ctx.CustomName);
            // Type 17 appears three times, one per online-action (type, date) group. Types 2, 3, 6
            // and 14 store nothing.
            Assert.Equal(new long[] { 4, 7, 8, 11, 15, 16, 17, 17, 17, 18, 181 }, Types(ctx));
            // Every stored content is present and at least 40 characters long, so no record is
            // stored empty.
            Assert.Equal(0, Count(ctx, "SELECT count(*) FROM T_BAS_INFOCOLLECTION WHERE FCONTENT IS NULL OR length(FCONTENT) < 40"));
            // Each statistics table is emptied by its collector once it is read.
            Assert.Equal(0, Count(ctx, "SELECT (SELECT count(*) FROM T_BAS_CLIENTTYPESTATISTIC) + (SELECT count(*) FROM T_BAS_UIPATTERNSTATISTIC)"
                + " + (SELECT count(*) FROM T_BAS_FORGETPWDSTATISTIC) + (SELECT count(*) FROM T_BAS_ONLINEACTIONSTATISTIC) + (SELECT count(*) FROM T_BAS_USERPRIVACYSTATICS)"));
            // Only the future-dated online-history row is left; the two past rows were consumed.
            Assert.Equal(1, Count(ctx, "SELECT count(*) FROM T_SEC_USERONLINEHISNUMB"));
            // The two source rows were merged into one send row marked '1', with count 2 and
            // average 200.
            Assert.Equal(1, Count(ctx, "SELECT count(*) FROM T_BAS_USEREXPERIENCEFORSEND WHERE FSTATUS = '1' AND FOPERATIONCOUNT = 2 AND FAVGRESPONSE = 200"));
        }

        // A new manager (GetInstance) loads the config that an earlier process stored in ICINFOConfig; without one
        // nothing runs and the collectors keep their rows.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RunUsesTheStoredConfig(bool stored)
        {
            Context ctx = Fresh(seed: SourceRows);
            // The stored config holds only type 17, and its JSON has no single quotes, so it can
            // go straight into the SQL literal.
            if (stored) db.Exec(ctx, "INSERT INTO T_BAS_USERPARAMETER VALUES ('ICINFOConfig', -1, '', '" + Config(Entry(17, "[]")) + "')");
            Run(ctx, "{}");
            // Without a stored config the empty config "{}" gives the manager nothing to run, and
            // all four online-action rows remain.
            Assert.Equal(stored ? new long[] { 17, 17, 17 } : new long[0], Types(ctx));
            Assert.Equal(stored ? 0 : 4, Count(ctx, "SELECT count(*) FROM T_BAS_ONLINEACTIONSTATISTIC"));
        }

        /// <summary>
        /// Arguments: collector name relative to Ns, its enum key, its config, the source table
        /// (with a filter where needed) that must be empty afterwards (null skips that check), and
        /// a fragment that the joined contents must contain. In the ClientType case, user 100002's
        /// NULL passport is expected as "".
        /// </summary>
        [Theory]
        [InlineData("Collector.ClientTypeCollector", InfoCollectorEnum.ClientType, "[]", "T_BAS_CLIENTTYPESTATISTIC",
            "{\"productregno\":null,\"prodinstcode\":\"\",\"stcdate\":\"20261212\",\"contents\":[{\"userid\":100001,\"kdpassportid\":\"p1\",\"clienttype\":1,\"authtype\":0},{\"userid\":100002,\"kdpassportid\":\"\",\"clienttype\":2,\"authtype\":1}]}")]
        [InlineData("Collector.UIPatternCollector", InfoCollectorEnum.UIPattern, "[]", "T_BAS_UIPATTERNSTATISTIC",
            "{\"productregno\":null,\"prodinstcode\":\"\",\"stcdate\":\"20261212\",\"contents\":[{\"userid\":100001,\"kdpassportid\":\"p1\",\"clienttype\":1,\"uipattern\":2}]}")]
        [InlineData("Collector.ForgetPwdCollector", InfoCollectorEnum.SafeConfirm, "[]", "T_BAS_FORGETPWDSTATISTIC",
            "{\"productregno\":null,\"prodinstcode\":\"\",\"stcdate\":\"20261212\",\"contents\":[{\"userid\":100001,\"clienttype\":1,\"sendmethor\":\"sms\",\"isresetpwd\":\"1\",\"stctime\":\"20261212\"}]}")]
        [InlineData("Collector.UserAgreementAndPrivacyPolicyCollector", InfoCollectorEnum.UserAgreementAndPrivacyPolicy, "[]", "T_BAS_USERPRIVACYSTATICS",
            "\"contents\":[{\"userid\":\"100001\",\"inst_code\":\"i1\",\"operationtime\":")]
        [InlineData("Collector.OnlineActionCollector", InfoCollectorEnum.OnlineAction, "[]", "T_BAS_ONLINEACTIONSTATISTIC", "\"actionType\":1,\"date\":\"20261212\",\"counts\":2,")]
        [InlineData("Collector.LoggedUserInfoCollector", InfoCollectorEnum.Logged, "[]", "T_SEC_USERONLINEHISNUMB WHERE FHOURTIME < now()", "\"hcounts\":[{\"count\":3,\"time\":\"")]
        [InlineData("Collector.SqlConSumCollector", InfoCollectorEnum.SqlConSum, "[{\"isopen\":1,\"consum\":300000}]", null, "{\"FSQL\":\"select 1\",\"FEXCUTETIME\":\"")]
        [InlineData("TimeCostCollector", InfoCollectorEnum.TimeCost, "[\"T_SEC_USER\",\"T_BAS_SQLTIMECOST\",\"T_NOT_THERE\"]", null, "[[\"T_SEC_USER\",\"0\",null,")]
        [InlineData("Collector.UserOperationCollector", InfoCollectorEnum.UserOperation, "[{\"count\":100000,\"countInOnePackage\":10}]", "T_BAS_USEREXPERIENCEFORSEND WHERE FSTATUS = '0'",
            "\"FFunctions\":[{\"FFunctionKey\":\"BD_MATERIAL.Save\",\"FPreFunctionKey\":\"BD_MATERIAL\",\"statisticalDatas\":[{\"FColumn\":\"Count\",\"FOperationCount\":\"2\"},{\"FColumn\":\"AvgResponse\",\"FFunctionValue\":\"200\"},{\"FColumn\":\"MaxResponse\",\"FFunctionValue\":\"300\"}]}]")]
        public void CollectorGivesItsRecordsFromItsRows(string type, InfoCollectorEnum key, string config, string consumed, string fragment)
        {
            Context ctx = Fresh(seed: SourceRows);
            // The collector is called directly, with no manager, consent or licence involved.
            List<UserBehavior> records = Collector(type).CollectInBackground(ctx, Configs(key, config));
            Assert.NotEmpty(records);
            // Every record must carry the key it was configured with.
            Assert.All(records, r => Assert.Equal(key, r.InfoCollector));
            Assert.Contains(fragment, string.Join("|", records.Select(r => r.Content.ToString())));
            // Proves the collector consumed its source rows; for UserOperation the filter checks
            // that no unsent row with status '0' remains.
            if (consumed != null) Assert.Equal(0, Count(ctx, "SELECT count(*) FROM " + consumed));
        }

        // What nothing in the code feeds collects nothing; IDEBehavior's records come only through SaveUserBehaviors.
        [Theory]
        [InlineData("LicInfoCollector")]
        [InlineData("IDEBehaviorCollector")]
        [InlineData("Collector.SpecialBillDataCollector")]
        [InlineData("Collector.SMSInfoBigDataCollection")]
        [InlineData("Collector.SqlConSumCollector")]
        public void CollectorWithoutSourceGivesNothing(string type)
        {
            Context ctx = Fresh(seed: SourceRows);
            // The type None and the closed isopen setting both count as no source.
            // SqlConSumCollector, given isopen 1 in the theory above, returns the s1 row, so here
            // the config alone makes the difference.
            List<UserBehavior> records = Collector(type).CollectInBackground(ctx, Configs(InfoCollectorEnum.None, "[{\"isopen\":0}]"));
            // Both null and an empty list count as nothing collected.
            Assert.True(records == null || records.Count == 0);
        }

        // The collectors with a day gate, run on their day through the host example under a faked clock
        // (package faketime). T3: the user's groups come from FPRIMARYGROUP, not from the organisation ids.
        [Theory]
        [InlineData("2026-12-01 10:00:00", "UserListCollector", 5, "{\"usermsg\":\"zhang,Zhang San,123,z@x,,Head office,Accountant,Finance group|\",\"customername\":null,")]
        [InlineData("2026-12-01 10:00:00", "BaseDataCollector", 1, "{\"table\":\"T_SEC_USER\",\"totleCount\":\"1\",\"CustomName\":null,")]
        [InlineData("2026-12-15 10:00:00", "FINUserListCollector", 9, "{\"type\":\"r\",\"content\":[{\"FUSERID\":100001,\"FNAME\":\"Zhang San\",\"FKDPASSPORTID\":\"p1\",\"FPARAMETERS\":\"GL_Accountant\"}],")]
        [InlineData("2026-12-15 10:00:00", "FINUserListCollector", 9, "{\"type\":\"l\",\"content\":[{\"FKDPASSPORTID\":\"p1\",\"FUserID\":100001,\"FUserName\":\"Zhang San\"}],")]
        [InlineData("2026-12-14 10:00:00", "UserListCollector", 5, null)]
        [InlineData("2026-12-02 10:00:00", "BaseDataCollector", 1, null)]
        public void DayGatedCollectorOnItsDay(string now, string type, int key, string fragment)
        {
            // On 2026-12-01 the user list and base data are collected, on 2026-12-15 FINUserList
            // gives two records (types "r" and "l"), and on 12-14 or 12-02 nothing is collected.
            Context ctx = Fresh(seed: UserRows);
            string settings = Path.GetTempFileName();
            JObject s = (JObject)Settings.Data.DeepClone();
            // The child process gets a copy of the settings that points its business connection at
            // this test's database.
            s["BizConnection"] = ctx.ConnectionString;
            s["LogConnection"] = "";
            File.WriteAllText(settings, s.ToString());
            string dir = Path.GetDirectoryName(new Uri(typeof(CollectionTests).Assembly.CodeBase).LocalPath);
            // The Host.exe arguments are the collector name, the method, and the configs as JSON
            // in single quotes. The CodeBase directory is where Host.exe sits next to the test
            // assembly.
            var info = new ProcessStartInfo("faketime", "\"" + now + "\" mono \"" + Path.Combine(dir, "Host.exe") + "\" " + type
                + " CollectInBackground \"[{'Config':['T_SEC_USER','T_NOT_THERE'],'InfoCollector':" + key + "}]\"")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.EnvironmentVariables["KD_SETTINGS"] = settings;
            // Tells libfaketime to leave the monotonic clock real, so only the wall-clock date is
            // faked.
            info.EnvironmentVariables["FAKETIME_DONT_FAKE_MONOTONIC"] = "1";
            var p = Process.Start(info);
            // All of stdout is read before WaitForExit, so a full pipe cannot block the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            File.Delete(settings);
            // The records come first; the runtime may add a line of its own at exit under the faked clock.
            JArray records = JArray.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(output)));
            // A null fragment means the day gate must hold the collector back completely.
            if (fragment == null) Assert.Empty(records);
            else Assert.Contains(fragment, string.Join("|", records.Select(r => (string)r["Content"])));
        }

        // Manager-collected records are stored as given (IDEBehavior, a plug-in); the others go to their collector
        // (T2: TimeCost keeps the timing-only counters in T_BAS_SQLTIMECOST); unregistered types are dropped.
        [Fact]
        public void SaveUserBehaviorsStoresManagerRecordsAndHandsOnTheOthers()
        {
            // Three plug-in rows: the test collector, a type name that cannot be loaded, and NULL.
            Context ctx = Fresh(seed: "INSERT INTO T_BAS_ICPLUGININFO VALUES ('Kingdee.BOS.App.LogService.Tests.TestPlugInCollector, Kingdee.BOS.App.LogService.Tests'), ('No.Such.Collector'), (NULL)");
            // Only the timing-only counter is expected in T_BAS_SQLTIMECOST; the other counter
            // does not reach that table.
            var counters = new List<CounterInfo>
            {
                new CounterInfo { IsOnlyRecordTimeConst = true, FunctionKey = "select 2", ExecuteTime = new DateTime(2026, 12, 13, 10, 0, 0), ProcessTime = 50 },
                new CounterInfo { IsOnlyRecordTimeConst = false, FunctionKey = "BD_MATERIAL.Save", PreFunctionKey = "", ExecuteTime = DateTime.Now, ProcessTime = 7 }
            };
            // Four records: IDEBehavior as a string, the plug-in's JSON object, TimeCost counters,
            // and type 10 with no registered collector.
            new CloudAnalyseData().SaveUserBehaviors(ctx, new List<UserBehavior>
            {
                new UserBehavior { InfoCollector = InfoCollectorEnum.IDEBehavior, Content = "{\"form\":\"BD_MATERIAL\"}" },
                new UserBehavior { InfoCollector = (InfoCollectorEnum)50, Content = JSONObject.Parse("{\"p\":1}") },
                new UserBehavior { InfoCollector = InfoCollectorEnum.TimeCost, Content = counters },
                new UserBehavior { InfoCollector = (InfoCollectorEnum)10, Content = "{}" }
            });

            // Only IDEBehavior (stored as FTYPE 3) and the plug-in's type 50 reach
            // T_BAS_INFOCOLLECTION; the TimeCost record and the type 10 record add no row.
            Assert.Equal(new long[] { 3, 50 }, Types(ctx));
            Assert.Equal(Encoded(ctx, "{\"form\":\"BD_MATERIAL\"}"), db.Scalar(ctx, "SELECT FCONTENT FROM T_BAS_INFOCOLLECTION WHERE FTYPE = 3"));
            // PostgreSQL turns the timestamp into text through ||, which gives "2026-12-13
            // 10:00:00" with no fractional part.
            Assert.Equal("select 2|50|2026-12-13 10:00:00", db.Scalar(ctx, "SELECT string_agg(FSQL || '|' || FTIMECOST || '|' || FEXCUTETIME, ';') FROM T_BAS_SQLTIMECOST"));
            // The type name that cannot be loaded is logged under "InfoCollectors-" followed by
            // the name.
            Assert.Contains(Records.Logs, l => l.Category == "InfoCollectors-No.Such.Collector");
        }

        // Both paths reach UserOperationCollector. The registration code is "none", so it refuses: no row.
        [Theory]
        [InlineData(false, false, 0)]
        [InlineData(true, false, 0)]
        public void SaveCouterInfoWritesUserExperience(bool isValidate, bool publicCloud, int rows)
        {
            Context ctx = Fresh();
            ctx.TenantId = "tenant-1";
            ctx.KDPassportId = "p9";
            // Switches the public-cloud setting through Settings; Dispose restores it.
            Settings.Set("IsPublicCloud", publicCloud);
            new CloudAnalyseData().SaveCouterInfo(ctx, new List<CounterInfo>
            {
                new CounterInfo { FunctionKey = "BD_MATERIAL.Save", PreFunctionKey = "BD_MATERIAL", ExecuteTime = new DateTime(2026, 12, 13, 9, 0, 0), ProcessTime = 120 },
                new CounterInfo { IsOnlyRecordTimeConst = true, FunctionKey = "select 1", PreFunctionKey = "", ExecuteTime = DateTime.Now, ProcessTime = 5 }
            }, isValidate);
            // Checks for the exact row that would be written: user 100001, passport p9, period
            // 20261213, and count, maximum and average all from the single 120 ms counter.
            Assert.Equal(rows, Count(ctx, "SELECT count(*) FROM T_BAS_USEREXPERIENCE WHERE FACCOUNTUSER = 100001 AND KDPASSPORTID = 'p9' AND FPERIOD = '20261213'"
                + " AND FFUNCTIONKEY = 'BD_MATERIAL.Save' AND FOPERATIONCOUNT = 1 AND FMAXRESPONSE = 120 AND FAVGRESPONSE = 120 AND FSTATUS = '0'"));
            // The total count also stays at 0, so neither counter is written in any form.
            Assert.Equal(rows, Count(ctx, "SELECT count(*) FROM T_BAS_USEREXPERIENCE"));
        }

        // T4: an entry without "type" is skipped, the entries after it still load. A type None entry is the global
        // config: its collectCount cuts a collector's records unless their type is important.
        [Theory]
        [InlineData("{\"lic\":\"\",\"config\":[]}", "[]", 3)]
        [InlineData("{\"lic\":\"\",\"type\":0,\"modifyTime\":\"2015-09-15 17:00:00.000\",\"config\":[{\"collectCount\":1}]}", "[]", 1)]
        [InlineData("{\"lic\":\"\",\"type\":0,\"modifyTime\":\"2015-09-15 17:00:00.000\",\"config\":[{\"collectCount\":1,\"importentCollectors\":[17]}]}", "[]", 3)]
        public void ConfigEntriesAndCollectCount(string first, string config, int rows)
        {
            // In the first case the untyped entry is skipped and type 17 gives its three rows. In
            // the second, collectCount 1 cuts them to one. In the third, listing 17 as important
            // keeps all three.
            Context ctx = Fresh(seed: SourceRows);
            Run(ctx, Config(first, Entry(17, config)));
            Assert.Equal(rows, Count(ctx, "SELECT count(*) FROM T_BAS_INFOCOLLECTION WHERE FTYPE = 17"));
        }

        // The run prunes rows older than 7 days, except the important types (10, 2, 1).
        [Fact]
        public void RunPrunesOldRowsButKeepsImportantTypes()
        {
            // Row a (type 17, 8 days old) is the only one pruned. b, c and e have important types,
            // and d is only 6 days old. No seeded online actions exist, so the run adds no rows.
            Context ctx = Fresh(seed: "INSERT INTO T_BAS_INFOCOLLECTION VALUES ('a', 17, now() - interval '8 days', 'x'), ('b', 2, now() - interval '8 days', 'x'),"
                + " ('c', 1, now() - interval '30 days', 'x'), ('d', 17, now() - interval '6 days', 'x'), ('e', 10, now() - interval '8 days', NULL)");
            Run(ctx, Config(Entry(0, "[" + Global + "]"), Entry(17, "[]")));
            Assert.Equal("b,c,d,e", db.Scalar(ctx, "SELECT string_agg(FID, ',' ORDER BY FID) FROM T_BAS_INFOCOLLECTION"));
        }

        // Without the stored consent the collectors run (and consume their rows) but nothing is stored.
        [Fact]
        public void NothingIsStoredWithoutConsent()
        {
            Context ctx = Fresh(agreed: false, seed: SourceRows);
            // Collects type 17 while the consent row is missing.
            Run(ctx, Config(AllTypes(17)));
            // A direct save is refused for the same reason.
            new CloudAnalyseData().SaveUserBehaviors(ctx, new List<UserBehavior> { new UserBehavior { InfoCollector = InfoCollectorEnum.IDEBehavior, Content = "{}" } });
            Assert.Empty(Types(ctx));
            // The collector still ran and consumed all four online-action rows, even though
            // nothing was stored.
            Assert.Equal(0, Count(ctx, "SELECT count(*) FROM T_BAS_ONLINEACTIONSTATISTIC"));
        }

        // A licence in the config must equal the registration code, which the stand-in says there is none of:
        // the run refuses, collecting and pruning nothing.
        [Theory]
        [InlineData("LIC-1", "")]
        [InlineData("", "LIC-1")]
        public void LicencedConfigIsRefused(string globalLic, string collectorLic)
        {
            // The old type-17 row is 8 days old, so a run that prunes removes it.
            Context ctx = Fresh(seed: SourceRows + "INSERT INTO T_BAS_INFOCOLLECTION VALUES ('old', 17, now() - interval '8 days', 'x');");
            Run(ctx, Config(Entry(0, "[" + Global + "]", globalLic), Entry(17, "[]", collectorLic)));
            new CloudAnalyseData().SaveUserBehaviors(ctx, new List<UserBehavior> { new UserBehavior { InfoCollector = InfoCollectorEnum.IDEBehavior, Content = "{}" } });
            // With a global licence, the old row stays and the later IDEBehavior record is not
            // stored. With only the collector's licence, the old row is pruned and the IDEBehavior
            // record (type 3) is stored.
            Assert.Equal(globalLic == "" ? new long[] { 3 } : new long[] { 17 }, Types(ctx));
            // In both cases the type-17 collector never runs, so all four online-action rows stay.
            Assert.Equal(4, Count(ctx, "SELECT count(*) FROM T_BAS_ONLINEACTIONSTATISTIC"));
        }

        // Plug-in collectors named in T_BAS_ICPLUGININFO run in the background when their type is configured.
        [Fact]
        public void ConfiguredPlugInCollectsInBackground()
        {
            // Assembly-qualified, so PlugInUtil finds the test type through Type.GetType.
            Context ctx = Fresh(seed: "INSERT INTO T_BAS_ICPLUGININFO VALUES ('Kingdee.BOS.App.LogService.Tests.TestPlugInCollector, Kingdee.BOS.App.LogService.Tests')");
            Run(ctx, Config(Entry(0, "[" + Global + "]"), Entry(50, "[]")));
            Assert.Equal(new long[] { 50 }, Types(ctx));
        }

        // Another database's call while a run collects does not move the run's records (or its pruning) to that database.
        [Fact]
        public void CollectionStaysOnItsDatabaseWhenAnotherDatabaseCallsMeanwhile()
        {
            // Created first; the second Fresh resets the manager again, so the run belongs to ctx.
            Context other = Fresh();
            Context ctx = Fresh(seed: "INSERT INTO T_BAS_ICPLUGININFO VALUES ('Kingdee.BOS.App.LogService.Tests.TestPlugInCollector, Kingdee.BOS.App.LogService.Tests')");
            TestPlugInCollector.Entered.Reset();
            TestPlugInCollector.Hold = new System.Threading.ManualResetEventSlim();
            try
            {
                // The run goes on a worker thread because the plug-in collector blocks it in the
                // middle of collection.
                var run = System.Threading.Tasks.Task.Run(() => Run(ctx, Config(Entry(0, "[" + Global + "]"), Entry(50, "[]"))));
                // Waits until the run is inside collection before the other database calls the
                // service.
                Assert.True(TestPlugInCollector.Entered.Wait(30000));
                new CloudAnalyseData().GetICConfigFromService(other);
                TestPlugInCollector.Hold.Set();
                // Waits for the full run, including its storing step, before checking where the
                // rows went.
                run.Wait();
            }
            finally { TestPlugInCollector.Hold = null; }
            Assert.Equal(new long[] { 50 }, Types(ctx));
            // The other database, which called the service during the run, got none of the run's
            // rows.
            Assert.Empty(Types(other));
        }
    }
}
