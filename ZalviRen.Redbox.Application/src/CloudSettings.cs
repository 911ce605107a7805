/*
 * Holds the cloud endpoint, sign-in settings and local database details. All of them are fixed at
 * construction except DatabaseFilename, which stays writable, and the sign-in policy names and
 * token buffer are constants shared by every instance.
 */
namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Various IoT cloud settings: cloud url (https://{Domain}) and Azure B2C settings
    /// </summary>
    public class CloudSettings
    {
        public readonly string Uri;            // rest url (https://{Domain})
        public readonly string Domain;         // Azure B2C domain
        public readonly string ADClientId;     // Azure registered app client ID
        public readonly string[] ADScopes;
        public readonly string ADAuthority;    // Azure authority
        public const string ADSignInPolicy = "B2C_1_SignIn";
        public const string ADSignUpPolicy = "B2C_1_SignUp";
        public const string ADPwdResetPolicy = "B2C_1_PwdReset";
        public const string ADSignUpSignInPolicy = "B2C_1A_NCONFIGRP";
        public const string ADProfilePolicy = "B2C_1_Profile";
        public const double TokenExpirationBufferMinutes = 5.0;
        public readonly int CurrentDatabaseVersion;
        public string DatabaseFilename;

        public CloudSettings(string domain, string dbFilename, string adClientId, string adAuthority, int version, string scope)
        {
            Domain = domain;
            // Uri is always the domain with the https scheme prefixed, so a domain passed with its
            // own scheme would end up with the scheme doubled.
            Uri = "https://" + domain;
            ADClientId = adClientId;
            // Only one scope is accepted, and it is wrapped into a one-element array.
            ADScopes = new string[] { scope };
            ADAuthority = adAuthority;
            CurrentDatabaseVersion = version;
            DatabaseFilename = dbFilename;
        }
    }
}
