// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceLocalStore of the
// mobile-apps client library (not served by NuGet for net10.0).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// The local store offline tables keep their rows in, one JSON object per row keyed by its id.
    /// Tables must be defined before the store is initialized.
    /// </summary>
    public interface IMobileServiceLocalStore : IDisposable
    {
        void DefineTable(string tableName);

        Task InitializeAsync();

        Task<JObject> LookupAsync(string tableName, string id);

        Task<IList<JObject>> ReadAsync(string tableName);

        Task UpsertAsync(string tableName, IEnumerable<JObject> items);

        Task DeleteAsync(string tableName, IEnumerable<string> ids);
    }
}
