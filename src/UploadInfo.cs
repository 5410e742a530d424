using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;

namespace RENNOTIA.UploadServiceAPI
{
    /// <summary>
    /// One upload job. Most values are fixed at construction. _FileType, BlockWidth, IsUploaded and
    /// ErrorMessage stay writable afterwards.
    /// </summary>
    public class UploadInfo
    {
        #region Properties

        /// <summary>
        /// Full path of the file to be uploaded
        /// if isZip is true, it will point to the gdb or folder to zip
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// If not null, this file will be read to calculate the checksum.
        /// It can be used to calculate the checksum of the data that will be uploaded and is
        /// not available in the specified path, like a conversion to indexed color gif of 
        /// a raster in proprietary ECW format. In addition, in the metadata only the file at
        /// FullPath will appear.
        /// </summary>
        public string SourceToChecksum { get; private set; }


        /// <summary>
        /// This is the relative path in the user's files
        /// </summary>
        public string RelativePath { get; private set; }

        /// <summary>
        /// Display name, can be an empty string
        /// </summary>
        public string LayerName { get; private set; }

        /// <summary>
        /// Description of the layer(s), can be empty
        /// </summary>
        public string Description { get; private set; }
        
        /// <summary>
        /// Tags of the layer(s), can be empty
        /// </summary>
        public string Tags { get; private set; }

        /// <summary>
        /// read permission of the layer(s), EVERYONE_IN_MY_GROUP will be changed to ALL
        /// </summary>
        public UploadPermission ReadPerms { get; private set; }

        /// <summary>
        /// write permission of the layer(s), EVERYONE_IN_MY_GROUP will be changed to ALL
        /// </summary>
        public UploadPermission WritePerms { get; private set; }

        /// <summary>
        /// User defined identifier that can be used to track the progress/error/success
        /// </summary>
        public int UniqueId { get; private set; }

        /// <summary>
        /// Indicator to send Progress/Error/Success events
        /// </summary>
        public bool SendEvents { get; private set; }

        /// <summary>
        /// If not null, these will be uploaded as well at the same catalog id
        /// </summary>
        public List<FileInfo> TrailingUploads { get; private set; }

        /// <summary>
        /// Indicates if FullPath should be zipped and uploaded as a zip file
        /// </summary>
        public bool IsZip { get; private set; }

        /// <summary>
        /// A public field rather than a property. It is null after construction because the
        /// constructor never sets it.
        /// </summary>
        public string ErrorMessage;

        #endregion

        public FileType _FileType { get; set; }
        public long BlockWidth { get; set; }

        /// <summary>
        /// If set it will force creating a new catalog id for this upload
        /// Otherwise, if the layer name and relative path already exist in the account,
        /// this existing catalog id will be used for this upload(s)
        /// </summary>
        public bool ForceNewCatalog { get; private set; }

        /// <summary>
        /// Extra parameter that will be added to the relative path checksum
        /// </summary>
        public string ExtraChecksumId { get; private set; }


        /// <summary>
        /// SkylineGlobe Data Folder Id
        /// </summary>
        public string DataFolderId { get; private set; }


        /// <summary>
        /// False after construction.
        /// </summary>
        public bool IsUploaded { get; set; }

        /// <summary>
        /// Stores every argument as given. Nothing is null-checked, EVERYONE_IN_MY_GROUP is not
        /// changed to ALL here, and trailingUploads is the caller's own list, not a copy. Unlike
        /// BeginUpload, fileType and blockWidth have no defaults.
        /// </summary>
        public UploadInfo(string fullPath,
                          string sourceToChecksum,
                          string relativePath,
                          int uniqueId,
                          string layerName,
                          string description,
                          string tags,
                          UploadPermission readPerms,
                          UploadPermission writePerms,
                          FileType fileType,
                          Int64 blockWidth,
                          bool sendEvents = true,
                          List<FileInfo> trailingUploads = null,
                          bool isZip = false,
                          bool forceNewCatalog = false,
                          string extraChecksumId = null,
                          string dataFolderId = null)
        {
            this.FullPath = fullPath;
            this.SourceToChecksum = sourceToChecksum;
            this.RelativePath = relativePath;
            this.LayerName = layerName;
            this.Description = description;
            this.Tags = tags;
            this.ReadPerms = readPerms;
            this.WritePerms = writePerms;
            this.UniqueId = uniqueId;
            this.SendEvents = sendEvents;
            this.TrailingUploads = trailingUploads;
            this.IsZip = isZip;
            this.ForceNewCatalog = forceNewCatalog;
            this.ExtraChecksumId = extraChecksumId;
            this.DataFolderId = dataFolderId;
            this._FileType = fileType;
            this.BlockWidth = blockWidth;
        }
    }
}
