/*
 * Signs a user in and out of the cloud service and reports each outcome as a named response such
 * as session:loggedIn, session:loginCancel or session:started. LogIn runs in two phases. The first
 * checks connectivity and version metadata, then authenticates, and ends the call on any failure.
 * The second runs only after authentication succeeds: it downloads firmware, syncs the user
 * session and fetches tuning parameters. The loginSteps variable records which step is running, so
 * that a failure is turned into the matching message by ProcessLoginException. LogOut clears both
 * the web API login and the user session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using ZalviRen.Foundation;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Exceptions;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Network;
using Microsoft.Identity.Client;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Controllers
{
  /// <summary>
  /// Each handled error path ends in exactly one terminal response, so the listener can tell
  /// cancel, upgrade, auth failure and success apart by name.
  /// </summary>
  public class SessionController : BaseController
  {
    #region Private Member Variables
    /// <summary>
    /// One logger is shared by all instances of this controller.
    /// </summary>
    private static readonly ILog Log = LogProvider.For<SessionController>();
    #endregion

    #region Constructor
    public SessionController( App app ) : base( app )
    {
    } 
    #endregion

    #region Private Methods

    /// <summary>
    /// Subscribed to WebApi.OnWait only while Authenticate runs, so the UI can show a timeout
    /// notice during a slow sign-in.
    /// </summary>
    private void DisplayTimeout()
    {
      Respond( "session:timeout" );
    }

    /// <summary>
    /// Paired with DisplayTimeout through WebApi.OnComplete, and unsubscribed in the same finally
    /// block.
    /// </summary>
    private void Resume()
    {
      Respond( "session:resume" );
    }

    #endregion

    #region Public Methods
    /// <summary>
    /// The first phase reaches its closing finally and falls through to the second phase only when
    /// no early return and no exception occurred. Both deferred exception kinds end in a return
    /// inside the switch.
    /// </summary>
    public async Task LogIn()
    {
      string userUuid = null;
      Exception ex = null;
      bool suggestUpgrade = false;
      VersionInfo versions = null;
      // Starts at GetCloudInfo, so a transport or unknown error during authentication is reported
      // as a failure to get cloud info.
      var loginSteps = LoginStep.GetCloudInfo;

      try
      {
        try
        {
          // CheckCloudConnection has already sent the error and session:loginCancel, so returning
          // is enough.
          if( CheckCloudConnection() == false )
          {
            return;
          }

          //All users must have current version metadata.
          versions = await Models.WebApi.GetVersionInfo().ConfigureAwait(false);
          // When the server's database version is ahead of the local one, login stops with a
          // forced upgrade. For example, server 5 and local 4 gives force = true.
          if( versions.LatestDatabaseVersion > ZalviRen.Redbox.Application.Configuration.CloudSettings.CurrentDatabaseVersion )
          {
            Respond( "session:needsUpgrade", new
            {
              force = true,
              ourVersion = ZalviRen.Redbox.Application.Configuration.CloudSettings.CurrentDatabaseVersion.ToString(),
              serverVersion = versions.LatestDatabaseVersion.ToString()
            } );

            return;
          }

          // Only computed here. The non-forced upgrade notice is sent near the end of the second
          // phase, after the session has been set up.
          suggestUpgrade = CommonBaseController.RequiresUpdate( AppVersion, versions.LatestApplicationVersionPlatformDependant );

          var cloudSettings = Configuration.CloudSettings;

          // The handlers are attached just before Authenticate and removed in the outer finally,
          // so repeated LogIn calls do not stack duplicate handlers.
          Models.WebApi.OnWait += DisplayTimeout;
          Models.WebApi.OnComplete += Resume;
          userUuid = await Models.WebApi.Authenticate( cloudSettings.ADScopes, cloudSettings.ADAuthority, "B2C_1_SignIn" ).ConfigureAwait( false );

          // A null user id from Authenticate is treated as the user cancelling the sign-in.
          if( userUuid == null )
          {
            Respond( "session:loginCancel" );
            return;
          }

          // The id is stored before PreferencesHelper.Respond runs.
          PreferencesHelper.StoreLatestUserId( userUuid );
          await PreferencesHelper.Respond( App ).ConfigureAwait( false );
          Respond( "session:loggedIn" );
        }
        catch( MobileAuthenticationException mae )
        {
          // Logging out first sends session:finished, and session:mobileAuthFail follows it.
          LogOut();
          AppAnalytics.TrackException( mae, "Mobile authentication error", new Dictionary<string, string>
          {
            { "resultCode", mae.ResultCode }
          } );
          Respond( "session:mobileAuthFail", new { resultCode = mae.ResultCode, message = mae.Message } );

          return;
        }
        catch( LoginFailureException lfe )
        {
          // Not handled here. It is stored in ex and dealt with by the switch below, together with
          // the mobile service error.
          ex = lfe;
        }
        catch( MobileServiceInvalidOperationException msioe )
        {
          ex = msioe;
        }
        catch( HttpRequestException hre )
        {
          // loginSteps is still GetCloudInfo at this point, so the user sees the cloud-info
          // message.
          AppAnalytics.TrackException( hre, "Http request error" );
          ProcessLoginException( loginSteps );
          return;
        }
        catch( OperationCanceledException )
        {
          // Cancellation is reported the same way as a user cancel.
          Respond( "session:loginCancel" );
          return;
        }
        catch( Exception e1 )
        {
          AppAnalytics.TrackException( e1, "Unknown login error" );
          Log.Error( $"Acquiring Token exception: {e1}" );
          ProcessLoginException( loginSteps );
          return;
        }

        // When ex is null, neither case matches and execution continues to the outer finally and
        // the second phase.
        switch( ex )
        {
          case LoginFailureException lfe:

            // This error code in the message sends the user into the reset-password flow instead
            // of showing a login error.
            if( lfe.Message.Contains( "AADB2C90118" ) )
            {
              //Reset Password is the only core policy that doesn't use a Custom Policy, so it requires extra handling to set up
              try
              {
                  var _cloudSettings = ZalviRen.Redbox.Application.Configuration.CloudSettings;
                  // Builds a separate public client on the reset-password policy path and runs the
                  // interactive flow anchored to the app's view controller. If it completes
                  // without an exception, no response is sent here and the case returns.
                  var authResult = await PublicClientApplicationBuilder.Create( _cloudSettings.ADClientId )
                                                                .WithRedirectUri( $"msal{_cloudSettings.ADClientId}://auth" )
                                                                .WithB2CAuthority( _cloudSettings.ADAuthority + "/B2C_1_PwdReset" ) // Core policies don't require a Tenant or Policy name, just the path
                                                                .Build()
                                                                .AcquireTokenInteractive( _cloudSettings.ADScopes )
                                                                .WithParentActivityOrWindow( App.ViewController ) // Used to ensure that your WebViewWithCustomTabsAuthenticationDialog is properly anchored to UI thread
                                                                .ExecuteAsync()
                                                                .ConfigureAwait( false );
              }
              catch( MsalException mex ) when( mex.ErrorCode == "authentication_canceled" )
              {
                Respond( "session:loginCancel" );
              }
              catch( MsalException mex )
              {
                // This error code is also treated as a user cancel.
                if( mex.Message.Contains( "AADB2C90091" ) )
                {
                  Respond( "session:loginCancel" );
                }
                else
                {
                  // The tracked exception and result code come from the original login failure,
                  // while the message shown comes from the reset error.
                  AppAnalytics.TrackException( lfe, "Reset password error", new Dictionary<string, string>
                  {
                    { "resultCode", lfe.ResultCode }
                  } );

                  Respond( "session:loginError", new { resultCode = lfe.ResultCode, message = mex.Message } );
                }
              }
          }
            else
            {
              AppAnalytics.TrackException( lfe, "Login error", new Dictionary<string, string>
              {
                { "resultCode", lfe.ResultCode }
              } );

              Respond( "session:loginError", new { resultCode = lfe.ResultCode, message = lfe.Message } );
            }

            // Every branch of this case returns, so a login failure never reaches the firmware and
            // sync phase.
            return;

          case MobileServiceInvalidOperationException msioe:
            // These are defaults. message is replaced only when the response body carries a
            // non-empty message field.
            var error         = "Mobile Service Invalid Operation Error";
            var statusCode    = msioe.Response.StatusCode.ToString();
            var message       = "User cannot be signed in.";
            var content       = string.Empty;

            try
            {
              // If the body is empty, DeserializeObject yields null, and the member access below
              // throws. The general catch handles that and the default message is kept.
              content = await msioe.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
              dynamic jobject = JsonConvert.DeserializeObject(content);

              if( !String.IsNullOrEmpty( jobject.message.ToString() ) )
              {
                message = jobject.message;
              }
            }
            catch( JsonException je )
            {
              AppAnalytics.TrackException( je, "Bad JSON" , new Dictionary<string, string>
              {
                { "targetJsonString", content }
              } );

              Log.Error( je.ToString() );
            }
            catch( Exception ge )
            {
              AppAnalytics.TrackException( ge, "Unknown JSON error", new Dictionary<string, string>
              {
                { "targetJsonString", content }
              } );

              Log.Error( ge.ToString() );
            }
            finally
            {
              // Runs whatever the parse outcome, so every mobile service error is tracked, logged,
              // logged out and reported as session:mobileAuthFail.
              AppAnalytics.TrackException( msioe, error, new Dictionary<string, string>
              {
                { "statusCode"   , statusCode },
                { "message"      , message    }
              } );

              Log.Error( error + ", Status code: " + statusCode + "; " + message );
              LogOut();
              Respond( "session:mobileAuthFail", new { statusCode, message } );
            }

            return;
        }
      }
      finally
      {
        // Runs on every exit from the first phase, including the early returns, so the handlers
        // never outlive an attempt.
        Models.WebApi.OnWait -= DisplayTimeout;
        Models.WebApi.OnComplete -= Resume;
      }

      try
      {
        // loginSteps is advanced before each stage, so the catch blocks at the end report the
        // stage that failed.
        loginSteps = LoginStep.DownloadFirmware;
        var firmwareFilter = await Models.WebApi.GetFirmwareFilterOverride().ConfigureAwait( false );
        Models.SitesChannel   = firmwareFilter.SitesChannel;
        Models.DefaultChannel = firmwareFilter.Channel;
        Models.FirmwareCache.LoadCache( "nlair" );

        // Up to firmwareDownloadTries attempts (3), stopping at the first success. If all attempts
        // fail, an error is sent but login still carries on to the sync.
        for( var attempt = 0; attempt < firmwareDownloadTries; attempt++ )
        {
          try
          {
            await FirmwareRepository.FetchFirmwareFilesAsync( Models.FirmwareCache, firmwareFilter, ( index, totalCount ) =>
            {
              // Reports progress per stored file, using the index and total count supplied by the
              // repository.
              Respond( "firmware:stored", new { index, totalCount } );
            } ).ConfigureAwait( false );

            break;
          }
          catch( Exception fde )
          {
            AppAnalytics.TrackException( fde, "Firmware download error" );
            Log.Error( "Could not download FW during login: " + fde.Message );

            // Only the last failed attempt sends an error to the user. Earlier failures are just
            // tracked and logged.
            if( attempt == firmwareDownloadTries - 1 )
            {
              RespondWithError( "Couldn't Download Firmware", AppResources.FirmwareDownloadError );
            }
          }
        }

        Respond( "loading:statusUpdated", new { message = "Syncing with the cloud ... " } );
        loginSteps = LoginStep.SyncToCloud;
        // The session is initialised with the authenticated id before local data is pushed.
        await Models.nLightAirInitUserSessionAsync( userUuid ).ConfigureAwait( false );
        await Models.PushAllAsync().ConfigureAwait( false );

        // Set back to GetCloudInfo so that failures while fetching settings below are reported as
        // cloud-info errors.
        loginSteps = LoginStep.GetCloudInfo;
        await Models.nLightAirStartUserSessionAsync().ConfigureAwait( false );
        Respond( "templates:updated", Template.DefaultBehaviorTemplates );

        Respond( "loading:statusUpdated", new { message = "Retrieving settings ..." } );
        Models.EdgeDeviceDiscoveryConstants           = await Models.WebApi.GetAutoChannelParameters().ConfigureAwait( false );
        Models.MinimumRfChannelScanResultsSampleCount = await Models.WebApi.GetMinimumRfChannelScanResultsSampleCount().ConfigureAwait( false );
        Models.RssiThreshold                          = await Models.WebApi.GetRssiThreshold().ConfigureAwait( false );
        Models.SyncTimingConstants                    = await Models.WebApi.GetSyncTimingParameters().ConfigureAwait( false );
        // Must follow the SyncTimingConstants assignment, because it reads that value.
        ApplySyncTimingParameters();
        Models.ReservedAddressStart                   = await Models.WebApi.GetReservedAddressStart().ConfigureAwait( false );

        var deviceIdMappings = await Models.WebApi.GetDeviceIdNameMapping().ConfigureAwait( false );
        Log.Info( $"Retrieved {deviceIdMappings.Count} device ID mappings" );

        foreach( var mapping in deviceIdMappings )
        {
          // Keys are parsed as hexadecimal after trimming, for example " 1A2F " gives 0x1A2F =
          // 6703. A key that is not hex, or one above FFFF, throws, and the general catch then
          // reports GetCloudInfo. A later duplicate key overwrites the earlier one.
          var deviceId = Convert.ToUInt16( mapping.Key.Trim(), 16 );
          DeviceIdNameMapping.Instance.Mappings[deviceId] = mapping.Value.Trim();
        }

        // The optional upgrade notice goes out before session:started.
        if( suggestUpgrade )
        {
          Respond( "session:needsUpgrade", new
          {
            force = false,
            ourVersion = AppVersion,
            serverVersion = versions.LatestApplicationVersionPlatformDependant
          } );
        }

        Respond( "session:started", new { userUuid = Models.CurrentADUserUuid, userActions = Models.UserInfo.UserActions } );
      }
      catch( HttpRequestException sre )
      {
        AppAnalytics.TrackException( sre, "Http request error" );
        Log.Error( $"Login HttpRequestException: {sre}" );
        ProcessLoginException( loginSteps );
      }
      catch( SerializationException se )
      {
        AppAnalytics.TrackException( se, "Serialization error" );
        Log.Error( $"Login SerializationException: {se}" );
        ProcessLoginException( loginSteps );
      }
      catch( Exception ise )
      {
        AppAnalytics.TrackException( ise, "Initial sync error" );
        Log.Error( $"Initial sync unhandled exception: {ise}" );
        ProcessLoginException( loginSteps );
      }
    }

    /// <summary>
    /// Copies the single sync timeout to five model collections. SyncTimingConstants must already
    /// be set.
    /// </summary>
    private void ApplySyncTimingParameters()
    {
      Models.Sites.SyncTimeout              = Models.SyncTimingConstants.SyncTimeoutMs;
      Models.Groups.SyncTimeout             = Models.SyncTimingConstants.SyncTimeoutMs;
      Models.SiteAssignments.SyncTimeout    = Models.SyncTimingConstants.SyncTimeoutMs;
      Models.Devices.SyncTimeout            = Models.SyncTimingConstants.SyncTimeoutMs;
      Models.EdgeDevices.SyncTimeout        = Models.SyncTimingConstants.SyncTimeoutMs;
    }

    /// <summary>
    /// Maps the step that failed to a localized message. The default branch covers any value
    /// outside the three named steps. The result code is always "0000".
    /// </summary>
    private void ProcessLoginException( LoginStep step )
    {
      var message = string.Empty;

      switch( step )
      {
        case LoginStep.DownloadFirmware:
          message = AppResources.CouldntDownloadFirmware;
          break;
        case LoginStep.SyncToCloud:
          message = AppResources.CouldntSyncData;
          break;
        case LoginStep.GetCloudInfo:
          message = AppResources.CouldntGetCloudInfo;
          break;
        default:
          message = AppResources.CouldntLogin;
          break;
      }

      Respond( "session:mobileAuthFail", new { resultCode = "0000", message } );
    }

    #endregion

    #region Public Methods
    /// <summary>
    /// Also called on authentication failures, so it sends session:finished even when no session
    /// had started.
    /// </summary>
    public void LogOut()
    {
      Models.WebApi.LogOut();
      Models.nLightAirClearUserSession();
      Respond( "session:finished" );
    }

    /// <summary>
    /// Only Healthy and Degraded allow login. Any other state sends an error naming that state,
    /// followed by session:loginCancel, and returns false.
    /// </summary>
    protected bool CheckCloudConnection()
    {
      if( App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.Healthy || App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.Degraded )
      {
        return true;
      }

      RespondWithError( $"Current internet connection is { App.CloudHealthMonitor.CurrentHealth.ToString() }.  Please check and try again." );
      Respond( "session:loginCancel" );

      return false;
    }

    /// <summary>
    /// Number of firmware download attempts LogIn makes before giving up.
    /// </summary>
    private int firmwareDownloadTries = 3;

    /// <summary>
    /// Tracks the login stage so that ProcessLoginException can choose the error message.
    /// </summary>
    public enum LoginStep
    {
      DownloadFirmware,
      SyncToCloud,
      GetCloudInfo
    }

    #endregion
  }
}
