/*
 * Data contract exchanged with the upload service, describing one uploaded file or layer with its
 * sizes, hash, catalog ids, owner and permissions; RelativeItems lets one FileData carry nested
 * FileData entries, so a single reply can describe a tree.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace RENNOTIA.UploadService
{
    [DataContract]
    public class FileData
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string RelativePath { get; set; }

        [DataMember]
        public Int64 CurrentSize { get; set; }

        [DataMember]
        public Int64 OriginalSize { get; set; }

        [DataMember]
        public string FileHash { get; set; }

        /// <summary>
        /// CatalogId is numeric while CatalogIdOut is a string; both are serialized as separate,
        /// independent members.
        /// </summary>
        [DataMember]
        public Int64 CatalogId { get; set; }

        [DataMember]
        public string CatalogIdOut { get; set; }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public int ReadPermission { get; set; }

        [DataMember]
        public int WritePermission { get; set; }

        [DataMember]
        public string LayerType { get; set; }

        /// <summary>
        /// Self-referencing list; it stays null unless the sender fills it, since nothing here
        /// initialises it.
        /// </summary>
        [DataMember]
        public List<FileData> RelativeItems { get; set; }
        
        [DataMember]
        public string LayerName { get; set; }
    }
}
