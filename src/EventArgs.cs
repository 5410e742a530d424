using System;

namespace RENNOTIA.UploadServiceAPI
{
    /// <summary>
    /// Progress data for one upload. UniqueId is the caller's id for the upload, so listeners can
    /// tell concurrent uploads apart. Sizes are byte counts.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        // Id specified for each Upload
        public int UniqueId { get; set; }

        // Relative Path of this upload
        public string RelativePath { get; set; }

        // File Size
        public Int64 TotalSize { get; set; }

        // Progress
        public double PercentageDone { get; set; }

        // Speed
        public double KBps { get; set; }

        // Current size in bytes
        public Int64 CurrentSize { get; set; }
    }

    /// <summary>
    /// Unlike progress events, error and finish events also carry LayerName.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        // Id specified for each Upload
        public int UniqueId { get; set; }

        // Relative Path of this upload
        public string RelativePath { get; set; }

        // Display Name of the Layer
        public string LayerName { get; set; }

        // Error Message
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// CatalogId here is a string. FileData holds a numeric CatalogId alongside a string
    /// CatalogIdOut.
    /// </summary>
    public class FinishEventArgs : EventArgs
    {
        // Id specified for each Upload
        public int UniqueId { get; set; }

        // Relative Path of this upload
        public string RelativePath { get; set; }

        // Display Name of the Layer
        public string LayerName { get; set; }

        // Catalog Id For SG Viewer
        public string CatalogId { get; set; }
    }
}
