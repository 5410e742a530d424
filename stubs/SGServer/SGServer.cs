// Stand-in for the SkylineGlobe server and its upload service, which cannot be had here.
// It answers what SGLoginHelper and SGUploadManager call (connectsg, Settings, Ping,
// GetNewUploadIdentifier, GetResumeUploadIdentifier, GetMetaData, UploadSlice, ImportLayer)
// on 127.0.0.1 only, and keeps sessions, stored bytes, metadata and catalog ids for real.
// Its sign-in is a plain stand-in: one account, given when it starts.
// Run: mono SGServer.exe <port> <user> <password> [<dataFolder>] [<idleSeconds>]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using RENNOTIA.UploadService;

namespace RENNOTIA.Stubs
{
    public class SGServer
    {
        public const string Version = "7.0.0-stub";

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_User;
        private readonly string m_Password;
        private readonly TimeSpan m_IdleTime;
        private readonly Object o_Lock = new Object();

        private readonly Dictionary<string, string> m_Sessions = new Dictionary<string, string>(); // SGAuth token -> user
        private readonly Dictionary<string, List<FileData>> m_Uploads = new Dictionary<string, List<FileData>>(); // upload id -> files sent under it
        private readonly List<Tuple<string, string, FileData>> m_Entries = new List<Tuple<string, string, FileData>>(); // upload id, extraParams, main file or inner layer; oldest first
        private long m_CatalogId = 0;

        public string BaseUrl { get; private set; }
        public string UploadServiceUrl { get; private set; }
        public string DataFolder { get; private set; }

        public SGServer(int port, string user, string password, string dataFolder = null, int idleSeconds = 5)
        {
            m_User = user;
            m_Password = password;
            m_IdleTime = TimeSpan.FromSeconds(idleSeconds);
            BaseUrl = string.Format("http://127.0.0.1:{0}/sg", port);
            UploadServiceUrl = string.Format("http://127.0.0.1:{0}/upload", port);
            DataFolder = Path.GetFullPath(dataFolder ?? Path.Combine(Path.GetTempPath(), "SGServer-" + Guid.NewGuid().ToString("N")));
            m_Listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SGServer.exe <port> <user> <password> [<dataFolder>] [<idleSeconds>]");
                Environment.Exit(2);
            }
            var server = new SGServer(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? args[3] : null, args.Length > 4 ? int.Parse(args[4]) : 5);
            server.Start();
            Console.WriteLine("SkylineGlobe stand-in at {0} (upload service {1}), data in {2}", server.BaseUrl, server.UploadServiceUrl, server.DataFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(DataFolder);
            m_Listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "SGServer" }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string body;
            try
            {
                string raw = ctx.Request.RawUrl;
                int q = raw.IndexOf('?');
                string route = (q < 0 ? raw : raw.Substring(0, q)).Trim('/');
                NameValueCollection query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q));
                string user = SessionUser(ctx.Request.Headers["Cookie"]);

