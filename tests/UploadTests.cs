// Usage-data upload (issue 8): the background sender started by CloudAnalyseData.Run, and the client-side calls
// of ICloudAnalyseDataService, against the cloud endpoints' replacement (stubs/CloudServer) on a free port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.App.LogService;
using Kingdee.BOS.App.LogService.Collector.InfoModel;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Stubs;
using Kingdee.BOS.Stubs.Cloud;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Tests the usage-data upload against a local CloudServer on a free loopback port. The constructor
/// points each cloud URL setting at that server, writes the collector config it serves, and resets
/// the process-wide sender; Dispose puts the settings back and deletes the temp directory. Each
/// test seeds rows into T_BAS_INFOCOLLECTION under a fresh database id, then either runs the job or
/// calls CloudAnalyseData directly. It reads back the blocks the server stored under "up", sorted
/// by file name. Block sizes are counted without licence records, so the same size checks hold
/// whether or not a licence record is present.
/// </summary>
public class UploadTests : IClassFixture<DbFixture>, IDisposable
{
    /// <summary>
    /// Configuration keys redirected to the local server; their earlier values are kept in saved
    /// and restored in Dispose.
    /// </summary>
    private static readonly string[] UrlKeys = { "KingdeeApiUrl", "ComputeSiteUrl", "ManagementSiteUrl", "GenuineUrl" };
    private readonly DbFixture db;
    private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
    /// <summary>
    /// A GUID per test instance keeps config.json and the "up" folder of uploaded blocks apart from
    /// any other run.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "upload-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string url;
    private readonly CloudServer server;
    private readonly IUserParameterService param = Kingdee.BOS.App.ServiceHelper.GetService<IUserParameterService>();

    public UploadTests(DbFixture db)
    {
        this.db = db;
        // Binding port 0 lets the OS pick a free port; the probe is stopped right away so
        // CloudServer can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = "http://127.0.0.1:" + port + "/";
        foreach (string k in UrlKeys)
        {
            saved[k] = Settings.Get("KDConfiguration." + k);
            Settings.Set("KDConfiguration." + k, url);
        }
        Directory.CreateDirectory(dir);
        // The config file must exist before CloudServer is built with its path; Config(2, 2) gives
        // blocks of two rows and two client slots.
        File.WriteAllText(Path.Combine(dir, "config.json"), Config(2, 2).ToJSONString());
        server = new CloudServer(port, Path.Combine(dir, "config.json"), Path.Combine(dir, "up"), "Test customer");
        NewSender();
    }

