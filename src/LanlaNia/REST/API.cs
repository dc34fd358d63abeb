using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace LanlaNia.REST
{
    /// <summary>
    /// Provides a simple client for LanlaNia.NET Web API
    /// </summary>
    public class API : IDisposable
    {
        /// <summary>
        /// Constructs a client for a specified LanlaNia database using API token
        /// </summary>
        /// <param name="dbId">Numeric identifier of LanlaNia database</param>
        /// <param name="token">API Token</param>
        /// <param name="handler"></param>
        public API(int dbId, Guid token, HttpMessageHandler handler = null) : this(dbId, token.ToString("N"), null, handler)
        {
        }

        /// <summary>
        /// Constructs a client for a specified LanlaNia dataebase using email or API token
        /// </summary>
        /// <param name="dbId">Numeric identifier of LanlaNia database</param>
        /// <param name="email">Login email or API token</param>
        /// <param name="password">Login password - or null if using API token. </param>
        /// <param name="handler"></param>
        public API(int dbId, string email, string password, HttpMessageHandler handler = null) : this(new Uri("https://www.lanlania.net/secure/api/v2/" + dbId), email, password, handler)
        {
        }
        /// <summary>
        /// Constructs a client for a specified LanlaNia database using API token and an Uri different from official
        /// </summary>
        /// <param name="uri">API Uri</param>
        /// <param name="token">API Token</param>
        /// <param name="handler"></param>
        public API(Uri uri, Guid token, HttpMessageHandler handler = null) : this(uri, token.ToString("N"), null, handler)
        {
        }
        /// <summary>
        /// Constructs a client for a specified LanlaNia dataebase using email or API token and an Uri different from official
        /// </summary>
        /// <param name="uri">API Uri</param>
        /// <param name="email">Login email or API token</param>
        /// <param name="password">Login password - or null if using API token.</param>
        /// <param name="handler"></param>
        public API(Uri uri, string email, string password, HttpMessageHandler handler = null)
        {
            // Without a trailing slash, HttpClient would drop the last path segment, the database
            // number, when relative endpoint paths are resolved against BaseAddress.
            if (!uri.AbsolutePath.EndsWith("/")) uri = new Uri(uri.ToString() + "/");
            // A user value that is 32 hex digits with no password is sent as a Bearer token;
            // anything else, including a token given together with a password, uses Basic
            // authentication.
            var useToken = Guid.TryParseExact(email, "N", out _) && string.IsNullOrEmpty(password);

            // The client disposes the handler only when it created it here; a handler passed in by
            // the caller stays owned by the caller.
            client = new HttpClient(handler ?? new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }, handler == null)
            {
                BaseAddress = uri
            };
            client.DefaultRequestHeaders.Authorization = useToken 
                ? new AuthenticationHeaderValue("Bearer", email) 
                : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password)));
        }
        /// <summary>
        /// This method should be called when client is no longer needed
        /// </summary>
        public void Dispose()
        {
            // Standard dispose pattern; the client field is set to null so later calls throw
            // ObjectDisposedException instead of using a disposed HttpClient.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && client != null)
            {
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Provides access to underlying HttpClient instance. Protected by Dispose method.
        /// </summary>
        public HttpClient Client => client;

        /// <summary>
        /// Gets information about an authenticated user.
        /// this method maps to /user.json endpoint
        /// </summary>
        public User User(CancellationToken token = default(CancellationToken)) => Get<User>("user.json", token);

        /// <summary>
        /// Gets information about database and its table names.
        /// this method maps to /describe.json endpoint
        /// </summary>
        public Database Describe(CancellationToken token = default(CancellationToken)) => Get<Database>("describe.json", token);
        /// <summary>
        /// Gets information about a single table either by a Name or by an Alias.
        /// this method maps to /{table}/describe.json endpoint
        /// </summary>
        /// <param name="table">Name (preferred) or alias of the table of interest</param>
        public Table Describe(string table, CancellationToken token = default(CancellationToken)) => Get<Table>(EncodeUriPath(table) + "/describe.json", token);
        /// <summary>
        /// Retrieves records from a table.
        /// this method maps to /{table}/retrieve.json endpoint
        /// </summary>
        /// <param name="table">Name (preferred) or alias of a table you are requesting data from</param>
        /// <param name="columns">Collection of column names (aliases) you are requesting to receive. Column names may be in form of 'Column' or 'Related.Column'</param>
        /// <param name="ids">Record IDs you are requesting</param>
        public IEnumerable<Dictionary<string, object>> Retrieve(string table, IEnumerable<string> columns, IEnumerable<int> ids, CancellationToken token = default(CancellationToken)) =>
            Get<IEnumerable<Dictionary<string, object>>>(EncodeUriPath(table) + "/retrieve.json?" + string.Join("&", columns.Select(c => "column=" + Uri.EscapeDataString(c))) + "&" + string.Join("&", ids.Select(id => "id=" + id)), token);
        /// <summary>
        ///  Gets modification times of records in a table.
        ///  this method maps to /{table}/updated.json endpoint
        /// </summary>
        /// <param name="table">Name (preferred) or alias of the table</param>
        /// <param name="from">Optional lower boundary</param>
        /// <param name="to">Optional higher boundary</param>
        public IEnumerable<Updated> Updated(string table, DateTimeOffset? from = default(DateTimeOffset?), DateTimeOffset? to = default(DateTimeOffset?), CancellationToken token = default(CancellationToken))
        {
            var method = EncodeUriPath(table) + "/updated.json";
            // The first parameter present begins the query with "?" and the second continues it
            // with "&"; times use the round-trip "o" format, which keeps the offset.
            if (from.HasValue || to.HasValue)
            {
                if (from.HasValue) method += "?from=" + Uri.EscapeDataString(from.Value.ToString("o"));
                if (to.HasValue) method += ((from.HasValue) ? "&to=" : "?to=") + Uri.EscapeDataString(to.Value.ToString("o"));
            }
            return Get<IEnumerable<Updated>>(method, token);
        }

        /// <summary>
        /// Performs a GET request to an endpoint that returns binary data (i.e. file attachment)
        /// this approach allows caller to deal with stream and process large data 
        /// </summary>
        /// <returns></returns>
        public HttpResponseMessage Attachment(string table, string column, int id, CancellationToken token = default(CancellationToken))
        {
            if (client == null) throw new ObjectDisposedException("API Client is already disposed");

            var method = EncodeUriPath(table) + "/" + EncodeUriPath(column) + "/attachment?id=" + id;
            // The response is returned undisposed so the caller can stream the body; the caller
            // owns and must dispose it. A non-success status disposes it and throws HttpRequestException.
            var response = client.GetAsync(method, token).Result;
            if (!response.IsSuccessStatusCode)
                response.Dispose();
            return response.EnsureSuccessStatusCode();
        }
        /// <summary>
        /// Creates one or more records in a table.
        /// this method maps to /{table}/create.json endpoint
        /// </summary>
        public IEnumerable<UpsertStatus> Create(string table, IEnumerable<object> data, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("create", table, data, workflow, token);
        public IEnumerable<UpsertStatus> Create(string table, HttpContent content, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("create", table, content, workflow, token);

        /// <summary>
        /// Updates one or more existing records in a table.
        /// this method maps to /{table}/update.json endpoint
        /// </summary>
        public IEnumerable<UpsertStatus> Update(string table, IEnumerable<object> data, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("update", table, data, workflow, token);
        public IEnumerable<UpsertStatus> Update(string table, HttpContent content, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("update", table, content, workflow, token);

        /// <summary>
        /// Stores one or more records in a table depending on if the specified record already exists (updates) or does not exist (creates).
        /// this method maps to /{table}/upsert.json endpoint
        /// </summary>
        public IEnumerable<UpsertStatus> Upsert(string table, IEnumerable<object> data, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("upsert", table, data, workflow, token);
        public IEnumerable<UpsertStatus> Upsert(string table, HttpContent content, bool workflow = true, CancellationToken token = default(CancellationToken)) => _CreateUpdateUpsert("upsert", table, content, workflow, token);

        /// <summary>
        /// Uploading a file as a part of create, update, or upsert methods is a straightforward task. The difficulty, however,
        /// is in uploading the same file to every new record, which could be a bottleneck that can slow down the import, especially
        /// for files with huge sizes. So instead of resending the same file again and again you may use a rapid polling check to
        /// test if a file with this content is already on the server. Once confirmed, include the fileHash value in the file definition
        /// instead of the fileContent.
        /// </summary>
        public bool HasFile(string hash, CancellationToken token = default(CancellationToken)) => Get<bool>("filehash.json?v=1&hash=" + Uri.EscapeDataString(hash), token);
        
        private IEnumerable<UpsertStatus> _CreateUpdateUpsert(string method, string table, IEnumerable<object> records, bool workflow, CancellationToken token)
        {
            // Records are serialized with the same settings used for reading, so dates are written
            // in ISO format.
            HttpContent reqContent = new StringContent(JsonConvert.SerializeObject(records, jsonSerializerSettings));
            reqContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return _CreateUpdateUpsert(method, table, reqContent, workflow, token);
        }
        private IEnumerable<UpsertStatus> _CreateUpdateUpsert(string method, string table, HttpContent content, bool workflow, CancellationToken token)
        {
            // The workflow parameter is sent only to turn workflow off; when it is on, the server
            // default applies.
            method = EncodeUriPath(table) + "/" + method.ToLowerInvariant() + ".json" + (!workflow ? "?workflow=0" : "");
            return Post<IEnumerable<UpsertStatus>>(method, content, token);
        }

        /// <summary>
        /// Characters that would otherwise change the path are first replaced with escape text,
        /// which EscapeDataString then encodes again, so "A/B" becomes "A%252FB". "%" is replaced
        /// first so the "%" added by later replacements is not itself rewritten.
        /// </summary>
        private static string EncodeUriPath(string path)
        {
            var builder = new StringBuilder(path);
            return Uri.EscapeDataString(builder
                .Replace("%", "%25")
                .Replace("/", "%2F")
                .Replace("\\", "%5C")
                .Replace("?", "%3F")
                .ToString());
        }
        private T Get<T>(string method, CancellationToken token)
        {
            if (client == null) throw new ObjectDisposedException("API Client is already disposed");

            // Blocking on .Result makes every call synchronous; calling from a thread with a
            // synchronization context may deadlock.
            using (var response = client.GetAsync(method, token).Result)
            {
                return ProcessResult<T>(response);
            }
        }

        private T Post<T>(string method, HttpContent content, CancellationToken token)
        {
            if (client == null) throw new ObjectDisposedException("API Client is already disposed");

            using (var response = client.PostAsync(method, content, token).Result)
            {
                return ProcessResult<T>(response);
            }
        }
        private static T ProcessResult<T>(HttpResponseMessage response)
        {
            // The body is read before the status is checked because a failure may carry a JSON
            // error description.
            var resultContent = response.Content.ReadAsStringAsync().Result;
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(resultContent, jsonSerializerSettings);
            }
            else
            {
                // A JSON error body becomes an ApiException with the server's details; any other
                // failure falls through to EnsureSuccessStatusCode, which throws
                // HttpRequestException, so default(T) is never reached on error.
                if (response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.MediaType == "application/json")
                {
                    throw new ApiException(JsonConvert.DeserializeObject<ErrorStatus>(resultContent, jsonSerializerSettings));
                }
                response.EnsureSuccessStatusCode();
            }
            return default(T);
        }
        /// <summary>
        /// Dates are parsed as DateTimeOffset so the server's time zone offset is kept rather than
        /// converted to local time.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings() { DateParseHandling = DateParseHandling.DateTimeOffset, DateFormatHandling = DateFormatHandling.IsoDateFormat};

        /// <summary>
        /// Largest number of records the client treats as one batch.
        /// </summary>
        public const int MaxBatchSize = 500;

        private HttpClient client;
    }
}
