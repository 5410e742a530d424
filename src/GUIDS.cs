/*
 * Holds the fixed GUID strings that the COM-visible interfaces and classes reference through their
 * Guid attributes, so each identity is defined in one place.
 */
namespace RENNOTIA.UploadServiceAPI
{
    static class GUIDS
    {
        internal const string ISGUploadManager = "6d103b98-17d7-4254-9671-e2d8c9d1bca0";
        internal const string _ISGUploadManager = "576382dd-26f4-49dd-9a86-91619ecd447a";
        internal const string IUploadComEvents = "0fc0d24c-a669-44f0-a240-70f0bf3c236e";
        internal const string ISGLoginHelper = "932fc316-71d3-4a5c-9295-76f8896344f8";
        internal const string _ISGLoginHelper = "086f61e3-71d6-4b80-aef9-60ff1a2fe78e";
    }
}
