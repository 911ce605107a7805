/*
 * Wraps a MobileServiceClient so the app can call named custom API routes on the cloud backend and
 * turn their replies into app models. Sign-in has two stages. InvokeAcquireToken gets an AD access
 * token from App.AuthenticationClient, first silently and then interactively. Authenticate passes
 * that token to the client's LoginAsync, checks the user's EULA and stores the user's unique id in
 * CurrentADUserUuid. The address-bank and site-creation calls run Authenticate before each
 * request, while the other getters call the client directly. The getters for Settings routes catch
 * failures and fall back to a default or to null, and the sign-in path turns failures into
 * LoginFailureException, MobileAuthenticationException or OperationCanceledException, in some
 * cases after clearing cached accounts through LogOut.
 */
using Microsoft.Identity.Client;
using Microsoft.WindowsAzure.MobileServices;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Exceptions;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Implements IWebApi over a MobileServiceClient supplied by the caller. All routes are
    /// relative names passed to InvokeApiAsync.
    /// </summary>
    public class AzureApi : IWebApi
    {
        /// <summary>
        /// One static logger shared by every instance of this class.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<AzureApi>();
        public event Action OnWait = () => { };
        /// <summary>
        /// Raised inside Authenticate after a token is obtained, and again from the finally blocks
        /// of the login and EULA steps, so one Authenticate call can raise it up to three times.
        /// </summary>
        public event Action OnComplete = () => { };
        public AzureApi(MobileServiceClient client)
        {
            // The client is kept as given and is used by every call here, including LoginAsync, so
            // signing in through it also changes how later calls are authorised.
            Client = client;
        }

        MobileServiceClient Client;
        /// <summary>
        /// Null until the first Authenticate call that returns an access token. Later calls pass it
        /// back in as the userUuid argument.
        /// </summary>
        string CurrentADUserUuid;
        public async Task RequestMoreNetworkAddresses(string siteId, Guid userMobileId)
        {
            // An empty device id makes the call a silent no-op, with no sign-in and no request.
            if (userMobileId == Guid.Empty)
            {
                return;
            }

            var settings = Configuration.CloudSettings;

            // Sign-in via AD in case, etc.
            await Authenticate(settings.ADScopes, settings.ADAuthority, "B2C_1_SignIn", CurrentADUserUuid).ConfigureAwait(false);

            // The GUID is formatted in the default hyphenated form, so for site "s1" the route is
            // Startup/DeviceAddressBankByUserDevice/s1/xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
            var query = $"Startup/DeviceAddressBankByUserDevice/{siteId}/{userMobileId.ToString()}";
            var res = await Client.InvokeApiAsync(query).ConfigureAwait(false);
            // The backend reports a failed refill as text in the reply, not as an HTTP error. The
            // reply is matched on that phrase and raised as IndexOutOfRangeException with the full
            // reply as its message.
            if (res != null && res.ToString().Contains("Unable to update addresses for "))
            {
                throw new IndexOutOfRangeException(res.ToString());
            }
        }


        /// <summary>
        /// Same flow as RequestMoreNetworkAddresses, but for the group address bank route.
        /// </summary>
        public async Task RequestMoreGroupIds(string siteId, Guid userMobileId)
        {
            if (userMobileId == Guid.Empty)
            {
                return;
            }


            var settings = Configuration.CloudSettings;

            // Sign-in via AD in case, etc.
            await Authenticate(settings.ADScopes, settings.ADAuthority, "B2C_1_SignIn", CurrentADUserUuid).ConfigureAwait(false);

            var query = $"Startup/GroupAddressBankByUserDevice/{siteId}/{userMobileId.ToString()}";
            var res = await Client.InvokeApiAsync(query).ConfigureAwait(false);
            // Uses the same failure phrase and exception type as the network address request, so
            // callers cannot tell the two apart by exception alone.
            if (res != null && res.ToString().Contains("Unable to update addresses for "))
            {
                throw new IndexOutOfRangeException(res.ToString());
            }
        }

        public async Task CreateSite(int userId, Site newSite)
        {
            var settings = Configuration.CloudSettings;

            // Sign-in via AD in case, etc.
            await Authenticate(settings.ADScopes, settings.ADAuthority, "B2C_1_SignIn", CurrentADUserUuid).ConfigureAwait(false);

            var query = $"Startup/SiteCreate/{userId}";
            // The site is converted to its entity form before serialisation, and the resulting
            // JSON text is sent as the request body.
            var json = JsonConvert.SerializeObject(newSite.ToEntityType());

            await Client.InvokeApiAsync(query, json).ConfigureAwait(false);
        }

        public async Task<UserInfo> GetUserInfo(string emailAddress)
        {
            try
            {
                var query = $"Startup/GetCompleteUserInfo/{emailAddress}";
                // Tries the newer combined endpoint first and builds the result through
                // UserInfo.FromRawObject from the untyped reply.
                return UserInfo.FromRawObject(await Client.InvokeApiAsync<object>(query, HttpMethod.Get, null).ConfigureAwait(false));
            } catch( MobileServiceInvalidOperationException operationEx)
            {
                AppAnalytics.TrackException(operationEx, "Endpoint not accessible");
                Log.Error("WebApi: Startup/GetCompleteUserInfo is not accessible. WebService might not be latest.");
                // Fallback used when the combined endpoint raises
                // MobileServiceInvalidOperationException, which here means the service does not
                // offer it. This older route is deserialised straight into UserInfo, and any other
                // exception type passes to the caller unchanged.
                var query = $"Startup/GetUserInfo/{emailAddress}";
                return await Client.InvokeApiAsync<UserInfo>(query, HttpMethod.Get, null).ConfigureAwait(false);
            }

        }

        public async Task<SiteTokensPackage> GetSiteTokens(string siteId)
        {
            // Request the site-wide tokens
            var query = $"Startup/CreateSiteTokens/{siteId}";
            // Logs the route, which includes the site id.
            Log.Info(query);
            return await Client.InvokeApiAsync<SiteTokensPackage>(query).ConfigureAwait(false);
        }

        public async Task LogOut()
        {
            // Each pass reads the cached accounts again and removes only the first one, so the
            // loop ends once the cache reports none left.
            while (true)
            {
                var accounts = await App.AuthenticationClient.GetAccountsAsync().ConfigureAwait(false);
                if (!accounts.Any())
                {
                    break;
                }
                await App.AuthenticationClient.RemoveAsync(accounts.First()).ConfigureAwait(false);
            }
        }

        public async Task<LogAccessInfo> GetLogUriAndFileSizeLimitMB()
        {
            // Query the Azure host for the mobile app logging URI
            var query = $"Token/GetLogServiceToken";
            return await Client.InvokeApiAsync<LogAccessInfo>(query, HttpMethod.Get, null).ConfigureAwait(false);
        }

        public async Task<VersionInfo> GetVersionInfo()
        {
            // Query the Azure host for the current versions of the components
            // comprising the overall cloud application
            var query = $"Startup/GetClairityProVersions";

            return await Client.InvokeApiAsync<VersionInfo>(query, HttpMethod.Get, null).ConfigureAwait(false);
        }

        public async Task<Guid> GetUserMobileDeviceId( int userId, string version)
        {
            // Stays Guid.Empty unless the backend returns text that parses as a GUID, so every
            // failure path returns Guid.Empty.
            var userMobileId = Guid.Empty;

            // Get the mobile device identifier
            var mobileDeviceId = Preferences.Get("Clairity_MobileDeviceId", string.Empty);
            if (string.IsNullOrWhiteSpace(mobileDeviceId))
            {
                mobileDeviceId = Guid.NewGuid().ToString();
                // The generated id is persisted so the same device identifier is sent on later
                // runs.
                Preferences.Set("Clairity_MobileDeviceId", mobileDeviceId);
            }

            // Start extracting the version major
            var isMajorValid = int.TryParse(version.Split('.')[0], out var clairityProVersion);
            
            // Continue only if mobile device identification is populated and version number is parsable
            if (!string.IsNullOrWhiteSpace(mobileDeviceId) && isMajorValid)
            {
                try
                {
                    // Sanitize: allow only 0-99
                    clairityProVersion = clairityProVersion < 0 || clairityProVersion > 99 ? 0 : clairityProVersion;

                    // Query the Azure host for a new user device ID
                    var userMobileDeviceId = await Client.InvokeApiAsync<string>($"Startup/GetUserMobileDeviceId/{userId}/{mobileDeviceId}/{clairityProVersion}",
                        HttpMethod.Get, null).ConfigureAwait(false);
                    
                    if (Guid.TryParse(userMobileDeviceId, out Guid result))
                    {
                        userMobileId = result;
                    }
                    else
                    {
                        userMobileId = Guid.Empty;
                    }

                } catch (Exception rE)
                {
                    // Any exception from the request is logged and tracked, not thrown, and the
                    // method still returns Guid.Empty.
                    AppAnalytics.TrackException(rE, "Endpoint not accessible");
                    Log.Error($"{rE}");
                }
            }
            Log.Info($"userMobileId = {userMobileId}");
            return userMobileId;
        }

        public async Task<EdgeDeviceDiscoveryConstants> GetAutoChannelParameters()
        {
            // Query the Azure host for the algorithm parameters
            var query = $"Settings/ChannelAlgorithm/Parameters";

            string response;
            try
            {
                // Query the Azure host for the algorithm parameters
                response = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false);
            }
            catch
            {
                response = default;
            }

            // On any failure the parser receives null, so ApplyAutoChannelParameters decides what
            // values result from a missing reply.
            return EdgeDeviceDiscoveryConstants.ApplyAutoChannelParameters(response);
        }

        public async Task<int> GetMinimumRfChannelScanResultsSampleCount()
        {
            // The default is sent to the service as a query argument and is also the result when
            // the request throws.
            var defaultCount = 50;
            int count = defaultCount;

            // Query the Azure host for the minimum sample count
            var query = $"Settings/GetMinimumSamplesCount?defaultCount={defaultCount}";

            try
            {
                count = await Client.InvokeApiAsync<int>(query, HttpMethod.Get, null).ConfigureAwait(false);
            }
            catch
            {
                count = defaultCount;
            }
            Log.Debug($"Minimum scan samples required: {count}");
            return count;
        }

        public async Task<SyncTimingConstants> GetSyncTimingParameters()
        {
            // Query the Azure host for the various sync timing settings
            var query = $"Settings/Sync/Settings";

            string response;
            try 
            { 
                response = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false); 
            } 
            catch
            {
                response = default;
            }

            // Parse receives null when the request fails, so its own handling of null decides the
            // returned settings.
            return SyncTimingConstants.Parse(response);
        }

        public async Task<RssiThreshold> GetRssiThreshold()
        {
            var query = $"Settings/GetRssi/Threshold";

            string response;
            try
            {
                response = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false);
            }
            catch
            {
                response = default;
            }

            // As with the other settings getters, a failed request hands null to
            // RssiThreshold.Parse, not an exception to the caller.
            return RssiThreshold.Parse(response);
        }

        public async Task<FirmwareRepositoryFilter> GetFirmwareFilterOverride()
        {
            // Query the Azure host for the firmware override settings
            var baseUri = "Settings/Firmware/";

            // Holds one slot per FirmwareFilterType name, indexed by the enum's integer value, and
            // each slot is filled by the loop below.
            var firmwareFilters = Enumerable.Repeat(string.Empty, Enum.GetNames(typeof(FirmwareRepositoryFilter.FirmwareFilterType)).Length).ToList();
            // Fetches one named setting and returns an empty string if the request throws, so a
            // missing setting never stops the other lookups.
            var GetSetting = new Func<string, Task<string>>(async (setting) =>
            {
                var settingJson = string.Empty;
                try
                {
                    settingJson = await Client.InvokeApiAsync<string>(baseUri + "/" + setting + "/Get", HttpMethod.Get, null).ConfigureAwait(false);
                }
                catch
                {
                }                                                
                return settingJson;
            });

            // The site-channel and channel settings are read before the per-type filters, and each
            // read awaits the previous one in turn.
            var sitesChannelJson = await GetSetting("SiteChannel").ConfigureAwait(false);
            var channel = await GetSetting("Channel").ConfigureAwait(false);                        
            foreach (FirmwareRepositoryFilter.FirmwareFilterType filterType in Enum.GetValues(typeof(FirmwareRepositoryFilter.FirmwareFilterType)))
            {
                // Upper-cases only the first character of the enum name to form the setting route.
                // For example, a value named abc would be requested as Abc.
                var settingName = filterType.ToString().First().ToString().ToUpper() + filterType.ToString().Substring(1);
                firmwareFilters[(int)filterType] = await GetSetting(settingName).ConfigureAwait(false);
            }                            

            // The channel, the site-channel JSON, the per-type list and a fixed base URI are
            // combined into the filter by FirmwareRepositoryFilter.Parse.
            return FirmwareRepositoryFilter.Parse(channel, sitesChannelJson, firmwareFilters, "https://fota.example");            
        }

        public async Task<NetworkAddress> GetReservedAddressStart()
        {
            //Query the Azure host for the override setting
            var query = "Settings/Constants/ReservedNetworkAddressStart/Get";
            // The built-in start is kept if either the request or the NetworkAddress construction
            // throws.
            NetworkAddress startAddress = ReservedHexIdRange.DefaultReservedRangeStart;
            try
            {
                var addressStr = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false);
                startAddress = new NetworkAddress(addressStr);
            }
            catch(Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to retrieve reserved network address start");
                Log.Error(ex.ToString());
            }
            return startAddress;
        }

        public async Task<Dictionary<string,string>> GetDeviceIdNameMapping()
        {
            // Query the Azure host for the device ID name mappings
            var query = "Settings/DeviceIdNameMapping/Get";
            // An empty dictionary is returned when the request or deserialisation throws.
            var result = new Dictionary<string, string>();
            try
            {
                var rawResult = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false);
                result = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawResult);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to retrieve Device Id Mappings");
                Log.Error(ex.ToString());
            }
            return result;
        }

        public async Task<byte[]> GetComplianceReport(string siteKey, string userProfile)
        {
            // Only an exact empty string is replaced. It becomes two literal double-quote
            // characters so the inspectorDetails argument is not blank, and a null profile is left
            // as it is.
            if (userProfile == string.Empty)
                userProfile = "\"\"";

            //Query the Azure host for the compliance report
            var query = $"Reports/GetSiteReport/PDF?sitekey={siteKey}&inspectorDetails={userProfile}";

            byte[] pdfContent = null;
            try
            {
                pdfContent = await Client.InvokeApiAsync<byte[]>(query, HttpMethod.Get, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to retrieve the compliance report");
                Log.Error(ex.ToString());
                // Unlike the settings getters, a failed report request is logged and then rethrown
                // to the caller.
                throw;
            }
            return pdfContent;
        }
        
        public async Task<Dictionary<string,Dictionary<string,string>>> GetCiCodeMappings()
        {
            // Query the Azure host for the CLS CI Codes Mappings
            var query = $"ClsSettings/GetCiCodeMapping";

            // Stays null when the request or deserialisation fails, so callers must check for
            // null.
            Dictionary<string, Dictionary<string, string>> result = null;
            try
            {
                var rawResult = await Client.InvokeApiAsync<string>(query, HttpMethod.Get, null).ConfigureAwait(false);
                result = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(rawResult);
            }
            catch(Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to retrieve the CLS CI Code Mappings");
                Log.Error(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns a token result, or null when the user cancels, when the classification falls to
        /// the default branch, or when the interactive error message carries the code checked
        /// below. Authenticate treats null as a cancel.
        /// </summary>
        async Task<AuthenticationResult> InvokeAcquireToken(string[] scopes)
        {
            AuthenticationResult authResult = null;

            var accounts = await App.AuthenticationClient.GetAccountsAsync().ConfigureAwait(false);
            try
            {
                var firstAccount = accounts.FirstOrDefault();
                // Silent attempt with the first cached account. When the cache is empty, the
                // account passed is null.
                authResult = await App.AuthenticationClient.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync().ConfigureAwait(false);
            }
            catch (MsalUiRequiredException msalUiEx) when (msalUiEx.ErrorCode == "invalid_grant" || msalUiEx.ErrorCode == "user_null")
            {
                var prompt = Prompt.SelectAccount;
                // ConsentRequired asks for consent, the four listed kinds keep account selection,
                // and any other classification returns null without showing UI.
                switch (msalUiEx.Classification)
                {
                    case UiRequiredExceptionClassification.MessageOnly:
                    case UiRequiredExceptionClassification.BasicAction:
                    case UiRequiredExceptionClassification.AdditionalAction:
                    case UiRequiredExceptionClassification.AcquireTokenSilentFailed:
                        break;
                    case UiRequiredExceptionClassification.ConsentRequired:
                        prompt = Prompt.Consent;
                        break;
                    default:
                        return authResult;
                }
                try
                {
                    authResult = await App.AuthenticationClient
                        .AcquireTokenInteractive(scopes)
                        .WithPrompt(prompt)
                        .WithParentActivityOrWindow(App.ViewController)
                        .ExecuteAsync();
                }
                catch (MsalException msalSilentEx) when (msalSilentEx.ErrorCode == "authentication_canceled")
                {
                    // Do nothing...
                }
                catch (MsalException msalEx)
                {
                    // An interactive error whose message contains this code ends with a null
                    // result instead of an exception.
                    if (!msalEx.Message.Contains("AADB2C90091"))
                    {
                        throw new LoginFailureException(msalEx.HResult.ToString(), msalEx.Message, msalEx);
                    }
                } // If user does not want to change profile
                catch (Exception exEx)
                {
                    // Failures in the interactive step are wrapped without calling LogOut, unlike
                    // the failures in the silent step below.
                    throw new LoginFailureException(exEx.HResult.ToString(), exEx.Message, exEx);
                }

            }
            catch (MsalUiRequiredException msalUiEx)
            {
                // Clears every cached account before reporting the failure, so the next attempt
                // cannot reuse the account that failed.
                await LogOut();
                throw new LoginFailureException(msalUiEx.HResult.ToString(), msalUiEx.Message, msalUiEx);
            }
            catch (Exception ex)
            {
                await LogOut();
                throw new LoginFailureException(ex.HResult.ToString(), ex.Message, ex);
            }
            return authResult;
        }

        /// <summary>
        /// Gets an AD token, exchanges it for a mobile service login, then checks the EULA. The
        /// call is made again before each protected request rather than once per session.
        /// </summary>
        public async Task<string> Authenticate(string[] scopes, string authority, string policy, string userUuid = null)
        {
            AuthenticationResult authResult = await InvokeAcquireToken(scopes).ConfigureAwait(false);

            if (authResult == null)
            {
                await LogOut();
                // A null token result is turned into OperationCanceledException after all cached
                // accounts are removed.
                throw new OperationCanceledException();
            }
            OnComplete.Invoke();

            // Now go into Azure and exchange the AD information
            try
            {
                JObject payload = new JObject();
                // The AD access token is sent as the access_token field of the login payload,
                // which the WindowsAzureActiveDirectory provider of LoginAsync reads.
                payload["access_token"] = authResult.AccessToken;

                await Client.LoginAsync(MobileServiceAuthenticationProvider.WindowsAzureActiveDirectory, payload).ConfigureAwait(false);
            }
            catch (MobileServiceInvalidOperationException msioEx)
            {
                AppAnalytics.TrackException(msioEx, "Failed to log in");
                throw new MobileAuthenticationException(msioEx.HResult.ToString(), msioEx.Message, msioEx);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to log in");
                throw new MobileAuthenticationException(ex.HResult.ToString(), ex.Message, ex);
            }
            finally
            {
                OnComplete.Invoke();
            }

            try
            {
                var query = $"Startup/CheckUserEULA/{authResult.UniqueId}";
                // The EULA check is keyed on the token's UniqueId. When it returns false, the
                // token flow runs again and its result is discarded, so the returned id still
                // comes from the first token.
                var isAccepted = await Client.InvokeApiAsync<bool>(query, HttpMethod.Get, null);
                if (!isAccepted)
                    await InvokeAcquireToken(scopes).ConfigureAwait(false);
            }
            catch (MsalServiceException msalEx)
            {
                // An access_denied code here is logged as the user declining the EULA update and
                // does not fail the sign-in.
                if (msalEx.ErrorCode == "access_denied")
                {
                    Log.Info("User cancelled updating their Profile EULA.");
                }
                else
                {
                    Log.Warn(msalEx.ToString());
                }
            }
            catch (MobileServiceInvalidOperationException moeEx)
            {
                var errorCode = moeEx.Response.StatusCode.ToString();
                var errorMessage = $"Cannot access user EULA, Status code: {errorCode}";
                AppAnalytics.TrackException(moeEx, errorMessage);
                Log.Error(errorMessage);
                // A service error on the EULA check is the one case in this block that is
                // rethrown, after it is logged with its status code.
                throw;
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to check user EULA");
                // Any other failure of the EULA step is only logged, and sign-in still returns the
                // user id.
                Log.Warn(ex.ToString());
            }
            finally
            {
                OnComplete.Invoke();
            }

            //If successfully authenticated, return unique user id
            if (authResult != null && authResult.AccessToken != null)
            {
                // The id is stored before it is returned so that later calls in this class pass it
                // back into Authenticate.
                CurrentADUserUuid = authResult.UniqueId;
                return authResult.UniqueId;
            }
            return null;
        }

    }
}
