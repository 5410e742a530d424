/*
 * Queues file and folder uploads to an upload service that is looked up from a server's settings,
 * sends each file in slices over HTTP, and asks the service to catalog the result. Connect checks
 * the cookie, resolves and pings the upload service, and then starts two threads: a manager thread
 * that moves queued uploads onto per-upload threads, capped by MaxOpenConnections, and an event
 * thread that passes queued progress, error and finish events to .NET handlers and a COM callback
 * proxy. BeginUpload returns an id at once, and a helper thread builds the UploadInfo. Upload
 * hashes the source, queries existing server metadata to skip or resume, sends the slices, then
 * imports the layer. Every worker polls the shared m_IsConnected flag to stop, and each queue has
 * its own lock object; Disconnect clears the flag and joins the threads.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;
using System.Net;
using RENNOTIA.UploadService;
using Ionic.Zip;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.ServiceModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace RENNOTIA.UploadServiceAPI
{
	/// <summary>
	/// COM sees no generated class interface: clients bind to ISGUploadManager as the default
	/// interface and get events through IUploadComEvents.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IUploadComEvents))]
    [ComDefaultInterface(typeof(ISGUploadManager))]
    [ComVisible(true)]
    [Guid(GUIDS._ISGUploadManager)]
    public class SGUploadManager : ISGUploadManager
    {
        #region Fields
        /// <summary>
        /// Timeout in milliseconds for the settings, metadata, identifier and import requests.
        /// Slice uploads override it with Int32.MaxValue.
        /// </summary>
        private int REQUEST_TIMEOUT = 120000; // 120s
        /// <summary>
        /// Largest body of one UploadSlice request, kept inside int so it fits currentSliceSize and
        /// ContentLength. A file below this size goes in a single slice. For example, a
        /// 3,221,225,472-byte file gets slices starting at 0 and 2,147,483,646.
        /// </summary>
        const int BYTES_PER_SLICE = Int32.MaxValue - 1;
        /// <summary>
        /// Size of each read from disk and write to the request stream inside a slice; Pause,
        /// disconnection and progress are checked once per chunk.
        /// </summary>
        const int BYTES_PER_CHUNKS = 8192;

        private Thread m_ManagerThread = null;
        private Thread m_EventThread = null;
        /// <summary>
        /// Guards both the enqueue into m_UploadQueue and ManagerWorker's swap of that queue for a
        /// fresh one.
        /// </summary>
        private Object o_UploadQueueLock = new Object();
        private Object o_EventQueueLock = new Object();
        /// <summary>
        /// Guards m_ActiveUploads, whose count ManagerWorker compares against MaxOpenConnections.
        /// </summary>
        private Object o_ActiveUploadsLock = new Object();

        /// <summary>
        /// Serializes Connect, ConnectWinAuth and Disconnect so that two sessions never start or
        /// stop over each other.
        /// </summary>
        private Object m_Connection_Locker = new Object();

        /// <summary>
        /// Pending uploads. ManagerWorker takes the whole queue under lock and replaces it, so
        /// LoadFiles and re-queued duplicates go into the new queue and are handled on the next
        /// pass.
        /// </summary>
        private Queue<UploadInfo> m_UploadQueue = new Queue<UploadInfo>();
        /// <summary>
        /// Each entry pairs an event name ("progress", "error" or "finish", the names EventWorker
        /// switches on) with its argument object.
        /// </summary>
        private Queue<Tuple<string, EventArgs>> m_EventQueue = new Queue<Tuple<string, EventArgs>>();
        /// <summary>
        /// Maps each running upload to its thread. An entry is added before the thread starts and
        /// removed in Upload's finally, so the count equals the number of uploads in flight.
        /// </summary>
        private Dictionary<UploadInfo, Thread> m_ActiveUploads = new Dictionary<UploadInfo, Thread>();

        /// <summary>
        /// Static list, shared by every instance, of file streams opened by UploadSlice. Disconnect
        /// closes all of them, which makes pending reads in upload threads fail so those threads
        /// can end and be joined.
        /// </summary>
        public static List<Stream> m_Streams = new List<Stream>();

        private int m_MaxOpenConnections = 5;

        /// <summary>
        /// Set true only at the end of a successful Connect. Every worker loop and network helper
        /// checks it, SendEvent drops events while it is false, and clearing it is how Disconnect
        /// stops all work.
        /// </summary>
        private bool m_IsConnected = false;

        /// <summary>
        /// COM callback proxy built from EventsInterface; null means events go only to the .NET
        /// handlers.
        /// </summary>
        private UploadComEvents _events;

        /// <summary>
        /// Static, so ids are unique across all instances. Interlocked.Increment returns the new
        /// value, so the first id is 1, and -1 stays free for BeginUpload's not-connected result.
        /// </summary>
        private static int m_UniqueId = 0;
        #endregion

        #region DLLImports
        /// <summary>
        /// Native MD5 routines used by GetMD5Hash in the order Init, then any number of Update
        /// calls, then Final. The context is passed by reference so the native side keeps its
        /// running state between calls.
        /// </summary>
        [DllImport("TerraExplorerX.dll", CharSet = CharSet.Unicode, SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void MD5Init(ref MD5Context context);

        [DllImport("TerraExplorerX.dll", CharSet = CharSet.Unicode, SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void MD5Update(ref MD5Context context, byte[] buf, uint len);

        [DllImport("TerraExplorerX.dll", CharSet = CharSet.Unicode, SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void MD5Final(byte[] digest, ref MD5Context context);

        [DllImport("TerraExplorerX.dll", CharSet = CharSet.Unicode, SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void MD5Transform(uint[] buf, byte[] _in);
        #endregion

        #region Delegates

        /// <summary>
        /// For all three delegates, EventWorker passes the upload's relative path string as sender,
        /// not this manager.
        /// </summary>
        public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
        public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
        public delegate void FinishEventHandler(object sender, FinishEventArgs e);

        /// <summary>
        /// Marshalled inline in field order as 4 + 2 unsigned ints and 64 bytes, 88 bytes in all.
        /// The SizeConst values must match the native context layout, or the native calls would
        /// read and write past the buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MD5Context
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public uint[] buf;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] bits;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] _in;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Maps a main file's extension, including the dot, to the companion extensions uploaded
        /// and hashed with it. Lookups use the default case-sensitive comparer, so ".SHP" does not
        /// match ".shp".
        /// </summary>
        private Dictionary<string, List<string>> TrailerTypes { get; set; }
        /// <summary>
        /// Reverse of TrailerTypes, from companion extension to main extension; when two main types
        /// share a companion, the first one added wins.
        /// </summary>
        private Dictionary<string, string> TrailedTypes { get; set; }
        /// <summary>
        /// _sgUri is the server base URL passed to Connect; _uploadSrvUri is the upload service URL
        /// read from that server's settings. Every service request is built on _uploadSrvUri.
        /// </summary>
        public string _sgUri { get; private set; }
        public string _uploadSrvUri { get; private set; }
        /// <summary>
        /// Sent as a raw Cookie header on every request except the ping.
        /// </summary>
        public string _Cookie { get; private set; }

        public event ProgressEventHandler OnProgress;
        public event ErrorEventHandler OnError;
        public event FinishEventHandler OnFinish;

        /// <summary>
        /// Zero and negative values are stored as 1; for example, setting -3 gives 1. ManagerWorker
        /// reads this on each check, so a change applies to the next upload it starts.
        /// </summary>
        public int MaxOpenConnections
        {
            get { return m_MaxOpenConnections; }
            set { m_MaxOpenConnections = value > 0 ? value : 1; }
        }
        public bool IsConnected
        {
            get { return m_IsConnected; }
        }
        /// <summary>
        /// A polled flag, not a lock. UploadSlice and GetMD5Hash wait in a loop while it is set,
        /// whereas ManagerWorker, Upload and the zip callbacks only sleep 100 ms per check. Connect
        /// and BeginUpload reset it to false.
        /// </summary>
        public bool Pause { get; set; }
        /// <summary>
        /// Write-only. Takes a native interface pointer as a long; 0 clears the proxy and any other
        /// value wraps a new one.
        /// </summary>
        public long EventsInterface
        {
            set
            {
                _events = (value == 0) ? null : new UploadComEvents(new IntPtr(value));
            }
        }
        /// <summary>
        /// Fixed user agent string sent with every request.
        /// </summary>
        public static string UserAgent
        {
            get { return "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36"; }
        }
        #endregion

        #region Constructors

        public SGUploadManager()
        {
            InitTrailTypes();
            REQUEST_TIMEOUT = 120000;
        }

        /// <summary>
        /// Locks on the list's SyncRoot, the same lock CloseAllStreams takes. Streams are never
        /// removed one by one; only Disconnect replaces the list.
        /// </summary>
        public static void AddStream(Stream s)
        {
            lock (((ICollection)m_Streams).SyncRoot)
                m_Streams.Add(s);
        }

        /// <summary>
        /// Closes every registered stream, including those UploadSlice has already disposed;
        /// closing an already closed FileStream does nothing.
        /// </summary>
        public static void CloseAllStreams()
        {
            lock (((ICollection)m_Streams).SyncRoot)
                foreach (var s in m_Streams)
                    s.Close();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Order matters: Disconnect first so old threads are joined, then the login check, storing
        /// the cookie and URL, resolving the upload service, the ping, setting the flag, and
        /// finally starting the threads. If any step throws, m_IsConnected stays false and no
        /// thread starts.
        /// </summary>
        public void Connect(string cookie, string sgUrl)
        {
            try
            {
                // Disconnect takes m_Connection_Locker on its own, so it runs before this method
                // takes the lock.
                Disconnect();

                lock (m_Connection_Locker)
                {
                    // False from the cookie check is reported as the user lacking write
                    // permission; an unreachable server throws inside CheckSGLogin instead.
                    if (!CheckSGLogin(sgUrl, cookie))
                    {
                        string errMsg = "The current user has only read permission for this BrineTro Server.\r\nReconnect with a user that has write permissions to publish data.";
                        throw new Exception(errMsg);
                    }

                    // Must come before GetUploadSrvUrl, which reads _sgUri and _Cookie from these
                    // fields rather than from its argument.
                    _Cookie = cookie;
                    _sgUri = sgUrl;

                    Pause = false;

                    // Get upload service
                    _uploadSrvUri = GetUploadSrvUrl(_sgUri);
                    
                    // PingServer returns null on any failure and never false, so the HasValue test
                    // is what catches an unreachable service.
                    var pingRes = PingServer();
                    if (!pingRes.HasValue || !pingRes.Value)
                    {
                        var serverUnavailableMsg = string.Format("Failed to connect to server. Server is unavailable: {0}", _uploadSrvUri);
                        throw new Exception(serverUnavailableMsg);
                    }

                    // Set before InitManager and InitEventManager, because both return at once
                    // while the flag is false.
                    m_IsConnected = true;

                    // Create manager thread
                    if (m_IsConnected && m_ManagerThread == null)
                        InitManager();

                    if (m_IsConnected && m_EventThread == null)
                        InitEventManager();
                }
            }
            catch (Exception ex)
            {
                // Rewraps with the same message and keeps the original as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Disconnects any current session and then always throws, so the manager ends
        /// disconnected.
        /// </summary>
        public void ConnectWinAuth(string sgUrl)
        {
            try
            {
                Disconnect();

                lock (m_Connection_Locker)
                {
                    throw new Exception("ConnectWinAuth - Not Implement");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Any exception from the login helper becomes a "server unavailable" error for sgUrl. A
        /// normal false return passes through to Connect.
        /// </summary>
        private bool CheckSGLogin(string sgUrl, string cookie)
        {
            try
            {
                var loginHelper = new SGLoginHelper();
                return loginHelper.CheckCookie(cookie, sgUrl);
            }
            catch(Exception)
            {
                var error = string.Format("Failed to connect to server. Server is unavailable: {0}", sgUrl);
                throw new Exception(error);
            }            
        }

        /// <summary>
        /// Reads the upload service URL with a GET to the Settings endpoint and expects a JSON
        /// object with a "value" field. The sgUri parameter is not used; the URL is built from
        /// _sgUri. A missing or empty value, a bad response and a network failure all surface as
        /// the same "server unavailable" error.
        /// </summary>
        private string GetUploadSrvUrl(string sgUri)
        {
            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                var uri = string.Format("{0}/Settings?key=UploadServiceUrl", _sgUri);

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = REQUEST_TIMEOUT;
                request.KeepAlive = true;

                response = request.GetResponse();

                var streamReader = new StreamReader(response.GetResponseStream());

                var content = streamReader.ReadToEnd();

                var jsonContent = JsonConvert.DeserializeObject(content) as JObject;
                var uploadUrlStr = jsonContent["value"].ToObject<string>();

                // Throws so that an empty value goes through the catch below and yields the same
                // error as a failed request.
                if (string.IsNullOrEmpty(uploadUrlStr))
                    throw new Exception("");

                return uploadUrlStr;

            }
            catch (Exception)
            {
                var error = string.Format("Failed to connect to server. Server is unavailable: {0}", _sgUri);
                throw new Exception(error);
            }
            finally
            {
                // Closing the response also releases the underlying connection for the reader that
                // is left undisposed.
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Clears the flag first so every loop exits. It then joins the manager, which can take up
        /// to one 100 ms sleep to notice, then the event thread, then every upload thread. It
        /// finally resets the stream list and the active-upload map for the next Connect.
        /// </summary>
        public void Disconnect()
        {
            lock (m_Connection_Locker)
            {
                m_IsConnected = false;
                
                // If Manager worker is running - wait for it to terminate after m_IsConnected=false was set
                if (m_ManagerThread != null)
                {
                    m_ManagerThread.Join();
                    m_ManagerThread = null;
                }
                
                // Clean events proxy
                if (_events != null)
                {
                    _events.SetEventsNull();
                }

                // When Disconnect runs inside an event handler it is on the event thread itself,
                // and joining the current thread would block forever, so only the reference is
                // cleared.
                if (m_EventThread != null)
                {
                    if (m_EventThread != Thread.CurrentThread) // Disconnect called from an event handler
                        m_EventThread.Join();
                    m_EventThread = null;
                }

                // Stop all open uploads
                HashSet<Thread> threadList = new HashSet<Thread>();
                // Threads are copied under the lock and joined outside it. Each Upload thread's
                // finally calls RemoveActiveUpload, which needs o_ActiveUploadsLock, so joining
                // while holding the lock would deadlock.
                lock (o_ActiveUploadsLock)
                {
                    foreach (Thread t in m_ActiveUploads.Values)
                        threadList.Add(t);
                }

                // Streams are closed before the joins so that upload threads blocked on file reads
                // fail and return instead of finishing their slice.
                CloseAllStreams();
                m_Streams = new List<Stream>();
                foreach (Thread t in threadList)
                {
                    if (t.IsAlive)
                        t.Join();
                }


                m_ActiveUploads = new Dictionary<UploadInfo, Thread>();
            }
        }

        /// <summary>
        /// Does nothing unless connected and no manager thread exists, so a repeated call cannot
        /// start a second manager.
        /// </summary>
        private void InitManager()
        {
            if (!m_IsConnected || m_ManagerThread != null)
                return;

            m_ManagerThread = new Thread(ManagerWorker);
            m_ManagerThread.IsBackground = true;
            m_ManagerThread.Name = "Upload Manager";
            m_ManagerThread.Start();
        }

        private void InitEventManager()
        {
            if (!m_IsConnected || m_EventThread != null)
                return;

            m_EventThread = new Thread(EventWorker);
            m_EventThread.IsBackground = true;
            m_EventThread.Name = "Event Worker";
            m_EventThread.Start();
        }

        /// <summary>
        /// Validates the paths on the caller's thread, throwing if path or a non-null
        /// sourceToChecksum does not exist, and returns the id before any hashing or zipping. When
        /// not connected it returns -1; the error event it sends is dropped, because SendEvent only
        /// queues while connected.
        /// </summary>
        public int BeginUpload(string path, string sourceToChecksum, string layerName, string description, string tags, UploadPermission readPerms, UploadPermission writePerm, bool forceNewCatalog = false, FileType fileType = FileType.AUTO, long blockWidth = 0, string extraChecksumId = null, string dataFolderId = null)
        {
            if (!m_IsConnected)
            {
                SendError(-1, "", "Not connected (BeginUpload)");
                return -1;
            }

            if (!File.Exists(path) && !Directory.Exists(path))
                throw new Exception("failed to begin upload: path not exist");

            if (sourceToChecksum != null && !File.Exists(sourceToChecksum) && !Directory.Exists(sourceToChecksum))
                throw new Exception("failed to begin upload: sourceToChecksum not exist");
            
            // This id tags every progress, error and finish event for this upload and is what COM
            // clients receive.
            int uniqueId = GetUniqueId();

            Pause = false;

            // LoadFiles runs on its own background thread, so building the upload description
            // never blocks the caller.
            Thread t = new Thread(LoadFiles);
            t.IsBackground = true;
            t.Name = "Begin Upload id=" + t.ManagedThreadId;
            // Arguments are packed by position; the order must match the indices LoadFiles reads.
            // path and extraChecksumId are trimmed, sourceToChecksum is not.
            t.Start(new object[] { path.Trim(), sourceToChecksum, layerName, description, tags, readPerms, writePerm, forceNewCatalog, fileType, blockWidth, uniqueId, extraChecksumId == null ? null : extraChecksumId.Trim(), dataFolderId });
            return uniqueId;
            }

        /// <summary>
        /// Turns the packed arguments into an UploadInfo and queues it. A folder becomes a zip next
        /// to it, and a file takes along its companion files. If anything throws here, nothing is
        /// queued and no event is sent.
        /// </summary>
        private void LoadFiles(object o)
        {
            if (!m_IsConnected)
                return;

            UploadInfo newUploadInfo = null; //Should always be assigned unless there is an exception thrown by the import process.

            object[] param = (object[])o;
            string mainFileFullName = (string)param[0];
            // When no separate checksum source was given, the uploaded path itself is hashed. For
            // a folder that means every file under it, because GetMD5Hash expands directories.
            string treatAsMainFileFullName = (string)param[1] ?? mainFileFullName;
            string layerName = (string)param[2];
            string description = (string)param[3];
            string tags = (string)param[4];
            UploadPermission readPerms = (param[5] == null) ? UploadPermission.NONE : ((UploadPermission)param[5]);
            UploadPermission writePerms = (param[6] == null) ? UploadPermission.NONE : ((UploadPermission)param[6]);
            bool forceNew = (param[7] != null && ((bool)param[7]));
            FileType fileType = (FileType)param[8];
            long blockWidth = (long)param[9];
            int uniqueId = (int)param[10];
            string extraChecksumId = (string)param[11];
            string dataFolderId = (string)param[12];  

            // A folder is uploaded as a zip named after it in its parent directory; for example,
            // C:\data\tiles becomes C:\data\tiles.zip with relative name tiles.zip. The zip is
            // only built later, on the upload thread.
            if (!File.Exists(mainFileFullName) && Directory.Exists(mainFileFullName)) //Upload All Contents of Folder
            {
                DirectoryInfo mainFolderInfo = new DirectoryInfo(mainFileFullName);

                if (mainFolderInfo.Parent == null) //In the case when the file given is just C:\
                {
                    if (m_IsConnected)
                        SendError(uniqueId, null, "cannot upload root drive directory");

                    return;
                }

                string mainFolderName = mainFolderInfo.Name;
                string zipFileName = mainFolderName + ".zip";
                string zipPath = Path.Combine(mainFolderInfo.Parent.FullName, zipFileName);


                newUploadInfo = new UploadInfo(zipPath, treatAsMainFileFullName, zipFileName, uniqueId, layerName, description, tags, readPerms, writePerms, fileType, blockWidth, true, null, true, forceNew, extraChecksumId, dataFolderId);
            }
            else //Upload a single file to the server.
            {
                // Companion files are collected now, so the upload sends whichever of them exist
                // at this moment.
                FileInfo mainFileInfo = new FileInfo(mainFileFullName); //Can still be a symbolic link
                List<FileInfo> trailingUploads = GetTrailingUploads(mainFileInfo);
                newUploadInfo = new UploadInfo(mainFileFullName, treatAsMainFileFullName, mainFileInfo.Name, uniqueId, layerName, description, tags, readPerms, writePerms, fileType, blockWidth, true, trailingUploads, false, forceNew, extraChecksumId, dataFolderId);
            }

            // Queued last, so the manager only ever sees complete UploadInfo objects.
            lock (o_UploadQueueLock)
                m_UploadQueue.Enqueue(newUploadInfo);
        }

        /// <summary>
        /// Polls the upload queue every 100 ms. It takes the whole queue at once, waits while the
        /// number of active uploads reaches MaxOpenConnections or Pause is set, and starts one
        /// thread per upload. An upload whose FullPath is already active is put back for a later
        /// pass, so the same file is never uploaded twice at once.
        /// </summary>
        private void ManagerWorker()
        {
            Queue<UploadInfo> q;
            while (true)
            {
                if (!m_IsConnected)
                    return;

                // Count is read without the lock; it only decides whether to take the lock and
                // swap.
                if (m_UploadQueue.Count > 0)
                {
                    lock (o_UploadQueueLock)
                    {
                        q = m_UploadQueue;
                        m_UploadQueue = new Queue<UploadInfo>();
                    }

                    while (q.Count > 0)
                    {
                        int activeUploads;
                        lock (o_ActiveUploadsLock)
                            activeUploads = m_ActiveUploads.Count;

                        // For example, with MaxOpenConnections 5 and five uploads running, this
                        // loops every 100 ms until one finishes. Once disconnected the test fails
                        // and the next check breaks out, dropping the rest of the local queue.
                        if (m_IsConnected && (activeUploads >= MaxOpenConnections || Pause))
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        if (!m_IsConnected)
                            break;

                        UploadInfo upInfo = q.Dequeue();
                        bool exists;
                        lock (o_ActiveUploadsLock)
                        {
                            // Matches on the exact FullPath string, so two entries for the same
                            // file but with different ids still count as duplicates.
                            exists = m_ActiveUploads.Keys.Where(x => x.FullPath == upInfo.FullPath).Count() > 0;
                        }

                        // Re-queue 
                        if (exists)
                        {
                            // Goes back to the shared queue, not the local one, so the inner loop
                            // does not spin on the same duplicate.
                            lock (o_UploadQueueLock)
                                m_UploadQueue.Enqueue(upInfo);
                        }
                        else
                        {
                            Thread t = new Thread(Upload);
                            t.IsBackground = true;
                            t.Name = "Upload " + upInfo.FullPath;

                            // Added before Start, so the count includes it at once and the
                            // thread's final RemoveActiveUpload always finds the entry.
                            lock (o_ActiveUploadsLock)
                                m_ActiveUploads.Add(upInfo, t);

                            t.Start(upInfo);
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Polls every 10 ms, takes the whole event queue and raises each event on this thread, so
        /// handlers never run on upload threads. Events still pending when the connection drops are
        /// discarded.
        /// </summary>
        private void EventWorker()
        {
            while (true)
            {
                if (!m_IsConnected)
                    return;

                if (m_EventQueue.Count > 0)
                {
                    Queue<Tuple<string, EventArgs>> eventQueueTemp;
                    
                    lock (o_EventQueueLock)
                    {
                        eventQueueTemp = m_EventQueue;
                        m_EventQueue = new Queue<Tuple<string, EventArgs>>();
                    }

                    while (eventQueueTemp.Count > 0)
                    {
                        if (!m_IsConnected)
                            break;

                        Tuple<string, EventArgs> eventT = eventQueueTemp.Dequeue();
                        // Only SendProgress, SendError and SendFinish queue events, and they use
                        // these three lowercase names.
                        switch (eventT.Item1.ToLower())
                        {
                            case "progress":
                                ProgressEventArgs progressArgs = (ProgressEventArgs)eventT.Item2;
                                if (OnProgress != null)
                                    OnProgress(progressArgs.RelativePath, progressArgs);
                                
                                // The COM callback gets a percentage of the total; for example,
                                // 250 of 1,000 bytes gives 25.0.
                                if (_events != null)
                                    _events.OnProgress(progressArgs.UniqueId, progressArgs.CurrentSize * 1.0 / progressArgs.TotalSize * 100.0);

                                break;
                            case "error":
                                ErrorEventArgs errorArgs = (ErrorEventArgs)eventT.Item2;
                                if (OnError != null)
                                    OnError(errorArgs.RelativePath, errorArgs);
                                
                                if (_events != null)
                                    _events.OnError(errorArgs.UniqueId, errorArgs.ErrorMessage);

                                break;
                            case "finish":
                                FinishEventArgs finishArgs = (FinishEventArgs)eventT.Item2;
                                if (OnFinish != null)
                                    OnFinish(finishArgs.RelativePath, finishArgs);
                                
                                if (_events != null)
                                    _events.OnFinished(finishArgs.UniqueId, finishArgs.CatalogId);

                                break;
                            default:
                                throw new Exception("Unknown event type: " + eventT.Item1);
                        }
                    }
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs one upload on its own thread. It zips a folder if needed, hashes, queries server
        /// metadata, and stops early if a cataloged match exists. Otherwise it gets a new or resume
        /// identifier, sends companion files then the main file slice by slice, and imports the
        /// layer. Any exception becomes an error event, and the finally always frees the
        /// active-upload slot.
        /// </summary>
        private void Upload(object obj)
        {
            UploadInfo upInfo=(UploadInfo)obj;
            try
            {
                string exceptionMessage = null;
                // Recovers the source folder from the zip path by dropping the extension; for
                // example, C:\data\tiles.zip gives C:\data\tiles, and "tiles" becomes the root
                // folder inside the zip.
                string dirZipName = Path.Combine(Path.GetDirectoryName(upInfo.FullPath), (Path.GetFileNameWithoutExtension(upInfo.FullPath)));

                if (upInfo.IsZip && !ZipFolder(dirZipName, upInfo.FullPath, Path.GetFileNameWithoutExtension(upInfo.FullPath), out exceptionMessage))
                {
                    if (m_IsConnected)
                        SendError(upInfo.UniqueId, upInfo.RelativePath, "failed to zip folder: " + exceptionMessage);

                    return;
                }

                FileInfo mainFileInfo = new FileInfo(upInfo.FullPath);
                // The identity hash comes from SourceToChecksum and its companion files, with
                // ExtraChecksumId appended as text; for example, hash "AB…" and id "x" give
                // "AB…x".
                FileInfo requiredHashFileInfo = new FileInfo(upInfo.SourceToChecksum);

                string hashcodeMainfile = null;
                string hashcodeRequired = null;

                string[] mainFileForHash = GetFilesForHash(requiredHashFileInfo.FullName, GetTrailingUploads(requiredHashFileInfo));

                 hashcodeRequired = GetMD5Hash(false, mainFileForHash) + upInfo.ExtraChecksumId;

                // A zip is rebuilt on every upload, so its modification time changes each time. It
                // gets a full-content hash, which leaves out time and size, instead of the sampled
                // hash.
                if (upInfo.IsZip)
                {
                    mainFileForHash = GetFilesForHash(mainFileInfo.FullName, null);
                    hashcodeMainfile = GetMD5Hash(true, mainFileForHash);
                }
                else
                {
                    hashcodeMainfile = hashcodeRequired;
                }

                // Only a single 100 ms pause here, not a wait for Pause to clear.
                if (Pause && m_IsConnected)
                    Thread.Sleep(100);

                if (!m_IsConnected)
                    return;

                // The same hash later sent with the main file's slices, so server entries found
                // here match what earlier uploads stored.
                string requiredHash = upInfo.IsZip ? hashcodeMainfile : hashcodeRequired;

                // null means GetMetadata has already reported an error, so the upload just stops.
                List<FileData> metaDataList = GetMetadata(upInfo.UniqueId, requiredHash, mainFileInfo.Name);
                if (!m_IsConnected || metaDataList == null)
                    return;

                FileData item = null;
                if (metaDataList.Count > 0)
                {
                    // Looks for a server entry with the same hash and original size, a stored size
                    // not beyond the local file, and permissions that match or are unset (0). With
                    // ForceNewCatalog only uncataloged entries (-1) qualify. The highest CatalogId
                    // wins, so a cataloged entry is preferred over an unfinished one.
                    item = metaDataList.Where(x => x.FileHash == requiredHash && x.CurrentSize <= mainFileInfo.Length && x.OriginalSize == mainFileInfo.Length && (x.ReadPermission == 0 || x.ReadPermission == ((int)upInfo.ReadPerms)) && (x.WritePermission == 0 || x.WritePermission == ((int)upInfo.WritePerms)) && (!upInfo.ForceNewCatalog || x.CatalogId == -1)).OrderByDescending(x => x.CatalogId).FirstOrDefault(); 

                    // A cataloged match means no bytes are sent: finish events go out for the main
                    // entry and for each cataloged related item.
                    if (item != null && item.CatalogId != -1) //Even if we find a match file, it may not already be cataloged. This looks for a layer that is in the proper state.
                    {
                        if (m_IsConnected)
                        {
                            SendFinish(upInfo.RelativePath, upInfo.UniqueId, upInfo.LayerName, item.CatalogIdOut);

                            if (item.RelativeItems != null)
                            {
                                foreach (FileData fd in item.RelativeItems.Where(x => (x.CatalogId != -1)))
                                {
                                    SendFinish(fd.RelativePath, upInfo.UniqueId, fd.RelativePath, fd.CatalogIdOut);
                                }
                            }
                        }
                        return;
                    }
                }

                string uploadIden = "";
                // No match starts a fresh upload session; an uncataloged match resumes the session
                // stored under that entry's relative path.
                if (item == null)
                    uploadIden = GetNewUploadIdentifier(upInfo.UniqueId);
                else
                    uploadIden = GetResumeUploadIdentifier(upInfo.UniqueId, item.RelativePath);
                // null means the identifier call failed and already reported its error; an empty
                // string still proceeds.
                if (uploadIden == null)
                    return;

                List<FileInfo> filesToUpload = new List<FileInfo>();
                if (!upInfo.IsZip && upInfo.TrailingUploads != null)
                    filesToUpload.AddRange(upInfo.TrailingUploads); //Look at the trailers first. When we finish with a tmp extension, and rename the file, 
                //ESS will see the main file here and rename its trailers.
                filesToUpload.Add(mainFileInfo); //Look at the big file last. This allows the ESS trailed file to rename all of the trailers
                // before the loading process starts.
                long allTotalToUpload = filesToUpload.Sum(x => x.Length);

                long alreadyUploaded = 0;

                foreach (FileInfo fileToUpload in filesToUpload)
                {
                    // Starts at the server's stored size for this file. The test is <=, so a file
                    // already complete on the server, or an empty file, still sends one
                    // zero-length slice, which returns fresh metadata. For example, a 5,000-byte
                    // file with 3,000 stored sends one 2,000-byte slice.
                    for (long sliceStart = GetSliceStart(item, fileToUpload.Name); sliceStart <= fileToUpload.Length; sliceStart += BYTES_PER_SLICE)
                    {
                        if (!m_IsConnected)
                            return;

                        if (Pause && m_IsConnected)
                            Thread.Sleep(100);

                        // Only the main file gets its hash, the layer name and error events
                        // (sendEvents is true only for mainFileInfo). Companions get an empty
                        // hash, and their slice failures end only their own loop, silently.
                        metaDataList = UploadSlice(upInfo.UniqueId, uploadIden, fileToUpload.FullName, fileToUpload.Name, ReferenceEquals(fileToUpload, mainFileInfo), upInfo.IsZip, sliceStart, fileToUpload.Length, (fileToUpload.FullName == mainFileInfo.FullName) ? hashcodeMainfile : "", fileToUpload.LastWriteTime, (fileToUpload.FullName == mainFileInfo.FullName) ? upInfo.LayerName : null, hashcodeRequired, alreadyUploaded, allTotalToUpload);
                        
                        // Stops this file when the server's reported size is not the expected end
                        // of the slice. For example, with start 3,000 and length 5,000 the
                        // expected size is 5,000. Only the inner loop breaks; the next file is
                        // still sent.
                        if (m_IsConnected && (metaDataList.Count == 0 || metaDataList[0].CurrentSize != sliceStart + Math.Min(Math.Min(fileToUpload.Length, fileToUpload.Length - sliceStart), BYTES_PER_SLICE)))
                            break;
                    }

                    // Adds the full length even for resumed files, since progress inside
                    // UploadSlice already counts from sliceStart.
                    alreadyUploaded = alreadyUploaded + fileToUpload.Length;
                }

                // Catalog the uploaded file, and for a zip with a layer name also the inner layer.
                if (m_IsConnected && upInfo.SendEvents && metaDataList.Count > 0 && metaDataList[0].CurrentSize == mainFileInfo.Length)
                {
                    // metaDataList here holds the last slice response, which is the main file's,
                    // because the main file is sent last.
                    List<string> paths = new List<string>();
                    paths.Add(metaDataList[0].RelativePath);

                    // For a zip with a layer name, the layer inside the archive is imported as
                    // well, for example tiles.zip\roads under the zip's relative path.
                    if (upInfo.IsZip && !String.IsNullOrEmpty(upInfo.LayerName))
                        paths.Add(Path.Combine(metaDataList[0].RelativePath, upInfo.LayerName));

                    foreach (string path in paths)
                    {
                        metaDataList = ImportLayer(upInfo, path); 

                        // These throws reach the catch below and become a single error event for
                        // the upload.
                        if (m_IsConnected && metaDataList.Count == 0)
                            throw new Exception("ImportLayer() failed");

                        if (m_IsConnected && metaDataList[0].CatalogId < 1)
                            throw new Exception("ImportLayer() failed, cannot catalog this file");

                        if (!m_IsConnected)
                            return;

                        SendFinish(path, upInfo.UniqueId, "", metaDataList[0].CatalogIdOut);
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors after a disconnect are dropped silently; SendEvent would discard them
                // anyway.
                if (!m_IsConnected)
                    return;

                var exceptionMessage = "Upload(...) process failed: " + ParseException(ex);
                SendError(upInfo.UniqueId, upInfo.RelativePath, exceptionMessage);
            }
            finally
            {
                // Always runs, so a failed or cancelled upload frees its connection slot for
                // ManagerWorker.
                RemoveActiveUpload(upInfo);
            }
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// Joins the messages of the exception and its inner chain, each followed by CRLF, and then
        /// adds the outer stack trace. For example, outer "A" with inner "B" gives "A\r\nB\r\nStack
        /// Trace: …".
        /// </summary>
        public static string ParseException(Exception ex)
        {
            var s = "";
            GetExceptionMessages(ex).ForEach(x => s = s + x + "\r\n");
            if (ex != null)
                s = s + "Stack Trace: " + ex.StackTrace;
            return s;
        }
        /// <summary>
        /// Recursive, outermost exception first; a null exception yields an empty list.
        /// </summary>
        private static List<string> GetExceptionMessages(Exception ex)
        {
            List<string> msg = new List<string>();

            if (ex == null)
            {
                return msg;
            }
            msg.Add(ex.Message);

            if (ex.InnerException != null)
            {
                msg.AddRange(GetExceptionMessages(ex.InnerException));
            }
            return msg;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The main file comes first, followed by its companions. The order matters because
        /// GetMD5Hash hashes the files in sequence.
        /// </summary>
        private string[] GetFilesForHash(string fullPath, List<FileInfo> trailingUploads = null)
        {
            List<string> files = new List<string>() { fullPath };
            if (trailingUploads != null)
                files.AddRange(trailingUploads.Select(x => x.FullName));
                
            return files.ToArray();
        }
        /// <summary>
        /// Gives the resume offset for one file: the stored size of the main entry or of the
        /// matching related item, or 0 when there is no entry or no match.
        /// </summary>
        private long GetSliceStart(FileData item, string fileName)
        {
            if (item != null)
            {
                //If the main file name is equal to the filename, we need to retrieve the main file's current size.
                if (item.FileName == fileName)
                    return item.CurrentSize;

                //In the case we are uploading a trailing file of the main file, we need to retrieve the size information for the current file and
                //not the main file.
                var fd = item.RelativeItems.Find(x => x.FileName == fileName);
                if (fd != null)
                    return fd.CurrentSize;
            }

            return 0;
        }

        /// <summary>
        /// A GET to the service's Ping endpoint without the cookie. Any response counts as success
        /// and its body is ignored; any exception returns null.
        /// </summary>
        private bool? PingServer()
        {
            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                var uri = string.Format("{0}/Ping", _uploadSrvUri);

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.UserAgent = UserAgent;
                request.KeepAlive = true;
                request.Method = "GET";
                request.Timeout = REQUEST_TIMEOUT;

                response = request.GetResponse();
                var streamReader = new StreamReader(response.GetResponseStream());
                var content = streamReader.ReadToEnd();
                // The body is read only to consume the response; its content is not checked.
                return true;
            }
            catch(Exception)
            {
                return null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// POST with an empty body. The response is a JSON string holding the session id. An empty
        /// body returns "", which Upload accepts because it only stops on null. HTTP errors forward
        /// the server's response text as the error message.
        /// </summary>
        private string GetNewUploadIdentifier(int uniqueId)
        {
            HttpWebRequest request = null;
            WebResponse response = null;

            if (!m_IsConnected)
                return null;

            string uploadSessionId = "";
            try
            {
                string uri = string.Format("{0}/GetNewUploadIdentifier", _uploadSrvUri);

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentLength = 0;
                request.Timeout = REQUEST_TIMEOUT;
                response = request.GetResponse();

                using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    if (json != "")
                    {
                        var serializer = new JavaScriptSerializer();
                        uploadSessionId = serializer.Deserialize<string>(json);
                    }
                }
                return uploadSessionId;
            }
            catch (WebException ex)
            {
                // Once disconnected, failures are not reported and null tells Upload to stop.
                if (!m_IsConnected)
                    return null;

                var responseText = "";
                if (ex.Response != null)
                    using (WebResponse errorResponse = ex.Response)
                        responseText = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                SendError(uniqueId, "", responseText);

                return null;

            }
            catch (Exception ex)
            {
                if (!m_IsConnected)
                    return null;

                var exceptionMessage = "UNHANDLED EXCEPTION in GetNewUploadIdentifier(): " + ParseException(ex);
                SendError(uniqueId, "", exceptionMessage);
                return null;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Same request pattern as GetNewUploadIdentifier, but the server finds the existing
        /// session by the relative path taken from the matching metadata entry.
        /// </summary>
        private string GetResumeUploadIdentifier(int uniqueId, string relativePath)
        {
            HttpWebRequest request = null;
            WebResponse response = null;

            if (!m_IsConnected)
                return null;

            string uploadSessionId = "";
            try
            {
                string uri = string.Format("{0}/GetResumeUploadIdentifier?relativePath={1}", _uploadSrvUri, HttpUtility.UrlEncode(relativePath, Encoding.UTF8));

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentLength = 0;
                request.Timeout = REQUEST_TIMEOUT;
                response = request.GetResponse();

                using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    if (json != "")
                    {
                        var serializer = new JavaScriptSerializer();
                        uploadSessionId = serializer.Deserialize<string>(json);
                    }
                }
                return uploadSessionId;
            }
            catch (WebException ex)
            {
                if (!m_IsConnected)
                    return null;

                var responseText = "";
                if (ex.Response != null)
                    using (WebResponse errorResponse = ex.Response)
                        responseText = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                SendError(uniqueId, "", responseText);

                return null;

            }
            catch (Exception ex)
            {
                if (!m_IsConnected)
                    return null;
                
                var exceptionMessage = "UNHANDLED EXCEPTION in GetResumeUploadIdentifier(): " + ex.Message;
                SendError(uniqueId, "", exceptionMessage);
                return null;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Joins the paths with '|' into one relativePath; for example, "a.shp" and "b.shp" give
        /// "a.shp|b.shp". The hash is added only when non-empty. It returns an empty list when
        /// disconnected at entry or when the body is empty, and null after an error it has
        /// reported.
        /// </summary>
        private List<FileData> GetMetadata(int uniqueId = -1, string hash = null, params string[] pathes)
        {
            List<FileData> result = new List<FileData>();

            HttpWebRequest request = null;
            WebResponse response = null;

            if (!m_IsConnected)
                return new List<FileData>();

            string relativePath = "";
            try
            {
                relativePath = String.Join("|", pathes);

                string optHash = "";
                if (!string.IsNullOrEmpty(hash))
                    optHash = "&hashcode=" + HttpUtility.UrlEncode(hash, Encoding.UTF8);

                string uri = string.Format("{0}/GetMetaData?relativePath={1}{2}", _uploadSrvUri, HttpUtility.UrlEncode(relativePath, Encoding.UTF8), optHash);

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentLength = 0;
                request.Timeout = REQUEST_TIMEOUT;
                response = request.GetResponse();

                using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    if (json != "")
                    {
                        var serializer = new JavaScriptSerializer();
                        result = serializer.Deserialize<List<FileData>>(json);
                    }
                }
            }
            catch (WebException ex)
            {
                // Returning null rather than an empty list tells Upload the query failed, as
                // opposed to finding nothing.
                if (!m_IsConnected)
                    return null;

                var responseText = "";
                if (ex.Response != null)
                    using (WebResponse errorResponse = ex.Response)
                        responseText = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                SendError(uniqueId, relativePath, responseText);

                return null;

            }
            catch (Exception ex)
            {
                if (!m_IsConnected)
                    return null;
                
                var exceptionMessage = "UNHANDLED EXCEPTION in GetMetadata(): " + ParseException(ex);
                SendError(uniqueId, relativePath, exceptionMessage);
                return null;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
            

            return result;
        }

        /// <summary>
        /// Sends one slice of a file as the raw request body and returns the server's metadata list
        /// for it. On any failure it returns an empty list and sends an error only when sendEvents
        /// is set. The caller checks the first entry's CurrentSize to confirm the slice landed.
        /// </summary>
        private List<FileData> UploadSlice(int uniqueId, string uploadIden, string fullPath, string relativePath, bool sendEvents, bool isZip, long sliceStart, long totalFileLength, string fileHash, DateTime modifiedAt, string innerLayerRelative, string innerLayerHash, long allAlreadyUploaded, long allTotalToUpload)
        {
            if (!m_IsConnected)
            {
                SendError(uniqueId, relativePath, "Not connected (UploadSlice)");
                return new List<FileData>();
            }

            HttpWebRequest request = null;
            WebResponse response = null;
            Stream rs = null;

            try
            {
                // For example, a 5,000-byte file from start 3,000 gives a 2,000-byte slice; any
                // slice that fits within BYTES_PER_SLICE is sized to the rest of the file.
                int currentSliceSize = sliceStart + BYTES_PER_SLICE > totalFileLength ? (int)(totalFileLength - sliceStart) : BYTES_PER_SLICE;

                // Comma-separated key:value pairs; for example, a non-zip with layer "roads" and
                // hash "H" gives "isZip:False,innerLayerRelative:roads,innerLayerHash:H".
                string extraParams = "isZip:" + isZip;
                if (!string.IsNullOrEmpty(innerLayerRelative))
                    extraParams = extraParams + ",innerLayerRelative:" + innerLayerRelative;
                if (!string.IsNullOrEmpty(innerLayerHash))
                    extraParams = extraParams + ",innerLayerHash:" + innerLayerHash;

                // Offsets and sizes go as plain numbers and the modification time as DateTime
                // ticks; only the string values are URL-encoded.
                string uri = string.Format("{0}/UploadSlice?uploadIden={1}&relativePath={2}&sliceStart={3}&sliceSize={4}&totalSize={5}&fileHash={6}&modifiedTicks={7}&extraParams={8}", 
                    _uploadSrvUri, HttpUtility.UrlEncode(uploadIden, Encoding.UTF8), HttpUtility.UrlEncode(relativePath, Encoding.UTF8), sliceStart, currentSliceSize, totalFileLength, HttpUtility.UrlEncode(fileHash, Encoding.UTF8), modifiedAt.Ticks, HttpUtility.UrlEncode(extraParams, Encoding.UTF8));

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                // With buffering off and ContentLength fixed, the body streams straight to the
                // network. Writing fewer bytes than announced, as after a disconnect break, makes
                // closing the request stream throw, which the catch turns into an empty list.
                request.AllowWriteStreamBuffering = false;
                request.ContentType = "application/octet-stream";
                request.ContentLength = currentSliceSize;
                // Slices can be gigabytes, so REQUEST_TIMEOUT is not applied here.
                request.Timeout = Int32.MaxValue;
                // No proxy, so slices go directly to the service even when a system proxy is
                // configured.
                request.Proxy = null;
                byte[] buffer = new byte[BYTES_PER_CHUNKS];

                using (rs = request.GetRequestStream())
                using (FileStream fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    // Registered so that Disconnect can close it and end this read loop from
                    // another thread.
                    AddStream(fs);
                    fs.Seek(sliceStart, SeekOrigin.Begin);

                    int bytesRead = 0;
                    int bytesUploaded = 0;

                    DateTime statisLastTime = DateTime.Now;
                    long statisLastBytes = sliceStart;

                    double lastUploadRatio = 0;

                    // Reads at most one chunk, and never past the slice budget. For the last slice
                    // the end of the file ends the loop.
                    while ((bytesRead = fs.Read(buffer, 0, Math.Min(BYTES_PER_CHUNKS, BYTES_PER_SLICE - bytesUploaded))) != 0)
                    {
                        if (!m_IsConnected)
                            break;

                        // A real wait: the request stays open while paused.
                        while (Pause && m_IsConnected)
                            Thread.Sleep(100);

                        rs.Write(buffer, 0, bytesRead);
                        bytesUploaded += bytesRead;

                        long currSize = sliceStart + bytesUploaded;

                        double uploadRatio = (currSize + allAlreadyUploaded) * 1.0 / allTotalToUpload;

                        // The first chunk always reports, because lastUploadRatio starts at 0.
                        // After that it reports each time overall progress grows by 0.1%; for a
                        // 10,000,000-byte total that is about every 10,000 bytes.
                        if (lastUploadRatio == 0 || (uploadRatio - lastUploadRatio) >= 0.001)
                        {
                            lastUploadRatio = uploadRatio;

                            // Speed is measured from the previous report to now, using the overall
                            // byte counts.
                            SendProgress(relativePath, uniqueId, allTotalToUpload, statisLastTime, statisLastBytes, currSize + allAlreadyUploaded);

                            statisLastTime = DateTime.Now;
                            statisLastBytes = currSize + allAlreadyUploaded;
                        }
                    }

                    // Sends the final position even when the throttle skipped the last chunks.
                    if (m_IsConnected)
                        SendProgress(relativePath, uniqueId, allTotalToUpload, statisLastTime, statisLastBytes, sliceStart + bytesUploaded + allAlreadyUploaded);
                }

                List<FileData> result;

                response = request.GetResponse();
                using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    // The server replies with a list; Upload reads the first entry's CurrentSize
                    // and, after import, its CatalogId.
                    result = new JavaScriptSerializer().Deserialize<List<FileData>>(json);
                }
                return result;
            }
            catch (WebException wex)
            {
                if (!m_IsConnected)
                    return new List<FileData>();

                var responseText = "";
                if (wex.Response != null)
                    using (WebResponse errorResponse = wex.Response)
                        responseText = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                // Companion-file slices pass sendEvents false, so their failures raise no error
                // event.
                if (sendEvents)
                    SendError(uniqueId, relativePath, responseText);

                return new List<FileData>();
            }
            catch (Exception ex)
            {
                if (!m_IsConnected)
                    return new List<FileData>();
                
                var exceptionMessage = string.Format("UNHANDLED EXCEPTION in UploadSlice(): failed when uploading file {0}, exception: {1}, inner exception: {2}", fullPath, ex.Message, ex.InnerException == null ? "" : ex.InnerException.Message);
                if (sendEvents)
                    SendError(uniqueId, relativePath, exceptionMessage);

                return new List<FileData>();
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Asks the service to catalog an uploaded path with the upload's name, description, tags,
        /// permissions, type, block width and data folder. A returned entry with CatalogId of at
        /// least 1 means success, as Upload checks. On failure the message is also kept in
        /// upInfo.ErrorMessage.
        /// </summary>
        private List<FileData> ImportLayer(UploadInfo upInfo, string importName)
        {
            if (!m_IsConnected)
            {
                SendError(upInfo.UniqueId, upInfo.RelativePath, "Not connected (ImportLayer)");
                return new List<FileData>();
            }

            List<FileData> result = new List<FileData>();

            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                // Permissions go as their integer enum values and the file type as its enum name;
                // a null layer name or data folder is sent as empty.
                string uri = string.Format("{0}/ImportLayer?relativePath={1}&layerName={2}&description={3}&tags={4}&read={5}&write={6}&fileType={7}&blockWidth={8}&dataFolderId={9}",
                    _uploadSrvUri,
                    HttpUtility.UrlEncode(importName, Encoding.UTF8),
                    HttpUtility.UrlEncode(upInfo.LayerName ?? ""),
                    HttpUtility.UrlEncode(upInfo.Description),
                    HttpUtility.UrlEncode(upInfo.Tags),
                    HttpUtility.UrlEncode(((int)upInfo.ReadPerms).ToString()),
                    HttpUtility.UrlEncode(((int)upInfo.WritePerms).ToString()),
                    HttpUtility.UrlEncode(upInfo._FileType.ToString()),
                    HttpUtility.UrlDecode(upInfo.BlockWidth.ToString()),
                    HttpUtility.UrlEncode(upInfo.DataFolderId ?? "")
                );

                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentLength = 0;
                request.Timeout = REQUEST_TIMEOUT;

                response = request.GetResponse();
                using (var responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    result = new JavaScriptSerializer().Deserialize<List<FileData>>(json);
                }
                return result;
            }
            catch (WebException wex)
            {
                if (!m_IsConnected)
                    return new List<FileData>();

                var responseText = "";
                if (wex.Response != null)
                    using (WebResponse errorResponse = wex.Response)
                        responseText = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                // Like UploadSlice's sendEvents, the upload's SendEvents flag decides whether
                // failures raise events.
                if (upInfo.SendEvents)
                    SendError(upInfo.UniqueId, upInfo.RelativePath, responseText);
                upInfo.ErrorMessage = responseText;

                return new List<FileData>();
            }
            catch (Exception ex)
            {
                if (!m_IsConnected)
                    return new List<FileData>();
                
                var exceptionMessage = string.Format("UNHANDLED EXCEPTION in ImportLayer(): failed when cataloging layer {0}, exception: {1}, inner exception: {2}", upInfo.RelativePath, ex.Message, ex.InnerException == null ? "" : ex.InnerException.Message);
                if (upInfo.SendEvents)
                    SendError(upInfo.UniqueId, upInfo.RelativePath, exceptionMessage);
                upInfo.ErrorMessage = exceptionMessage;

                return new List<FileData>();
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Builds a progress event with a percentage and a speed in decimal kilobytes per second.
        /// For example, 500,000 bytes over 0.5 s gives 1,000. These are double divisions, so a zero
        /// total or zero elapsed time gives NaN or infinity instead of throwing.
        /// </summary>
        private void SendProgress(string relativePath, int uniqueId, long totalFileLength, DateTime statisLastTime, long statisLastBytes, long currSize)
        {
            var statisTime = DateTime.Now;

            var e = new ProgressEventArgs();
            e.UniqueId = uniqueId;
            e.RelativePath = relativePath;
            e.TotalSize = totalFileLength;
            e.CurrentSize = currSize;
            e.PercentageDone = currSize * 1.0 / totalFileLength * 100;
            // Covers only the bytes since the previous report, so it is a recent speed, not an
            // average over the whole upload.
            e.KBps = (currSize - statisLastBytes) / (statisTime - statisLastTime).TotalSeconds / 1000;

            SendEvent("progress", e);
        }

        /// <summary>
        /// Cuts the stack trace off server error text before raising the event.
        /// </summary>
        private void SendError(int uniqueId, string relativePath, string msg)
        {
            var shrinkmsg = msg;
            // Searches for the escaped six-character sequences as they appear in JSON-escaped
            // response text, not for real CR/LF characters. Messages built locally by
            // ParseException therefore keep their stack traces.
            var i = msg.IndexOf("\\u000d\\u000aStack Trace: ");
            if (i == -1)
                i = msg.IndexOf("\\u000aStack Trace: ");
            if (i > -1)
                shrinkmsg = msg.Substring(0, i);
            var e = new ErrorEventArgs();
            e.UniqueId = uniqueId;
            e.RelativePath = relativePath;
            e.ErrorMessage = shrinkmsg;

            SendEvent("error", e);
        }

        private void SendFinish(string relativePath, int uniqueId, string layerName, string catalogId)
        {
            var e = new FinishEventArgs();
            e.UniqueId = uniqueId;
            e.LayerName = layerName;
            e.CatalogId = catalogId;
            e.RelativePath = relativePath;


            SendEvent("finish", e);
        }

        /// <summary>
        /// The single entry point for all events. It queues only while connected, so events raised
        /// during or after Disconnect are lost.
        /// </summary>
        private void SendEvent(string eventType, EventArgs args)
        {
            lock (o_EventQueueLock)
            {
                if (m_IsConnected)
                    m_EventQueue.Enqueue(new Tuple<string, EventArgs>(eventType, args));
            }
        }

        /// <summary>
        /// Looks up what the server already holds for a local file and returns it as an XML string.
        /// It computes the same sampled hash plus ExtraChecksumId that Upload uses for non-zip
        /// files, queries metadata by file name, and writes one Layer element per cataloged entry.
        /// It returns null if disconnected.
        /// </summary>
        public string GetInfo(string fullPath, string extraChecksumId = null)
        {
            var newDoc = new XDocument();
            newDoc.Declaration = new XDeclaration("1.0", "utf-8", null);

            WebResponse response = null;

            try
            {
                var root = new XElement("Layers", new XAttribute("request", fullPath));
                newDoc.Add(root);

                FileInfo mainFileInfo = new FileInfo(fullPath);

                string[] requiredHashFileFullName = GetFilesForHash(mainFileInfo.FullName, GetTrailingUploads(mainFileInfo));
                // Must match how Upload builds hashcodeRequired, or previously uploaded files
                // would not be found.
                string hashcodeToGet = GetMD5Hash(false, requiredHashFileFullName) + extraChecksumId;

                while(Pause && m_IsConnected)
                    Thread.Sleep(1000);

                if(!m_IsConnected)
                    return null;

                string relativePath = mainFileInfo.Name;

                string uri = string.Format("{0}/GetMetaData?relativePath={1}&hashcode={2}", 
                    _uploadSrvUri, 
                    HttpUtility.UrlEncode(relativePath, Encoding.UTF8), 
                    HttpUtility.UrlEncode(hashcodeToGet, Encoding.UTF8));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Headers["Cookie"] = _Cookie;
                request.UserAgent = UserAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentLength = 0;
                request.Timeout = REQUEST_TIMEOUT;

                response = request.GetResponse();

                List<FileData> result = new List<FileData>();
                using (StreamReader responseReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var json = responseReader.ReadToEnd();

                    if (json != "")
                    {
                        var serializer = new JavaScriptSerializer();
                        result = serializer.Deserialize<List<FileData>>(json);
                    }
                }

                foreach (FileData item in result.Where(x => x.CatalogId > 0))
                {
                    while (Pause && m_IsConnected)
                        Thread.Sleep(1000);

                    if (!m_IsConnected)
                        return null;

                    // Values below 1 mean unset and are written as empty attributes. Otherwise
                    // ToString gives the enum member name, or the number if no member matches.
                    var readPerm = item.ReadPermission < 1 ? null : (UploadPermission?)item.ReadPermission;
                    var writePerm = item.WritePermission < 1 ? null : (UploadPermission?)item.WritePermission;

                    var layerNode = new XElement("Layer",
                        new XAttribute("catalogId", item.CatalogIdOut),
                        new XAttribute("owner", item.Owner),
                        new XAttribute("readPermission", readPerm == null ? "" : ((int)readPerm).ToString()),
                        new XAttribute("writePermission", writePerm == null ? "" : ((int)writePerm).ToString()),
                        new XAttribute("readPermissionText", readPerm == null ? "" : readPerm.ToString()),
                        new XAttribute("writePermissionText", writePerm == null ? "" : writePerm.ToString()),
                        new XAttribute("is3dml", item.LayerType == "Mesh3DML" ? "1" : "0"),
                        new XAttribute("layerName", item.LayerName ?? ""));

                    root.Add(layerNode);
                }

                // Added after the children, so it equals the number of Layer elements written.
                root.Add(new XAttribute("count", root.Elements().Count()));

                var sb = new StringBuilder();
                // The writer's encoding sets the encoding named in the declaration Save writes,
                // which is why a UTF-8 writer is used over a StringBuilder.
                using (var sw = new Utf8StringWriter(sb))
                {
                    newDoc.Save(sw);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Returns one MD5 over all the given files as 32 uppercase hex characters, expanding
        /// directories recursively. A full hash reads every byte. Otherwise files of 3,000 bytes or
        /// more are sampled at the start, middle and end, and each file's modification ticks and
        /// length are mixed in. It returns "" for no paths and null if disconnected.
        /// </summary>
        public string GetMD5Hash(bool fullHash, params string[] pathes)
        {
            List<string> filesToHash = new List<string>();
            var hashData = new byte[0];

            foreach (String s in pathes)
            {
                while (Pause && m_IsConnected)
                    Thread.Sleep(1000);

                if (!m_IsConnected)
                    return null;

                // Files from a directory enter the hash in the order Directory.GetFiles returns
                // them.
                if (Directory.Exists(s))
                    filesToHash.AddRange(Directory.GetFiles(s, "*", SearchOption.AllDirectories));
                else
                    filesToHash.Add(s.Trim());
            }

            var sb = new StringBuilder();

            // Checked after the loop, so only a call with no paths at all gives ""; an empty
            // directory still yields a hash of no input.
            if (pathes.Length == 0)
                return "";

            MD5Context context = new MD5Context();

            MD5Init(ref context);

            int len = 0;
            byte[] readMem = new byte[1000];
           
            foreach (string s in filesToHash)
            {
                FileInfo f = new FileInfo(s);

                if (!File.Exists(f.FullName))
                {
                    throw new Exception("Cannot find\\open file: " + f.FullName);
                }

                using (Stream inputStream = File.OpenRead(f.FullName))
                {
                    // The threshold is 3 × 1,000 bytes. Files under 3,000 bytes are always hashed
                    // whole.
                    if (fullHash || f.Length < readMem.Length * 3)
                    {
                        while ((len = inputStream.Read(readMem, 0, readMem.Length)) > 0)
                        {
                            MD5Update(ref context, readMem, (uint)len);
                        }
                    }
                    else
                    {
                        inputStream.Read(readMem, 0, readMem.Length);
                        MD5Update(ref context, readMem, (uint)readMem.Length);

                        // For example, a 10,000-byte file is sampled at bytes 0–999, then 10,000/2
                        // − 500 = 4,500 to 5,499, then 9,000–9,999.
                        long middle = f.Length / 2 - readMem.Length / 2;
                        inputStream.Seek(middle, SeekOrigin.Begin);
                        inputStream.Read(readMem, 0, readMem.Length);
                        MD5Update(ref context, readMem, (uint)readMem.Length);

                        inputStream.Seek(-readMem.Length, SeekOrigin.End);
                        inputStream.Read(readMem, 0, readMem.Length);
                        MD5Update(ref context, readMem, (uint)readMem.Length);
                    }

                    // Because of this step, touching a file or changing its size changes the
                    // sampled hash even when the sampled bytes are unchanged.
                    if (!fullHash)
                    {
                        byte[] lastWriteTimeUtc = BitConverter.GetBytes(f.LastWriteTimeUtc.Ticks);
                        MD5Update(ref context, lastWriteTimeUtc, (uint)lastWriteTimeUtc.Length);

                        byte[] fileSize = BitConverter.GetBytes(f.Length);
                        MD5Update(ref context, fileSize, (uint)fileSize.Length);
                    }
                }
            }
            while (Pause && m_IsConnected)
                Thread.Sleep(1000);

            if (!m_IsConnected)
                return null;

            // MD5 produces 16 bytes, which give 32 hex characters below.
            hashData = new byte[16];
            MD5Final(hashData, ref context);

            for (int i = 0; i < hashData.Length; ++i)
            {
                while (Pause && m_IsConnected)
                    Thread.Sleep(1000);

                if (!m_IsConnected)
                    return null;

                sb.Append(hashData[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Called from each upload's finally; the ContainsKey check makes it harmless after
        /// Disconnect has replaced the dictionary.
        /// </summary>
        private void RemoveActiveUpload(UploadInfo upInfo)
        {
            lock (o_ActiveUploadsLock)
            {
                if (m_ActiveUploads.ContainsKey(upInfo))
                    m_ActiveUploads.Remove(upInfo);
            }
        }

        /// <summary>
        /// Finds companion files sharing the main file's base name, checked in TrailerTypes order
        /// and kept only if they exist. For example, roads.shp checks roads.prj, roads.sht,
        /// roads.qix, roads.shx, roads.cpg and roads.dbf.
        /// </summary>
        private List<FileInfo> GetTrailingUploads(FileInfo mainFile)
        {
            List<FileInfo> trailings = new List<FileInfo>();
            if (TrailerTypes.ContainsKey(mainFile.Extension))
            {
                foreach (string s in TrailerTypes[mainFile.Extension])
                {
                    string trailingFile = Path.Combine(mainFile.Directory.FullName, Path.GetFileNameWithoutExtension(mainFile.FullName) + s);
                    if (File.Exists(trailingFile))
                    {
                        FileInfo fi = new FileInfo(trailingFile);
                        trailings.Add(fi);
                    }
                }
            }
            return trailings;
        }

        /// <summary>
        /// The same lookup as GetTrailingUploads, but it returns full path strings.
        /// </summary>
        private List<string> GetTrailingFiles(FileInfo mainFile)
        {
            List<string> trailings = new List<string>();
            if (TrailerTypes.ContainsKey(mainFile.Extension))
            {
                foreach (string s in TrailerTypes[mainFile.Extension])
                {
                    string trailingFile = Path.Combine(mainFile.Directory.FullName, Path.GetFileNameWithoutExtension(mainFile.FullName) + s);
                    if (File.Exists(trailingFile))
                        trailings.Add(trailingFile);
                }
            }
            return trailings;
        }

        /// <summary>
        /// Atomic, so concurrent BeginUpload calls on any instance never share an id.
        /// </summary>
        private int GetUniqueId()
        {
            return Interlocked.Increment(ref m_UniqueId);
        }

        #endregion

        #region Private static methods
        /// <summary>
        /// Only .shp and .mpt have companion files; any other extension is uploaded and hashed
        /// alone.
        /// </summary>
        private void InitTrailTypes()
        {
            TrailerTypes = new Dictionary<string, List<string>>();
            TrailerTypes.Add(".shp", new List<string>(new string[] { ".prj", ".sht", ".qix", ".shx", ".cpg", ".dbf" }));
            TrailerTypes.Add(".mpt", new List<string>(new string[] { ".strmi" }));

            // Built from TrailerTypes, so it must be filled after that map is complete.
            TrailedTypes = new Dictionary<string, string>();
            foreach (var trailerTypePair in TrailerTypes)
            {
                foreach (string s in trailerTypePair.Value)
                {
                    if (!TrailedTypes.ContainsKey(s))
                        TrailedTypes.Add(s, trailerTypePair.Key);
                }
            }
        }

        /// <summary>
        /// Builds the zip with Ionic.Zip, first deleting any old file at the zip path. The folder's
        /// contents go under zipDirName with UTF-8 entry names. The progress handlers cancel the
        /// save on disconnect. It returns IsConnected, so a cancelled build reports failure with
        /// errorMsg still null.
        /// </summary>
        private bool ZipFolder(string sourcePath, string zipFullPath, string zipDirName, out string errorMsg)
        {
            errorMsg = null;

            try
            {
                // Deleting first keeps a stale zip from being reused or merged into the new
                // archive.
                if (File.Exists(zipFullPath))
                    File.Delete(zipFullPath);

                using (ZipFile zip = new ZipFile(zipFullPath, Encoding.UTF8))
                {
                    zip.SaveProgress += zip_SaveProgress;
                    zip.AddProgress += zip_AddProgress;
                    zip.AddDirectory(sourcePath, zipDirName);
                    zip.Save();
                }
            }
            catch (Exception ex)
            {
                errorMsg = string.Format("Exception: {0}", ParseException(ex));
                return false;
            }
            return IsConnected;
        }

        /// <summary>
        /// Called as entries are added. Pause only sleeps 100 ms per callback, which slows the
        /// build without halting it, and a disconnect cancels the add.
        /// </summary>
        void zip_AddProgress(object sender, AddProgressEventArgs e)
        {
            if (Pause && m_IsConnected)
                Thread.Sleep(100);

            if (!m_IsConnected)
                e.Cancel = true;
        }

        /// <summary>
        /// Called repeatedly while the zip is written; it applies the same pause and cancel rules
        /// as zip_AddProgress.
        /// </summary>
        void zip_SaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (Pause && m_IsConnected)
                Thread.Sleep(100);

            if (!m_IsConnected)
                e.Cancel = true;
        }

        #endregion
    }
}