                if (route == "sg/connectsg")
                    body = ConnectSG(ctx);
                else if (route == "upload/Ping")
                    body = "";
                else if (user == null)
                    throw new HttpException(401, "Unauthorized: the cookie is not a live session");
                else
                    body = new JavaScriptSerializer().Serialize(Answer(route, query, user, ctx));
                ctx.Response.StatusCode = 200;
            }
            catch (HttpException ex)
            {
                ctx.Response.StatusCode = ex.GetHttpCode();
                body = ex.Message;
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 400;
                body = ex.Message;
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                ctx.Response.Abort();
            }
        }

        private object Answer(string route, NameValueCollection query, string user, HttpListenerContext ctx)
        {
            switch (route)
            {
                case "sg/Settings":
                    if (query["key"] != "UploadServiceUrl")
                        throw new HttpException(404, "Unknown setting: " + query["key"]);
                    return new { value = UploadServiceUrl };
                case "upload/GetNewUploadIdentifier":
                    lock (o_Lock)
                    {
                        string iden = Guid.NewGuid().ToString("N");
                        m_Uploads.Add(iden, new List<FileData>());
                        return iden;
                    }
                case "upload/GetResumeUploadIdentifier":
                    lock (o_Lock)
                    {
                        var entry = m_Entries.LastOrDefault(x => x.Item3.RelativePath == query["relativePath"] && x.Item3.CatalogId == -1);
                        if (entry == null)
                            throw new HttpException(404, "No upload to resume for " + query["relativePath"]);
                        return entry.Item1;
                    }
                case "upload/GetMetaData":
                    lock (o_Lock)
                    {
                        string[] paths = (query["relativePath"] ?? "").Split('|');
                        string hash = query["hashcode"];
                        return m_Entries.Select(x => x.Item3).Where(x => paths.Contains(x.RelativePath) && (string.IsNullOrEmpty(hash) || x.FileHash == hash)).ToList();
                    }
                case "upload/UploadSlice":
                    return new List<FileData> { UploadSlice(query, user, ctx) };
                case "upload/ImportLayer":
                    return new List<FileData> { ImportLayer(query) };
            }
            throw new HttpException(404, "Unknown route: " + route);
        }

        private string ConnectSG(HttpListenerContext ctx)
        {
            var login = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
            Match cookie = Regex.Match(login["Cookie"] ?? "", @"SGAuth=([^; ]+)");
            if (login["Disconnect"] == "true")
            {
                lock (o_Lock)
                    m_Sessions.Remove(cookie.Groups[1].Value);
                return "";
            }
            if (!string.IsNullOrEmpty(login["Cookie"]))
                return SessionUser(login["Cookie"]) == null ? "false" : "true";
            if (login["Username"] != m_User || login["Password"] != m_Password)
                throw new HttpException(530, "Wrong user name or password");

            string token = Guid.NewGuid().ToString("N");
            lock (o_Lock)
                m_Sessions.Add(token, m_User);
            ctx.Response.AppendHeader("Set-Cookie", "SGAuth=" + token + "; path=/");
            return "version=" + Version + "; connectedusername=" + m_User;
        }

        private string SessionUser(string cookie)
        {
            Match find = Regex.Match(cookie ?? "", @"SGAuth=([^; ]+)");
            string user = null;
            lock (o_Lock)
                m_Sessions.TryGetValue(find.Groups[1].Value, out user);
            return user;
        }

        private FileData UploadSlice(NameValueCollection query, string user, HttpListenerContext ctx)
        {
            Stream input = ctx.Request.InputStream;
            string iden = query["uploadIden"];
            long sliceStart = long.Parse(query["sliceStart"]);
            long sliceSize = long.Parse(query["sliceSize"]);
            FileData fd;
            lock (o_Lock)
            {
                List<FileData> files;
                if (!m_Uploads.TryGetValue(iden ?? "", out files))
                    throw new HttpException(404, "Unknown upload identifier: " + iden);
                fd = files.Find(x => x.RelativePath == query["relativePath"]);
                if (fd == null)
                {
                    fd = new FileData { FileName = Path.GetFileName(query["relativePath"]), RelativePath = query["relativePath"], CatalogId = -1, Owner = user, RelativeItems = new List<FileData>() };
                    files.Add(fd);
                }
                fd.OriginalSize = long.Parse(query["totalSize"]);
                if (!string.IsNullOrEmpty(query["fileHash"]) && fd.FileHash == null)
                {
                    // the main file comes last: the files sent before it are its trailers
                    fd.FileHash = query["fileHash"];
                    fd.RelativeItems = files.Where(x => x != fd).ToList();
                    m_Entries.Add(Tuple.Create(iden, query["extraParams"] ?? "", fd));
                }
            }

            string stored = Path.Combine(DataFolder, iden, fd.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            using (var fs = new FileStream(stored, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.Seek(sliceStart, SeekOrigin.Begin);
                byte[] buffer = new byte[8192];
                long received = 0;
                while (received < sliceSize)
                {
                    // a body that ends early or stalls past the idle time is cut off: what came is kept, the connection is closed
                    var read = input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, sliceSize - received));
                    try
                    {
                        if (!read.Wait(m_IdleTime) || read.Result <= 0)
                            break;
                    }
                    catch (AggregateException)
                    {
                        break;
                    }
                    fs.Write(buffer, 0, read.Result);
                    fs.Flush();
                    received += read.Result;
                    fd.CurrentSize = sliceStart + received;
                }
                ctx.Response.KeepAlive = received == sliceSize;
            }
            return fd;
        }

        private FileData ImportLayer(NameValueCollection query)
        {
            string relativePath = query["relativePath"];
            int sep = relativePath.IndexOfAny(new[] { '/', '\\' });
            string uploaded = sep < 0 ? relativePath : relativePath.Substring(0, sep);
            lock (o_Lock)
            {
                var entry = m_Entries.LastOrDefault(x => x.Item3.RelativePath == uploaded && x.Item3.CurrentSize == x.Item3.OriginalSize);
                if (entry == null)
                    throw new HttpException(404, "Cannot catalog " + relativePath + ": no complete upload of " + uploaded);

                FileData fd = entry.Item3;
                if (sep >= 0)
                {
                    // the inner layer of an uploaded zip, found under the folder's name with the folder's hash
                    string innerHash = entry.Item2.Split(',').Where(x => x.StartsWith("innerLayerHash:")).Select(x => x.Substring("innerLayerHash:".Length)).FirstOrDefault();
                    fd = new FileData { FileName = relativePath.Substring(sep + 1), RelativePath = Path.GetFileNameWithoutExtension(uploaded), CurrentSize = fd.CurrentSize, OriginalSize = fd.OriginalSize, FileHash = innerHash, Owner = fd.Owner, RelativeItems = new List<FileData>() };
                    m_Entries.Add(Tuple.Create(entry.Item1, "", fd));
                    entry.Item3.RelativeItems.Add(fd);
                }
                fd.CatalogId = ++m_CatalogId;
                fd.CatalogIdOut = fd.CatalogId.ToString();
                fd.LayerName = query["layerName"];
                fd.ReadPermission = int.Parse(query["read"]);
                fd.WritePermission = int.Parse(query["write"]);
                fd.LayerType = query["fileType"];
                return fd;
            }
        }
    }
}
