// Example caller of RENNOTIA.UploadServiceAPI: logs in to SkylineGlobe, uploads each path,
// prints the upload events and the layer metadata, then disconnects.
// Run: mono UploadExample.exe <sgUrl> <user> <password> <path> [<path> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RENNOTIA.UploadServiceAPI;

namespace UploadExample
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: UploadExample.exe <sgUrl> <user> <password> <path> [<path> ...]");
                return 2;
            }
            string sgUrl = args[0];
            string[] paths = args.Skip(3).Select(Path.GetFullPath).ToArray();

            var login = new SGLoginHelper();
            string cookie;
            try
            {
                cookie = login.LoginSG(args[1], args[2], sgUrl);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("SkylineGlobe version {0}, connected as {1}", login.SGVersion, login.ConnectedUsername);

            // An upload is over after its error, or after its finish events: one for a file, two for a folder (the zip and its layer).
            var remaining = new Dictionary<int, int>();
            bool failed = false;
            var manager = new SGUploadManager();
            manager.OnProgress += (s, e) => Console.WriteLine("progress {0} {1}: {2:0.0}%", e.UniqueId, e.RelativePath, e.PercentageDone);
            manager.OnError += (s, e) =>
            {
                Console.WriteLine("error {0} {1}: {2}", e.UniqueId, e.RelativePath, e.ErrorMessage);
                lock (remaining) { remaining[e.UniqueId] = 0; failed = true; }
            };
            manager.OnFinish += (s, e) =>
            {
                Console.WriteLine("finished {0} {1}: catalog id {2}", e.UniqueId, e.RelativePath, e.CatalogId);
                lock (remaining) remaining[e.UniqueId]--;
            };
            manager.Connect(cookie, sgUrl);

            foreach (string path in paths)
            {
                lock (remaining)
                {
                    int id = manager.BeginUpload(path, null, Path.GetFileName(path), "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE);
                    remaining[id] = Directory.Exists(path) ? 2 : 1;
                }
            }
            while (true)
            {
                lock (remaining)
                    if (remaining.Values.All(x => x <= 0))
                        break;
                Thread.Sleep(100);
            }

            foreach (string path in paths)
                Console.WriteLine(manager.GetInfo(path));

            manager.Disconnect();
            login.DisconnectSG(cookie, sgUrl);
            return failed ? 1 : 0;
        }
    }
}
