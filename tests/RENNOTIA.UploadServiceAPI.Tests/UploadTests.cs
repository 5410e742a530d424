/*
 * Runs whole uploads through SGUploadManager against a per-test SGServer stub. The constructor
 * logs in, records every progress, finish and error event into one shared list, and connects.
 * Tests start uploads and poll that list by upload id. They compare the bytes the stub stored
 * under its data folder with the source files. Dispose disconnects, stops the server and deletes
 * both temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using RENNOTIA.Stubs;
using Xunit;

namespace RENNOTIA.UploadServiceAPI.Tests
{
    public class UploadTests : IDisposable
    {
        private readonly SGServer m_Server = StubServer.Start();
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UploadTests-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly SGUploadManager m_Manager = new SGUploadManager();
        /// <summary>
        /// Filled from the manager's callbacks on other threads, so every access locks it.
        /// Insertion order is relied on by the MaxOpenConnections test.
        /// </summary>
        private readonly List<EventArgs> m_Events = new List<EventArgs>();
        private readonly string m_Cookie;

        public UploadTests()
        {
            // The cookie is kept so that tests can reconnect with it or end the session on the
            // server.
            m_Cookie = new SGLoginHelper().LoginSG(StubServer.User, StubServer.Password, m_Server.BaseUrl);
            m_Manager.OnProgress += (s, e) => { lock (m_Events) m_Events.Add(e); };
            m_Manager.OnFinish += (s, e) => { lock (m_Events) m_Events.Add(e); };
            m_Manager.OnError += (s, e) => { lock (m_Events) m_Events.Add(e); };
            m_Manager.Connect(m_Cookie, m_Server.BaseUrl);
        }

        public void Dispose()
        {
            m_Manager.Disconnect();
            m_Server.Stop();
            Directory.Delete(m_Folder, true);
            Directory.Delete(m_Server.DataFolder, true);
        }

        /// <summary>
        /// Finds UniqueId by reflection on each event's own type, so one filter serves the
        /// progress, finish and error argument types.
        /// </summary>
        private List<T> Events<T>(int id)
        {
            lock (m_Events)
                return m_Events.OfType<T>().Where(x => (int)x.GetType().GetProperty("UniqueId").GetValue(x) == id).ToList();
        }

        /// <summary>
        /// Polls every 50 ms for up to 60 seconds. Any error event for the id fails the test at
        /// once, with its messages shown. It returns all finish events once at least count have
        /// arrived; a folder upload needs 2.
        /// </summary>
        private List<FinishEventArgs> WaitFinished(int id, int count = 1)
        {
            for (DateTime until = DateTime.Now.AddSeconds(60); DateTime.Now < until; Thread.Sleep(50))
            {
                Assert.Empty(Events<ErrorEventArgs>(id).Select(x => x.ErrorMessage));
                if (Events<FinishEventArgs>(id).Count >= count)
                    return Events<FinishEventArgs>(id);
            }
            throw new TimeoutException("upload " + id + " did not finish");
        }

        private string MakeFile(string name, int size)
        {
            var bytes = new byte[size];
            // Seeding with the size makes the content repeatable, and makes files of different
            // sizes differ.
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(m_Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private int BeginUpload(string path)
        {
            return m_Manager.BeginUpload(path, null, Path.GetFileName(path), "description", "tags", UploadPermission.PRIVATE, UploadPermission.PRIVATE);
        }

        /// <summary>
        /// Searches subfolders because the stub stores each upload under a folder named by its
        /// upload identifier.
        /// </summary>
        private string[] Stored(string name)
        {
            return Directory.GetFiles(m_Server.DataFolder, name, SearchOption.AllDirectories);
        }

        [Fact]
        public void UploadFile_ProgressTo100ThenFinishWithCatalogId()
        {
            string path = MakeFile("one.tif", 200000);
            int id = BeginUpload(path);

            var finish = Assert.Single(WaitFinished(id));
            Assert.True(long.Parse(finish.CatalogId) > 0);
            Assert.Equal(100.0, Events<ProgressEventArgs>(id).Last().PercentageDone);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Assert.Single(Stored("one.tif"))));
        }

        [Fact]
        public void GetMD5Hash_FullHashIsTheFilesMD5()
        {
            string path = MakeFile("hash.bin", 100000);
            string expected = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            Assert.Equal(expected, m_Manager.GetMD5Hash(true, path));
        }

        [Fact]
        public void UploadShapefile_TrailersGoUpUnderOneUpload()
        {
            // Sizes are 1000, 31000, 61000 and 91000 bytes. The .shp file is started last as the
            // main file, and all four are expected in one upload folder with matching bytes.
            var paths = new[] { ".dbf", ".shx", ".prj", ".shp" }.Select((ext, i) => MakeFile("roads" + ext, 1000 + i * 30000)).ToList();
            int id = BeginUpload(paths.Last());

            Assert.Single(WaitFinished(id));
            var stored = paths.Select(x => Assert.Single(Stored(Path.GetFileName(x)))).ToList();
            Assert.Single(stored.Select(Path.GetDirectoryName).Distinct());
            Assert.Equal(paths.Select(File.ReadAllBytes), stored.Select(File.ReadAllBytes));
        }

        [Fact]
        public void UploadFolder_ZipsBesideItAndCatalogsZipAndInnerLayer()
        {
            MakeFile("city/a.txt", 5000);
            MakeFile("city/sub/b.bin", 70000);
            int id = m_Manager.BeginUpload(Path.Combine(m_Folder, "city"), null, "buildings", "", "", UploadPermission.ALL, UploadPermission.PRIVATE);

            var finished = WaitFinished(id, 2);
            // Two finish events are expected, in order: the zip, then its inner layer, whose path
            // joins the zip name and the layer name "buildings".
            Assert.Equal(new[] { "city.zip", Path.Combine("city.zip", "buildings") }, finished.Select(x => x.RelativePath));
            Assert.True(File.Exists(Path.Combine(m_Folder, "city.zip")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_Folder, "city.zip")), File.ReadAllBytes(Assert.Single(Stored("city.zip"))));
        }

        [Fact]
        public void UploadUnchangedFile_FinishesWithSameCatalogIdAndSendsNoSlice()
        {
            string path = MakeFile("same.tif", 50000);
            string catalogId = WaitFinished(BeginUpload(path))[0].CatalogId;

            int again = BeginUpload(path);
            Assert.Equal(catalogId, Assert.Single(WaitFinished(again)).CatalogId);
            // No progress events on a repeat upload shows that no slice was sent for an unchanged
            // file.
            Assert.Empty(Events<ProgressEventArgs>(again));

            // Changing the last argument yields a new catalog id on first use, while repeating the
            // same value reuses that id and again sends nothing.
            Func<int> withExtraId = () => m_Manager.BeginUpload(path, null, "same.tif", "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE, false, FileType.AUTO, 0, "rev+2&3");
            string extraCatalogId = WaitFinished(withExtraId())[0].CatalogId;
            Assert.NotEqual(catalogId, extraCatalogId);
            int extraAgain = withExtraId();
            Assert.Equal(extraCatalogId, Assert.Single(WaitFinished(extraAgain)).CatalogId);
            Assert.Empty(Events<ProgressEventArgs>(extraAgain));
        }

        [Fact]
        public void UploadChangedOrForcedFile_SendsSlicesAndGetsNewCatalogId()
        {
            string path = MakeFile("changed.tif", 50000);
            string first = WaitFinished(BeginUpload(path))[0].CatalogId;

            int forced = m_Manager.BeginUpload(path, null, "changed.tif", "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE, true);
            string second = WaitFinished(forced)[0].CatalogId;
            Assert.NotEqual(first, second);
            Assert.NotEmpty(Events<ProgressEventArgs>(forced));

            // Same size but different bytes, so the file is seen as changed and is sent again.
            File.WriteAllBytes(path, Enumerable.Repeat((byte)7, 50000).ToArray());
            int changed = BeginUpload(path);
            Assert.DoesNotContain(WaitFinished(changed)[0].CatalogId, new[] { first, second });
            Assert.NotEmpty(Events<ProgressEventArgs>(changed));
        }

        [Fact]
        public void UploadCutOff_IsResumedFromStoredSize()
        {
            // 8 << 20 is 8 MiB, large enough to still be mid-upload when the first progress event
            // pauses it.
            string path = MakeFile("big.tif", 8 << 20);
            SGUploadManager.ProgressEventHandler pause = (s, e) => m_Manager.Pause = true;
            m_Manager.OnProgress += pause;
            BeginUpload(path);
            for (DateTime until = DateTime.Now.AddSeconds(30); !m_Manager.Pause && DateTime.Now < until; )
                Thread.Sleep(10);
            m_Manager.Disconnect();
            m_Manager.OnProgress -= pause;
            // Disconnecting after the pause leaves a partial file of at least 8192 bytes and below
            // 8 MiB on the server.
            long stored = new FileInfo(Assert.Single(Stored("big.tif"))).Length;
            Assert.InRange(stored, 8192, (8 << 20) - 1);

            m_Manager.Connect(m_Cookie, m_Server.BaseUrl);
            int resumed = BeginUpload(path);
            WaitFinished(resumed);
            // The resumed upload's first progress is already past the stored length, so it
            // continued rather than restarting at zero.
            Assert.True(Events<ProgressEventArgs>(resumed)[0].CurrentSize > stored);
            Assert.True(File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(Assert.Single(Stored("big.tif")))));
        }

        [Fact]
        public void Disconnect_FromAFinishHandler_Returns()
        {
            var manager = new SGUploadManager();
            var disconnected = new ManualResetEventSlim();
            // Disconnecting from inside the finish callback must return. Otherwise the 30-second
            // wait below fails.
            manager.OnFinish += (s, e) => { manager.Disconnect(); disconnected.Set(); };
            manager.Connect(m_Cookie, m_Server.BaseUrl);
            manager.BeginUpload(MakeFile("last.tif", 1000), null, "last.tif", "", "", UploadPermission.PRIVATE, UploadPermission.PRIVATE);
            Assert.True(disconnected.Wait(30000));
            Assert.False(manager.IsConnected);
        }

        [Fact]
        public void Pause_HoldsTheUploadUntilSetBack()
        {
            string path = MakeFile("paused.tif", 100000);
            int id = BeginUpload(path);
            // Pause is set right after BeginUpload, and for one second no progress may appear and
            // nothing may be stored.
            m_Manager.Pause = true;
            Thread.Sleep(1000);
            Assert.Empty(Events<ProgressEventArgs>(id));
            Assert.Empty(Stored("paused.tif"));

            m_Manager.Pause = false;
            WaitFinished(id);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Assert.Single(Stored("paused.tif"))));
        }

        [Fact]
        public void MaxOpenConnections_LoweredBelowActiveUploads_HoldsNewUploadsUntilTheyEnd()
        {
            // Three uploads of just over 8 MiB, each one byte apart in size so their contents
            // differ. The loop waits until each has reported progress, so all three are active
            // before the limit drops to 1.
            var ids = Enumerable.Range(0, 3).Select(i => BeginUpload(MakeFile("busy" + i + ".tif", (8 << 20) + i))).ToList();
            for (DateTime until = DateTime.Now.AddSeconds(30); ids.Any(x => Events<ProgressEventArgs>(x).Count == 0) && DateTime.Now < until; )
                Thread.Sleep(10);
            m_Manager.MaxOpenConnections = 1;
            int held = BeginUpload(MakeFile("held.tif", 1000));

            WaitFinished(held);
            ids.ForEach(x => WaitFinished(x));
            lock (m_Events)
                Assert.True(ids.Max(x => m_Events.IndexOf(Events<FinishEventArgs>(x)[0])) < m_Events.IndexOf(Events<ProgressEventArgs>(held)[0]));
        }

        [Fact]
        public void GetInfo_ListsTheCatalogedLayerOfFileAndFolder()
        {
            string file = MakeFile("info.tif", 40000);
            // A folder name with a space and an ampersand, which must survive the round trip to
            // GetInfo.
            MakeFile("site & co/c.txt", 3000);
            string folder = Path.Combine(m_Folder, "site & co");
            string fileCatalogId = WaitFinished(BeginUpload(file))[0].CatalogId;
            // Index 1 is the second finish event, the inner layer's, which GetInfo is expected to
            // report for the folder.
            string folderCatalogId = WaitFinished(BeginUpload(folder), 2)[1].CatalogId;

            foreach (var expected in new[] { Tuple.Create(file, fileCatalogId), Tuple.Create(folder, folderCatalogId) })
            {
                var layers = XDocument.Parse(m_Manager.GetInfo(expected.Item1)).Root;
                Assert.Equal("1", layers.Attribute("count").Value);
                var layer = layers.Element("Layer");
                Assert.Equal(expected.Item2, layer.Attribute("catalogId").Value);
                Assert.Equal(StubServer.User, layer.Attribute("owner").Value);
                Assert.Equal("2", layer.Attribute("readPermission").Value);
                Assert.Equal("PRIVATE", layer.Attribute("writePermissionText").Value);
                // The layer name is the file or folder name, because the BeginUpload helper passes
                // Path.GetFileName(path).
                Assert.Equal(Path.GetFileName(expected.Item1), layer.Attribute("layerName").Value);
            }
        }

        [Fact]
        public void Errors_NotConnectedMissingPathAndServerRefusal()
        {
            // A manager that was never connected is expected to return -1 rather than throw.
            Assert.Equal(-1, new SGUploadManager().BeginUpload(m_Folder, null, "", "", "", UploadPermission.ALL, UploadPermission.ALL));
            var ex = Assert.Throws<Exception>(() => BeginUpload(Path.Combine(m_Folder, "missing.tif")));
            Assert.Equal("failed to begin upload: path not exist", ex.Message);

            // Ending the session on the server makes the stub answer 401 with "not a live
            // session", which must reach the error event.
            new SGLoginHelper().DisconnectSG(m_Cookie, m_Server.BaseUrl);
            int id = BeginUpload(MakeFile("refused.tif", 1000));
            for (DateTime until = DateTime.Now.AddSeconds(30); Events<ErrorEventArgs>(id).Count == 0 && DateTime.Now < until; )
                Thread.Sleep(50);
            Assert.Contains("not a live session", Events<ErrorEventArgs>(id)[0].ErrorMessage);
        }

        [Fact]
        public void EventsInterface_ForwardsProgressFinishAndErrorToComImplementor()
        {
            var calls = new List<string>();
            // The delegate types are looked up by name among UploadComEvents' non-public nested
            // types, one for each callback.
            var nested = typeof(UploadComEvents).GetNestedTypes(BindingFlags.NonPublic);
            // Each static method's first parameter is closed over the calls list. The rest of its
            // signature then matches the callback: the implementor pointer, then the event values.
            Func<string, Delegate> make = name => Delegate.CreateDelegate(nested.Single(t => t.Name == name + "Delegate"), calls, typeof(UploadTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
            var delegates = new[] { make("OnError"), make("OnFinish"), make("OnProgress") };
            // A hand-built COM-style object: a block holding a pointer to a three-slot table of
            // function pointers, in the order OnError, OnFinish, OnProgress.
            IntPtr vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
            IntPtr implementor = Marshal.AllocHGlobal(IntPtr.Size);
            for (int i = 0; i < delegates.Length; i++)
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(delegates[i]));
            Marshal.WriteIntPtr(implementor, vtable);
            // The object's address is handed to the manager as a number.
            m_Manager.EventsInterface = implementor.ToInt64();

            int id = BeginUpload(MakeFile("com.tif", 30000));
            string catalogId = WaitFinished(id)[0].CatalogId;
            new SGLoginHelper().DisconnectSG(m_Cookie, m_Server.BaseUrl);
            int failed = BeginUpload(MakeFile("comfail.tif", 1000));
            for (DateTime until = DateTime.Now.AddSeconds(30); Events<ErrorEventArgs>(failed).Count == 0 && DateTime.Now < until; )
                Thread.Sleep(50);
            // Gives the forwarded error callback a short time to land after the managed error
            // event is seen.
            Thread.Sleep(100);

            lock (calls)
            {
                // A double of 100 concatenates as "100", so this matches the final progress call.
                Assert.Contains("progress " + id + " 100", calls);
                Assert.Contains("finished " + id + " " + catalogId, calls);
                Assert.Contains(calls, x => x.StartsWith("error " + failed + " ") && x.Contains("not a live session"));
            }
            // Keeps the delegates reachable until here, so their function pointers stay valid
            // while the manager may still call them.
            GC.KeepAlive(delegates);
        }

        private static void OnError(List<string> calls, IntPtr @this, int id, string error)
        {
            lock (calls) calls.Add("error " + id + " " + error);
        }

        private static void OnFinish(List<string> calls, IntPtr @this, int id, string catalogId)
        {
            lock (calls) calls.Add("finished " + id + " " + catalogId);
        }

        private static void OnProgress(List<string> calls, IntPtr @this, int id, double progress)
        {
            lock (calls) calls.Add("progress " + id + " " + progress);
        }
    }
}
