// Stand-in for Microsoft.WindowsAzure.MobileServices.IMobileServiceTable of the mobile-apps client
// library (not served by NuGet for net10.0).
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// A table on the service, read and written as JSON.
    /// </summary>
    public interface IMobileServiceTable
    {
        string TableName { get; }

        /// <summary>
        /// Reads one row from the service by id.
        /// </summary>
        Task<JToken> LookupAsync(object id);
    }
}
