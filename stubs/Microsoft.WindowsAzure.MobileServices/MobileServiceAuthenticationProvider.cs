// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceAuthenticationProvider of the
// mobile-apps client library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// The identity providers the mobile-apps service can exchange a token with.
    /// </summary>
    public enum MobileServiceAuthenticationProvider
    {
        MicrosoftAccount,
        Google,
        Twitter,
        Facebook,
        WindowsAzureActiveDirectory
    }
}
