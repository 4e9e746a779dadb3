/*
 * Wraps an HttpConnection to send JSON requests and multipart file uploads, and to decode JSON
 * replies. Request serialises the payload to UTF-8 JSON, puts fixed Accept, Accept-Charset and
 * User-Agent headers ahead of the caller's, and deserialises a non-empty reply into the contract
 * type. UploadAsync builds a multipart form in memory and posts it. Both go through SendRequest,
 * which times and logs each round trip. Disposing the instance disposes the connection it was
 * given.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Communication.Rest
{
    public class RestBase : IDisposable
    {
        private readonly HttpConnection _connection;
        private readonly HttpMimeType _contentType;
        private readonly string _clientVersion;

        public RestBase(HttpConnection connection)
        {
            _connection = connection;
            // Every Request call sends this content type, even when the body is empty.
            _contentType = new HttpMimeType(@"application/json; charset=utf-8");
            _clientVersion = ApplicationVersion.Current().Version;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location, object postData, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            // A null postData sends zero body bytes.
            var body = string.Empty;
            var httpUri = new HttpUri(location);

            if (postData != null)
            {
                body = Serializer.ToJson(postData);
            }

            var octetsToSend = Encoding.UTF8.GetBytes(body);

            //Rest is always applicationtype json
            HttpHeaderDictionary headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Accept-Charset", "utf-8");
            headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);
            // Caller headers are added after the fixed defaults.
            foreach (var header in dictionary.Headers)
            {
                headers.Add(header.Key, header.Value);
            }

            var response = SendRequest(method, httpUri, _contentType, octetsToSend, headers, extraTimeout);
            // A null response or an empty body yields default(TContractType), for example null for
            // a class, instead of a deserialisation attempt.
            var jsonObject = (response?.Body == null || response.Body.Length == 0)
                ? default(TContractType)
                : Serializer.ToObject<TContractType>(response.Body);

            return new JsonRestResult<TContractType> { JsonObject = jsonObject };
        }

        public async Task UploadAsync(string location, string filePath, HttpHeaderDictionary dictionary)
        {
            using var fileStream = File.OpenRead(filePath);
            using var fileStreamContent = new StreamContent(fileStream);
            using var formData = new MultipartFormDataContent();
            // The part is always named "file" with a fixed file name, whatever filePath is.
            formData.Add(fileStreamContent, "file", "evsatix_logs.zip");

            HttpHeaderDictionary headers = new HttpHeaderDictionary();
            headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);

            foreach (var header in dictionary.Headers)
            {
                headers.Add(header.Key, header.Value);
            }

            //manually read body, as the command socketcommunication already has a stream reader and will not work
            var body = await formData.ReadAsByteArrayAsync().ConfigureAwait(false);
            // The multipart content's own Content-Type carries the boundary the receiver needs to
            // split the parts, so it replaces the JSON type.
            var mimeType = new HttpMimeType(formData.Headers.GetValues("Content-Type").First());

            var httpUri = new HttpUri(location);
            // The upload uses a fixed extra timeout of 45, and its response is not inspected.
            SendRequest(HttpMethod.Post, httpUri, mimeType, body, headers, 45);
        }

        #region Privates
        private HttpResponse SendRequest(HttpMethod method, HttpUri httpUri, HttpMimeType contentType, byte[] octetsToSend, HttpHeaderDictionary headers, int extraTimeout)
        {
            var timing = new Timing();
            var rv = _connection.Request(method, httpUri, contentType, octetsToSend, headers, extraTimeout);
            timing.Stop();
            Log.Debug(_connection.Hostname + " " + httpUri + " time:" + timing.DiffString());
            return rv;
        }
        #endregion Privates

        /// <summary>
        /// Carries the decoded reply. JsonObject is default when the reply body was empty.
        /// </summary>
        public class JsonRestResult<TContractType>
        {
            public TContractType JsonObject { get; set; }
        }
    }
}
