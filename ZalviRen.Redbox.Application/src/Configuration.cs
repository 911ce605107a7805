namespace ZalviRen.Redbox.Application
{
    public class Configuration
    {
        #region Stuff You Change
        /// <summary>
        /// Drives both flags below. Setting it true switches to fake BLE and turns cloud use off
        /// together.
        /// </summary>
#if SIMULATOR
        private static readonly bool UseSimulator = true;
#else
        private static readonly bool UseSimulator = false;
#endif

        public static readonly bool UseFakeBLE = UseSimulator;
        public static readonly bool UseCloud = !UseSimulator;
        /// <summary>
        /// Built here so that it exists whatever UseCloud is set to.
        /// </summary>
        public static readonly CloudMocks Mocks = new CloudMocks();

        public const string AppStoreUrl = "https://apps.example/app/id0000000000";
        public const string PlayStoreUrl = "https://store.example/apps/details?id=com.example.app&hl=en";

        public static string databasePath = "dbstore.db";
        /// <summary>
        /// Reads constants declared further down. They are const, so they are resolved at compile
        /// time and field order does not matter.
        /// In simulator mode the cloud's domain points at this machine, so nothing reaches outside.
        /// </summary>
        public static readonly CloudSettings CloudSettings = new CloudSettings(UseSimulator ? "localhost" : "cloud.example", databasePath, PROD_clientId, PROD_policyUri, _currentDatabaseVersion, PROD_scope);

        public static readonly EnvFlags EnvironmentFlag = EnvFlags.Prod;
        public static readonly string EnvironmentName = "PROD";

        public static readonly string FirmwareChannel = "stable";

        public static readonly string AppCenterIosAppSecret = "<APPCENTER_IOS_APP_SECRET>";
        public static readonly string AppCenterAndroidAppSecret = "<APPCENTER_ANDROID_APP_SECRET>";
        #endregion

        #region Different Environments
        //cloud database version - if model change this value MUST be updated for mandatory update
        private const int _currentDatabaseVersion = 11;

        // Redbox
        const string PROD_clientId = "<CLIENT_ID>";
        const string PROD_policyUri = "https://login.example/tfp/tenant.example/";
        const string PROD_scope = "https://tenant.example/api/user_impersonation";

        /// <summary>
        /// Read by the BLE routing code, so it decides whether an unhandled task exception stops
        /// the router.
        /// </summary>
        public const bool StopRoutingOnUncaughtExceptions = false;
        #endregion

        /// <summary>
        /// Upper bounds on how many ids are reserved per request.
        /// </summary>
        public const int MaxGroupIdAllocation = 50;

        public const int MaxDeviceIdAllocation = 200;

        public const int SignInWait = 5;

        /// <summary>
        /// In simulator mode the firmware server points at this machine, as the cloud does.
        /// </summary>
        public static readonly string FotaUrl = UseSimulator ? "http://localhost" : "https://fota.example";

        public Configuration()
        {
        }
    }
}
