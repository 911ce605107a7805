// Stand-in for Microsoft.WindowsAzure.MobileServices.IMobileServiceTableQuery<T> of the mobile-apps
// client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// A filter over a table's rows, made by the table's Where and handed back to its ReadAsync,
    /// PullAsync and PurgeAsync.
    /// </summary>
    public interface IMobileServiceTableQuery<T>
    {
    }
}
