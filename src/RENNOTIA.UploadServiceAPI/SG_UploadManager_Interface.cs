using System;
using System.Runtime.InteropServices;

namespace RENNOTIA.UploadServiceAPI
{
    /// <summary>
    /// Values are NONE 1 through ALL 4. 0, the default of the type, is not a member. COM clients
    /// pass these integers, so do not reorder.
    /// </summary>
    [ComVisible(true)]
    public enum UploadPermission
    {
        NONE = 1,
        PRIVATE,
        EVERYONE_IN_MY_GROUP,
        ALL
    }

    /// <summary>
    /// Values run from AUTO 1 to RASTER_COMPLEX 8. AUTO is BeginUpload's default fileType. Do not
    /// reorder.
    /// </summary>
    [ComVisible(true)]
    public enum FileType
    {
        AUTO = 1,
        TE_PROJECT_DESKTOP,
        TE_PROJECT_MOBILE,
        TE_PROJECT_WEB,
        FEATURE,
        IMAGERY,
        ELEVATION,
        RASTER_COMPLEX
    }

    /// <summary>
    /// A dual interface, so member order fixes the vtable layout clients compiled against. New
    /// members belong at the end. BeginUpload returns immediately while the upload runs on other
    /// threads.
    /// </summary>
    [Guid(GUIDS.ISGUploadManager),
	InterfaceType(ComInterfaceType.InterfaceIsDual),
	ComVisible(true)]
    public interface ISGUploadManager
    {
        /// <summary>
        /// Connects to SkylineGlobe services using the provided cookie
        /// </summary>
        /// <param name="cookie">Get cookie from the SGLoginHelper.LoginSG</param>
        /// <param name="sgUrl">url root of ArcGIS Server Feature/Image/Terrain service</param>
        void Connect(string cookie, string sgUrl);


        //For future implementation
        void ConnectWinAuth(string sgUrl);


        /// <summary>
        /// Disconnects from SkylineGlobe services by destroying the cookie
        /// All future uploads will use the existing files and will only upload
        /// Differences between local/SG version.
        /// In addition, no leftover background threads will be executing/running
        /// </summary>
        void Disconnect();

        /// <summary>
        /// If set to a non-null value, it will
        /// forward all the upload events for all threads
        /// to the specified IUploadComEvents implementor
        /// This is an alternative to using the delegates
        /// </summary>
        Int64 EventsInterface { set; }

        /// <summary>
        /// After each upload session is completed, the SG upload manager
        /// will save the list of catalog id/real path to local storage.
        /// This allows to not re-upload anything unless the local data changes. 
        /// </summary>
        /// <returns>true if we are connected to SkylineGlobe, false otherwise</returns>
        bool IsConnected { get; }

        ///<summary>
        /// Pauses/Resumes the upload process for specifice file or directory
        /// In order to resume the upload from where it left off and make sure
        /// all the metadata of the hierarchy is valid, the same folder's file
        /// uploads's order must remain. Otherwise file hash index will change.
        /// This property will persist throughout all InProgress Uploads or new ones.
        /// To pause the current batch of upload or a single file, the number of thread
        /// must be set to 1 in order to restrict other threads to do work concurrently.
        ///</summary>
        bool Pause { get; set; }

        ///<summary>
        /// Starts uploading the specified path either individual file or directory 
        /// tree with name and description specified. The upload process is multi-
        /// threaded so no controls by default are blocking/synchronous. Only upload
        /// subsequent files can be synchronous and will continue below this line after
        /// the upload finished. If the specified path already exists, those metadata 
        /// on the server will be compared to the local files' checksum to
        /// skip those that are the same and upload any files that have a different
        /// checksum. This will effectively find all the differences between local
        /// files and files on the server. If the specified directory tree has both
        /// features and tiles, make sure to call this function twice with features 
        /// first and second call for tiles. This is because the viewer and services
        /// expect either features or tiles. Mixing them in the same directory tree
        /// results in undefined behaviour.
        ///</summary>

        int BeginUpload(string path, // full os path
                        string sourceToChecksum, // can be null
                        string layerName,
                        string description,
                        string tags,
                        UploadPermission readPerms,
                        UploadPermission writePerm,
                        bool forceNewCatalog = false,
                        FileType fileType = FileType.AUTO,
                        Int64 blockWidth = 0,
                        string extraChecksumId = null,
                        string dataFolderId = null);

        /// <summary>
        /// Returns metadata of a single file or directory
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="extraChecksumId"></param>
        /// <returns></returns>
        string GetInfo(string fullPath, string extraChecksumId = null);

    }


    /// <summary>
    /// User defined events that will be called only if non null was provided to the
    /// SGUploadManager's EventsInterface field. This is COM compatible.
    /// </summary>
    [Guid(GUIDS.IUploadComEvents),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
    ComVisible(true)]
    public interface IUploadComEvents
    {
        /// <summary>
        /// Callers bind through IDispatch by these DispIds. UploadComEvents separately expects the
        /// native implementor's first three vtable slots in this declaration order, so keep both in
        /// step.
        /// </summary>
        [DispId(1)]
        void OnError(int id, string errorMessage);

        [DispId(2)]
        void OnFinished(int id, string catalogId);

        [DispId(3)]
        void OnProgress(int id, double progress);
    }
}
