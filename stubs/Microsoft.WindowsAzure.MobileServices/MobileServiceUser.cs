// Stand-in for Microsoft.WindowsAzure.MobileServices.MobileServiceUser of the mobile-apps client
// library (not served by NuGet for net10.0).
namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// The user the service signed in: its id and the token sent as X-ZUMO-AUTH on later requests.
    /// </summary>
    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }

        public string MobileServiceAuthenticationToken { get; set; }
    }
}
