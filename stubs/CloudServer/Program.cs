// Stand-in for the maker's cloud endpoints: the cloud log API (KingdeeApiUrl: collector config and uploads), the
// compute site (ComputeSiteUrl: keep-alive), the management site (ManagementSiteUrl: customer name, licence info)
// and the genuine check (GenuineUrl). A small HTTP server on 127.0.0.1 that answers from the data it holds.
//   mono CloudServer.exe [settings.json]     (else KD_SETTINGS, else settings.json beside CloudServer.exe)
// Settings, section "CloudServer": Port (18080), ConfigFile (icconfig.json), UploadFolder (cloud-uploads),
// CustomName, UploadReply; relative paths are taken from the folder of CloudServer.exe.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Stubs.Cloud
{
    public class CloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string configFile;
        private readonly string uploadFolder;
        private readonly string customName;
        private int uploads;
        private int keepAlives;

        /// <summary>The answer to an upload: the sender goes on only if it contains "description".</summary>
        public string UploadReply { get; set; }

        /// <summary>Where each request is noted (the console when run as a program).</summary>
        public TextWriter Log { get; set; }

        /// <summary>Keep-alive requests answered so far.</summary>
        public int KeepAlives { get { return keepAlives; } }

        public CloudServer(int port, string configFile, string uploadFolder, string customName,
            string uploadReply = "{\"code\":0,\"description\":\"received\"}")
        {
            this.configFile = configFile;
            this.uploadFolder = uploadFolder;
            this.customName = customName;
            UploadReply = uploadReply;
            Directory.CreateDirectory(uploadFolder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("KD_SETTINGS");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(path)) path = Path.Combine(baseDir, "settings.json");
            JObject all = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            JObject s = all["CloudServer"] as JObject ?? new JObject();
            int port = (int?)s["Port"] ?? 18080;
            string config = Path.Combine(baseDir, (string)s["ConfigFile"] ?? "icconfig.json");
            string folder = Path.Combine(baseDir, (string)s["UploadFolder"] ?? "cloud-uploads");
            string name = (string)s["CustomName"] ?? "Local customer";
            string reply = (string)s["UploadReply"];
            using (var server = reply == null ? new CloudServer(port, config, folder, name) : new CloudServer(port, config, folder, name, reply))
            {
                server.Log = Console.Out;
                Console.WriteLine("Listening on http://127.0.0.1:" + port + "/, uploads in " + folder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(c); }
                catch (Exception ex) { try { Reply(c, 500, ex.Message); } catch (Exception) { } }
            }
        }

        private void Answer(HttpListenerContext c)
        {
            // The callers join the base URLs with "/kcloudlog" and "kdcs/": repeated slashes are one.
            string route = Regex.Replace(c.Request.Url.AbsolutePath, "/+", "/").TrimEnd('/').ToLowerInvariant();
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            if (Log != null) Log.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " (" + body.Length + " chars)");
            switch (route)
            {
                case "/kcloudlog/config":
                    if (File.Exists(configFile)) Reply(c, 200, File.ReadAllText(configFile));
                    else Reply(c, 404, "no collector config");
                    break;
                case "/kdcs/syslog/log/no_format":
                    int n = Interlocked.Increment(ref uploads);
                    File.WriteAllText(Path.Combine(uploadFolder,
                        string.Format("{0:yyyyMMdd-HHmmss-fff}-{1:D4}.json", DateTime.Now, n)), body, new UTF8Encoding(false));
                    Reply(c, 200, UploadReply);
                    break;
                case "/productmodel/customname":
                    Reply(c, 200, JsonConvert.SerializeObject(new { Successful = true, Result = customName }));
                    break;
                case "/productmodel/licrefinfo":
                case "/genuinecheck.asp":
                    // Licence checks: always refused.
                    Reply(c, 403, JsonConvert.SerializeObject(new { Successful = false, Message = "refused" }));
                    break;
                case "":
                    Interlocked.Increment(ref keepAlives);
                    Reply(c, 200, "ok");
                    break;
                default:
                    Reply(c, 404, "not found");
                    break;
            }
        }

        private static void Reply(HttpListenerContext c, int status, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status;
            c.Response.ContentType = text.StartsWith("{") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }
}