    /// <summary>The sender is one per process and keeps the databases it was given; each test starts with a new one,
    /// as a new server process would, so no database of an earlier test (since dropped) is still queued.</summary>
    internal static void NewSender()
    {
        // GetType or GetField returns null if the type or field name does not match, and the
        // chained call then throws NullReferenceException.
        typeof(CloudAnalyseData).Assembly.GetType("Kingdee.BOS.App.LogService.BackgroundUESender")
            .GetField("_self", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    public void Dispose()
    {
        server.Dispose();
        // GetSendInfo with its last argument true uses the Application state of
        // HttpContext.Current, so one test's hand-made context is cleared before the next test
        // runs.
        HttpContext.Current = null;
        foreach (var kv in saved) Settings.Set("KDConfiguration." + kv.Key, kv.Value);
        Directory.Delete(dir, true);
    }

    /// <summary>The collector config: one global entry.</summary>
    private static JSONObject Config(int singleBlockSize, int clientNo)
    {
        // Only singleBlockSize and clientNo vary. Config(2, 5), for example, yields one entry of
        // type 0 whose config says blocks of 2 rows and 5 client slots.
        return JSONObject.Parse("{\"configs\":[{\"type\":0,\"lic\":\"\",\"modifyTime\":\"2015-09-15 17:00:00.000\",\"config\":"
            + "[{\"sendCount\":300,\"singleBlockSize\":" + singleBlockSize + ",\"clientNo\":" + clientNo + "}]}]}");
    }

    private Context NewCtx()
    {
        Context ctx = db.NewContext(false);
        // A random 8-character id per context keeps each test's stored parameters and rows
        // separate from those of other tests.
        ctx.DBId = "upload_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        return ctx;
    }

    /// <summary>Rows of type 3 (IDEBehavior), "m1".."mN" in time order, plus blank ones that are never sent.</summary>
    private void Seed(Context ctx, int rows, int blank = 0)
    {
        // Seed(ctx, 5, 1) inserts r1..r6: r1..r5 carry m1..m5, and r6 has an empty message. Row i
        // is stamped now() plus i seconds, so time order matches m1..mN.
        for (int i = 1; i <= rows + blank; i++)
            db.Exec(ctx, string.Format("INSERT INTO T_BAS_INFOCOLLECTION VALUES ('r{0}', 3, now() + interval '{0} second', '{1}')",
                i, i <= rows ? "m" + i : ""));
    }

    private long Rows(Context ctx) { return (long)db.Scalar(ctx, "SELECT count(*) FROM T_BAS_INFOCOLLECTION"); }

    /// <summary>The uploaded blocks, in the order received.</summary>
    private List<JArray> Uploads()
    {
        return Directory.GetFiles(Path.Combine(dir, "up")).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => JArray.Parse(File.ReadAllText(f))).ToList();
    }

    private static int[] Sizes(IEnumerable<JArray> blocks)
    {
        // A block such as [idebehavior, licinfo] counts as 1, so a licence record closing a block
        // does not change its size.
        return blocks.Select(b => b.Count(e => (string)e["logtype"] != "licinfo")).ToArray();
    }

    /// <summary>Runs the job as the scheduler does and waits for the sender's chain to clear its flag.</summary>
    private void RunAndWait(Context ctx)
    {
        // The flag is set to true before the run; the sender's chain is expected to reset it to
        // "0" when it ends.
        param.Save(ctx, "SendInBackground", -1, "", "", true);
        new CloudAnalyseData().Run(ctx, new Schedule());
        // Polls at most 600 times every 100 ms, about a minute; if the flag never clears, the
        // assert below fails.
        for (int i = 0; i < 600 && param.Load(ctx, "SendInBackground", -1, "") != "0"; i++) Thread.Sleep(100);
        Assert.Equal("0", param.Load(ctx, "SendInBackground", -1, ""));
        Thread.Sleep(300);
    }

    [Fact]
    public void Run_FetchesConfig_UploadsRowsInBlocks_SendsKeepAlive_AndEmptiesTable()
    {
        Context ctx = NewCtx();
        Seed(ctx, 3);
        // The keep-alive goes out once 10 minutes have passed since the last one.
        Type sender = typeof(CloudAnalyseData).Assembly.GetType("Kingdee.BOS.App.LogService.BackgroundUESender");
        // Getting the instance first lets the test set private fields on the same object that Run
        // will use. A last keep-alive time of DateTime.MinValue makes the 10 minutes long past,
        // and the keep-alive URL is pointed at the local server.
        object self = sender.GetMethod("GetInstance").Invoke(null, new object[] { null, null });
        sender.GetField("_lastTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(self, DateTime.MinValue);
        sender.GetField("_keepActivityURL", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(self, url);

        RunAndWait(ctx);

        Assert.Equal("Test customer", ctx.CustomName);
        JObject stored = JObject.Parse(param.Load(ctx, "ICINFOConfig", -1, ""));
        Assert.Equal(2, (int)stored["configs"][0]["config"][0]["singleBlockSize"]);
        Assert.NotNull(stored["syncTime"]);
        List<JArray> blocks = Uploads();
        // Three rows in blocks of two arrive as one block of 2, then one block of 1.
        Assert.Equal(new[] { 2, 1 }, Sizes(blocks));
        Assert.Equal(new[] { "m1", "m2", "m3" }, blocks.SelectMany(b => b).Where(e => (string)e["logtype"] == "idebehavior")
            .Select(e => (string)e["message"]).ToArray());
        Assert.Equal(0L, Rows(ctx));
        Assert.True(server.KeepAlives >= 1);
    }

    [Fact]
    public void Run_AReplyWithoutDescriptionStopsTheChain_TheNextRunSendsTheRest()
    {
        Context ctx = NewCtx();
        // Blocks of one row, so the reply to the first block decides whether the second is sent.
        File.WriteAllText(Path.Combine(dir, "config.json"), Config(1, 2).ToJSONString());
        Seed(ctx, 2);
        // This reply has no "description", which ends the chain after the first block.
        server.UploadReply = "{\"code\":1,\"message\":\"quota exceeded\"}";

        RunAndWait(ctx);

        Assert.Equal(new[] { 1 }, Sizes(Uploads()));
        Assert.Equal(0L, Rows(ctx));   // every row read was deleted before sending

        server.UploadReply = "{\"description\":\"ok\"}";
        RunAndWait(ctx);

        // The table is already empty, yet the second run uploads m2, so the unsent row is kept
        // outside the table between runs.
        Assert.Equal("m2", (string)Uploads().Last().First(e => (string)e["logtype"] == "idebehavior")["message"]);
    }

    [Fact]
    public void GenSendParameters_GenuineCheckFirst_ThenBlocksOfSingleBlockSize()
    {
        Context ctx = NewCtx();
        var service = new CloudAnalyseData();
        Assert.Empty(service.GetSendInfo(ctx, Config(2, 5), false));   // no internet: only the config is kept
        Seed(ctx, 5, 1);

        // Uses the config stored by GetSendInfo above. Five non-blank rows in blocks of two give
        // sizes 2, 2 and 1, and the blank row is left out.
        JSONArray p = service.GenSendParameters(ctx);

        // The genuine check always comes first; every entry after it is an upload block.
        var check = (JSONObject)p[0];
        Assert.Equal(url + "genuineCheck.asp", check["url"]);
        Assert.Equal(true, check["needcallback"]);
        // The check's data is form-encoded, and its "req" field holds JSON carrying the database
        // id.
        string req = HttpUtility.ParseQueryString((string)check["data"])["req"];
        Assert.Equal(ctx.DBId, (string)JObject.Parse(req)["dbid"]);
        List<JSONObject> sends = p.Skip(1).Cast<JSONObject>().ToList();
        // Every block goes to the same upload path, with empty client_id and client_secret values.
        Assert.All(sends, s => Assert.Equal(url + "kdcs/syslog/log/no_format?client_id=&client_secret=", s["url"]));
        List<JArray> blocks = sends.Select(s => JArray.Parse((string)s["data"])).ToList();
        Assert.Equal(new[] { 2, 2, 1 }, Sizes(blocks));
        Assert.Equal(1L, Rows(ctx));   // the blank row is neither sent nor deleted
    }

    // The licence record goes out on the 1st and the 15th, closing the last block: run through the host example
    // under a faked clock (package faketime). Its details are never ready.
    [Theory]
    [InlineData("2026-12-01 10:00:00", true)]
    [InlineData("2026-12-14 10:00:00", false)]
    public void GenSendParameters_LicenceRecordClosesTheLastBlockOnItsDays(string now, bool licence)
    {
        Context ctx = NewCtx();
        // Stores the config that the host process will read from the same database.
        new CloudAnalyseData().GetSendInfo(ctx, Config(2, 5), false);
        Seed(ctx, 3);
        string settings = Path.Combine(dir, "settings.json");
        // A copy of the current settings, pointed at this context's connection and database id, is
        // passed to the host through KD_SETTINGS.
        JObject s = (JObject)Settings.Data.DeepClone();
        s["BizConnection"] = ctx.ConnectionString;
        s["LogConnection"] = "";
        s["DBId"] = ctx.DBId;
        File.WriteAllText(settings, s.ToString());
        string bin = Path.GetDirectoryName(new Uri(typeof(UploadTests).Assembly.CodeBase).LocalPath);
        var info = new System.Diagnostics.ProcessStartInfo("faketime", "\"" + now + "\" mono \"" + Path.Combine(bin, "Host.exe")
            + "\" CloudAnalyseData GenSendParameters") { RedirectStandardOutput = true, UseShellExecute = false };
        info.EnvironmentVariables["KD_SETTINGS"] = settings;
        // Only wall-clock time is faked; the monotonic clock stays real for timers and waits.
        info.EnvironmentVariables["FAKETIME_DONT_FAKE_MONOTONIC"] = "1";
        var process = System.Diagnostics.Process.Start(info);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child while the test waits.
        JArray p = JArray.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(process.StandardOutput.ReadToEnd())));
        process.WaitForExit();

        List<JArray> blocks = p.Skip(1).Select(x => JArray.Parse((string)x["data"])).ToList();
        // Three rows in blocks of two give sizes 2 and 1 on both days, because Sizes skips the
        // licence record.
        Assert.Equal(new[] { 2, 1 }, Sizes(blocks));
        JToken last = blocks.Last().Last();
        Assert.Equal(licence, (string)last["logtype"] == "licinfo");
        if (licence)
        {
            JObject detail = JObject.Parse((string)last["message"]);
            Assert.Equal(ctx.DBId, (string)detail["Account"]);
            // The record names the database as the account but carries empty licence details.
            Assert.Equal("", (string)detail["LicInfo"]);
        }
    }

    [Fact]
    public void GetSendInfo_AdmitsClientNoUsers_ASlotFreesAfter20Minutes()
    {
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        // GetSendInfo keeps its admitted users in HttpContext.Current.Application, so a hand-made
        // context is installed for the test.
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        Context ctx = NewCtx();
        Seed(ctx, 1);
        var service = new CloudAnalyseData();
        // Each call sets the user id and then asks with two client slots and one-row blocks.
        Func<long, JSONObject> ask = user => { ctx.UserId = user; return service.GetSendInfo(ctx, Config(6, 2), true); };

        JSONObject first = ask(1);
        Assert.Equal("RedirectRequest", first["actionname"]);
        var p = (JSONArray)first["params"];
        Assert.Equal(2, p.Count);   // genuine check, one block
        Assert.Equal("m1", (string)JArray.Parse((string)((JSONObject)p[1])["data"])[0]["message"]);
        // User 2 gets a slot but only the genuine check, because user 1 already took the single
        // row.
        Assert.Single((JSONArray)ask(2)["params"]);
        // Both slots are taken, so user 3 gets an empty result.
        Assert.Empty(ask(3));
        Assert.NotEmpty(ask(1));   // a user in the list keeps its slot

        var users = (List<SendUserInfo>)HttpContext.Current.Application[ApplicationConst.GetDBSendUserExpaInfo(ctx.DBId)];
        // A send 19 minutes ago still holds the slot, while 21 minutes ago frees it for user 3.
        users.Single(u => u.UserId == 2).sendTime = DateTime.Now.AddMinutes(-19);
        Assert.Empty(ask(3));
        users.Single(u => u.UserId == 2).sendTime = DateTime.Now.AddMinutes(-21);
        Assert.NotEmpty(ask(3));
    }

    [Fact]
    public void GetCloudValidateInfo_BuildsTheGenuineCheck_WhichTheReplacementRefuses()
    {
        Context ctx = NewCtx();
        var service = new CloudAnalyseData();

        JSONObject r = service.GetCloudValidateInfo(ctx, null, true, "127.0.0.1");

        Assert.Equal("RequestInternetHttp", r["actionname"]);
        var check = (JSONObject)((JSONArray)r["params"]).Single();
        Assert.Equal("application/x-www-form-urlencoded", check["contentType"]);
        Assert.Equal(true, check["toRctCaBak"]);
        var form = HttpUtility.ParseQueryString((string)check["data"]);
        Assert.Equal("127.0.0.1", form["ip"]);
        // No registration code is set, so "regCode" is absent from the request.
        Assert.Null((string)JObject.Parse(form["req"])["regCode"]);
        // Posting the built check to the local server is refused with 403 Forbidden.
        var refused = Assert.Throws<WebException>(() => new WebClient().UploadString((string)check["url"], (string)check["data"]));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);

        Settings.Set("KDConfiguration.IsManagementSite", true);
        // On a management site no check is built; the setting is set back to false afterwards.
        try { Assert.Empty(service.GetCloudValidateInfo(ctx, null, true, "127.0.0.1")); }
        finally { Settings.Set("KDConfiguration.IsManagementSite", false); }
    }

    [Theory]
    [InlineData(0.0, true)]
    [InlineData(-2.9, true)]
    [InlineData(-3.1, false)]
    [InlineData(null, false)]
    public void GetICConfigFromService_HandsOnAStoredConfigUpTo3DaysOld(double? syncDays, bool handedOn)
    {
        Context ctx = NewCtx();
        JSONObject config = Config(6, 5);
        // The sync time uses the "yyyy-MM-dd HH:mm:ss" format. At -2.9 days the config is handed
        // on, at -3.1 days it is not, and with no syncTime it is not.
        if (syncDays.HasValue) config["syncTime"] = DateTime.Now.AddDays(syncDays.Value).ToString("yyyy-MM-dd HH:mm:ss");
        param.Save(ctx, "ICINFOConfig", -1, config.ToJSONString(), "", true);

        JSONObject r = new CloudAnalyseData().GetICConfigFromService(ctx);

        Assert.Equal("RedirectRequest", r["actionname"]);
        // When the stored config is not handed on, ICConfig is an empty string.
        Assert.Equal(handedOn ? config.ToJSONString() : "", ((JSONObject)((JSONArray)r["params"])[0])["ICConfig"]);
    }
}
