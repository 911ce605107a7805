// Stand-in for the service table of the mobile-apps client library (not served by NuGet for
// net10.0): the HTTP calls on "tables/{name}" that pushes, pulls and lookups make.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// A table on the service. Inserts are POSTed, updates PATCHed and deletes sent as DELETE on
    /// the row's id, with the row's version in If-Match; a 412 answer becomes a
    /// MobileServicePreconditionFailedException holding the server's row.
    /// </summary>
    internal class MobileServiceTable : IMobileServiceTable
    {
        private static readonly string[] SystemProperties =
        {
            MobileServiceSystemColumns.Version,
            MobileServiceSystemColumns.CreatedAt,
            MobileServiceSystemColumns.UpdatedAt,
            MobileServiceSystemColumns.Deleted
        };

        private readonly MobileServiceClient _client;

        public MobileServiceTable(string tableName, MobileServiceClient client)
        {
            TableName = tableName;
            _client = client;
        }

        public string TableName { get; private set; }

        public async Task<JToken> LookupAsync(object id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            var content = await _client.SendAsync(HttpMethod.Get, RowPath(id.ToString()), null, null, null, CancellationToken.None).ConfigureAwait(false);
            return MobileServiceJson.Parse(content);
        }

        public async Task<JObject> InsertAsync(JObject item, CancellationToken cancellationToken)
        {
            var content = await _client.SendAsync(HttpMethod.Post, TablePath, null, WithoutSystemProperties(item), null, cancellationToken).ConfigureAwait(false);
            return ParseRow(content);
        }

        public async Task<JObject> UpdateAsync(JObject item, CancellationToken cancellationToken)
        {
            return await SendWithVersionAsync(new HttpMethod("PATCH"), item, WithoutSystemProperties(item), cancellationToken).ConfigureAwait(false);
        }

        public async Task<JObject> DeleteAsync(JObject item, CancellationToken cancellationToken)
        {
            return await SendWithVersionAsync(HttpMethod.Delete, item, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one page of rows, deleted ones included, with the given OData query options.
        /// </summary>
        public async Task<List<JObject>> ReadAsync(IDictionary<string, string> queryOptions, CancellationToken cancellationToken)
        {
            var content = await _client.SendAsync(HttpMethod.Get, TablePath, queryOptions, null, null, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content))
            {
                return new List<JObject>();
            }
            var answer = MobileServiceJson.Parse(content);
            // The service answers a plain array, or an object whose "results" holds the page.
            var rows = answer as JArray ?? answer["results"] as JArray ?? new JArray();
            return rows.OfType<JObject>().ToList();
        }

        private string TablePath
        {
            get { return "tables/" + Uri.EscapeDataString(TableName); }
        }

        private string RowPath(string id)
        {
            return TablePath + "/" + Uri.EscapeDataString(id);
        }

        private async Task<JObject> SendWithVersionAsync(HttpMethod method, JObject item, JObject body, CancellationToken cancellationToken)
        {
            var id = (string)item[MobileServiceSystemColumns.Id];
            if (id == null)
            {
                throw new ArgumentException("The item has no id.", nameof(item));
            }
            Dictionary<string, string> headers = null;
            var version = (string)item[MobileServiceSystemColumns.Version];
            if (!string.IsNullOrEmpty(version))
            {
                headers = new Dictionary<string, string> { { "If-Match", "\"" + version + "\"" } };
            }
            try
            {
                var content = await _client.SendAsync(method, RowPath(id), null, body, headers, cancellationToken).ConfigureAwait(false);
                return ParseRow(content);
            }
            catch (MobileServiceInvalidOperationException ex) when (ex.Response != null && ex.Response.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                throw new MobileServicePreconditionFailedException(ex, ex.Value);
            }
        }

        private static JObject ParseRow(string content)
        {
            return MobileServiceJson.Parse(content) as JObject;
        }

        private static JObject WithoutSystemProperties(JObject item)
        {
            var copy = (JObject)item.DeepClone();
            foreach (var name in SystemProperties)
            {
                copy.Remove(name);
            }
            return copy;
        }
    }
}
