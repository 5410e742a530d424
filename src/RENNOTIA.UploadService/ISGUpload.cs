/*
 * Service contract of the upload web endpoint, with every reply in JSON. Each POST operation is
 * paired with an OPTIONS operation on the same UriTemplate, so a preflight request to a path
 * reaches a matching method. A client gets an upload identifier, either new or resumed by relative
 * path. It sends file slices with their offset, size, total size and hash, and can query stored
 * metadata by path and hash. Finally it imports the uploaded path as a layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Newtonsoft.Json;

namespace RENNOTIA.UploadService
{
    [ServiceContract]
    interface ISGUpload
    {
        /// <summary>
        /// Without a UriTemplate, WCF binds this operation to its operation name as the path, here
        /// with GET.
        /// </summary>
        [OperationContract(Name = "Ping")]
        [WebInvoke(Method = "GET")]
        void Ping();

        /// <summary>
        /// Shares the default template with Ping; the two are told apart only by HTTP method, GET
        /// versus OPTIONS.
        /// </summary>
        [OperationContract(Name = "PingOptions")]
        [WebInvoke(Method = "OPTIONS")]
        void PingOptions();

        /// <summary>
        /// POST with no body; the identifier comes back as a JSON string, and UploadSlice takes an
        /// identifier in its uploadIden query argument.
        /// </summary>
        [OperationContract(Name = "GetNewUploadIdentifier")]
        [WebInvoke(Method = "POST",
                    UriTemplate = "GetNewUploadIdentifier",
                    ResponseFormat = WebMessageFormat.Json)]
        string GetNewUploadIdentifier();


        /// <summary>
        /// WrappedRequest and a JSON request format only matter when a body is parsed; this
        /// operation takes no parameters.
        /// </summary>
        [OperationContract(Name = "GetNewUploadIdentifierOptions")]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "GetNewUploadIdentifier",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json)]
        string GetNewUploadIdentifierOptions();

        /// <summary>
        /// relativePath is bound from the query string, so a path with reserved characters must be
        /// URL-encoded by the caller.
        /// </summary>
        [OperationContract(Name = "GetResumeUploadIdentifier")]
        [WebInvoke(Method = "POST",
                    UriTemplate = "GetResumeUploadIdentifier?relativePath={relativePath}",
                    ResponseFormat = WebMessageFormat.Json)]
        string GetResumeUploadIdentifier(string relativePath);

        [OperationContract(Name = "GetResumeUploadIdentifierOptions")]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "GetResumeUploadIdentifier?relativePath={relativePath}",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json)]
        string GetResumeUploadIdentifierOptions(string relativePath);

        /// <summary>
        /// Both values are bound by name from the query; a string variable left out of the query
        /// arrives as null.
        /// </summary>
        [OperationContract(Name = "GetMetaData")]
        [WebInvoke(Method = "POST",
                    UriTemplate = "GetMetaData?relativePath={relativePath}&hashcode={hashcode}",
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetMetaData(string relativePath, string hashcode);


        [OperationContract(Name = "GetMetaDataOptions")]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "GetMetaData?relativePath={relativePath}&hashcode={hashcode}",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    RequestFormat = WebMessageFormat.Json,
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> GetMetaDataOptions(string relativePath, string hashcode);


        /// <summary>
        /// Offsets and sizes are Int64 query values, so positions beyond 2 GB are representable.
        /// The trailing Stream parameter is not named in the template and receives the raw request
        /// body, the bytes of the slice.
        /// </summary>
        [OperationContract(Name = "UploadSlice")]
        [WebInvoke(Method = "POST",
                    UriTemplate = "UploadSlice?uploadIden={uploadIden}&relativePath={relativePath}&sliceStart={sliceStart}&sliceSize={sliceSize}&totalSize={totalSize}&fileHash={fileHash}&modifiedTicks={modifiedTicks}&extraParams={extraParams}",
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> UploadSlice(
            string uploadIden,
            string relativePath,
            Int64 sliceStart,
            Int64 sliceSize,
            Int64 totalSize,
            string fileHash,
            Int64 modifiedTicks,
            string extraParams,
            Stream stream);


        /// <summary>
        /// Declared with the same template and a Stream body, so OPTIONS requests on the
        /// UploadSlice path match an operation.
        /// </summary>
        [OperationContract(Name = "UploadSliceOptions")]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "UploadSlice?uploadIden={uploadIden}&relativePath={relativePath}&sliceStart={sliceStart}&sliceSize={sliceSize}&totalSize={totalSize}&fileHash={fileHash}&modifiedTicks={modifiedTicks}&extraParams={extraParams}",
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> UploadSliceOptions(
            string uploadIden,
            string relativePath,
            Int64 sliceStart,
            Int64 sliceSize,
            Int64 totalSize,
            string fileHash,
            Int64 modifiedTicks,
            string extraParams,
            Stream stream);


        /// <summary>
        /// read and write arrive as plain strings. blockWidth must parse as Int64, or the request
        /// fails before the method runs.
        /// </summary>
        [OperationContract(Name = "ImportLayer")]
        [WebInvoke(Method = "POST",
                    UriTemplate = "ImportLayer?relativePath={relativePath}&layerName={layerName}&description={description}&tags={tags}&read={read}&write={write}&fileType={fileType}&blockWidth={blockWidth}&dataFolderId={dataFolderId}",
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> ImportLayer(
            string relativePath,
            string layerName,
            string description,
            string tags,
            string read,
            string write,
            string fileType,
            Int64 blockWidth,
            string dataFolderId);

        [OperationContract(Name = "ImportLayerOptions")]
        [WebInvoke(Method = "OPTIONS",
                    UriTemplate = "ImportLayer?relativePath={relativePath}&layerName={layerName}&description={description}&tags={tags}&read={read}&write={write}&fileType={fileType}&blockWidth={blockWidth}&dataFolderId={dataFolderId}",
                    ResponseFormat = WebMessageFormat.Json)]
        List<FileData> ImportLayerOptions(
            string relativePath,
            string layerName,
            string description,
            string tags,
            string read,
            string write,
            string fileType,
            Int64 blockWidth,
            string dataFolderId);
    }
}
