// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceSystemColumns of the mobile-apps
// client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// JSON names of the system columns every table row carries.
    /// </summary>
    public static class MobileServiceSystemColumns
    {
        public const string Id = "id";
        public const string Version = "version";
        public const string CreatedAt = "createdAt";
        public const string UpdatedAt = "updatedAt";
        public const string Deleted = "deleted";
    }
}
