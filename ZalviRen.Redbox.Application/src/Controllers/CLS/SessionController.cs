/*
 * Drives sign-in: LogIn checks connectivity and the database and app versions, then authenticates
 * against Azure AD B2C. After that it initialises, pushes and starts the user session, then
 * removes duplicate devices. Each outcome reaches the caller as a named response such as
 * session:loggedIn, session:started, session:loginCancel or session:mobileAuthFail. The work runs
 * in two try blocks: the first handles authentication errors case by case, and the second sends
 * sync errors through ProcessLoginException, which turns the current LoginStep into a message.
 * LogOut clears web API and local session state, and the authentication failure paths call it
 * before they respond.
 */
using ZalviRen.Redbox.Application.Exceptions;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Utils.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using ZalviRen.Redbox.Application.Resources;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
	public class SessionController : BaseController
	{
		/// <summary>
		/// Records which phase of login was running when an exception occurred, so
		/// ProcessLoginException can pick the matching message.
		/// </summary>
		public enum LoginStep
		{
			SyncToCloud,
			GetCloudInfo
		}

		readonly static ILog Log = LogProvider.For<SessionController>();

		public SessionController(App app)
			: base(app)
		{
		}

		/// <summary>
		/// Attached to the web API's OnWait while authenticating, so the UI can show a waiting
		/// state; Resume is the OnComplete counterpart.
		/// </summary>
		private void DisplayTimeout()
		{
			Respond("session:timeout");
		}

		private void Resume()
		{
			Respond("session:resume");
		}

		/// <summary>
		/// Performs the login operation as a Task
		/// </summary>
		public async Task LogIn()
		{
			bool suggestUpgrade = false;
			Models.WebApiTypes.VersionInfo versions = null;
			// Stays GetCloudInfo except while the session is initialised and pushed, so any
			// failure during authentication reports the cloud-info message.
			LoginStep loginSteps = LoginStep.GetCloudInfo;
			string userUuid;

			try
			{
				//validate connection.
				if (!CheckCloudConnection())
					return;

				// Reaching this line means the connection check passed; when it fails, it has
				// already sent its own responses, so LogIn returns with no further output.
				versions = await Models.WebApi.GetVersionInfo().ConfigureAwait(false);
				// A cloud database version newer than the device's blocks login with
				// required=true. For example, cloud 5 against device 4 stops here, before any
				// authentication.
				if (versions.LatestDatabaseVersion > Configuration.CloudSettings.CurrentDatabaseVersion)
				{
					Respond("session:needsUpgrade", new
					{
						required = true,
						deviceVersion = Configuration.CloudSettings.CurrentDatabaseVersion.ToString(),
						latestVersion = versions.LatestDatabaseVersion.ToString(),
					});

					return;
				}

				// An outdated app only gets a suggestion; the flag is acted on after the session
				// starts, with required=false.
				suggestUpgrade = RequiresUpdate(AppVersion, versions.LatestApplicationVersionPlatformDependant);

				//--------------------------------------------------------
				// Look up MSAL settings
				//--------------------------------------------------------
				var cloudSettings = Configuration.CloudSettings;

				// The finally block below removes these handlers, so no attempt leaves
				// subscriptions behind, whichever path it exits by.
				Models.WebApi.OnWait += DisplayTimeout;
				Models.WebApi.OnComplete += Resume;

				userUuid = await Models.WebApi.Authenticate(cloudSettings.ADScopes, cloudSettings.ADAuthority, "B2C_1_SignIn").ConfigureAwait(false);
				// A null id means the sign-in was dismissed without an error.
				if (userUuid == null)
				{
					Respond("session:loginCancel");
					return;
				}

				//--------------------------------------------------------
				// And now we're logged in under Azure AD
				//--------------------------------------------------------

				PreferencesHelper.StoreLatestUserId(userUuid);
				// Sign in was successful
				await PreferencesHelper.Respond(App).ConfigureAwait(false);

				//--------------------------------------------------------
				// Cloud to mobile CiCode mapping pull
				//--------------------------------------------------------
				var ciCodeMapiings = await Models.WebApi.GetCiCodeMappings().ConfigureAwait(false);
				// Mappings are forwarded only when the service returned some.
				if (ciCodeMapiings != null)
					Respond("ciCodeMapping", ciCodeMapiings);

				Respond("session:loggedIn");
			}
			catch (MobileAuthenticationException e)
			{
				LogOut();
				AppAnalytics.TrackException(e, "Mobile authentication error", new Dictionary<string, string>
				{
					{ "resultCode", e.ResultCode },
				});

				Respond("session:mobileAuthFail", new
				{
					resultCode = e.ResultCode,
					resultMessage = e.Message
				});
				return;
			}
			catch (LoginFailureException e)
			{
				// When the failure message contains this code, an interactive flow on the
				// B2C_1_PwdReset policy starts with a new MSAL client; when it completes, the
				// method returns without logging in.
				if (e.Message.Contains("AADB2C90118"))
				{
					try
					{
						var cloudSettings = Configuration.CloudSettings;
						await PublicClientApplicationBuilder.Create(cloudSettings.ADClientId)
							.WithRedirectUri("msal" + cloudSettings.ADClientId + "://auth")
							.WithB2CAuthority(cloudSettings.ADAuthority + "/B2C_1_PwdReset")
							.Build()
							.AcquireTokenInteractive(cloudSettings.ADScopes)
							.WithParentActivityOrWindow(App.ViewController)
							.ExecuteAsync()
							.ConfigureAwait(false);
						return;
					}
					catch (MsalException u) when (u.ErrorCode == "authentication_canceled")
					{
						Respond("session:loginCancel");
					}
					catch (MsalException m)
					{
						// A message containing this code counts as a cancellation, not an error.
						if (m.Message.Contains("AADB2C90091"))
						{
							Respond("session:loginCancel");
							return;
						}
						AppAnalytics.TrackException(e, "Reset password error", new Dictionary<string, string>
						{
							{ "resultCode", e.ResultCode },
						});

						Respond("session:loginError", new
						{
							resultCode = e.ResultCode,
							resultMessage = m.Message
						});
					}
					return;
				}
				AppAnalytics.TrackException(e, "Login error", new Dictionary<string, string>
				{
					{ "resultCode", e.ResultCode },
				});

				Respond("session:loginError", new
				{
					resultCode = e.ResultCode,
					resultMessage = e.Message
				});
				return;
			}
			catch (MobileServiceInvalidOperationException msioe)
			{
				string error = "Mobile Service Invalid Operation Error";
				// These defaults stand if the response body can't be read as JSON or has no usable
				// message; the catches below only log and track such failures.
				string statusCode = msioe.Response.StatusCode.ToString();
				string message = "User cannot be signed in.";
				string content = string.Empty;
				try
				{
					// Get content
					content = await msioe.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
					dynamic json = JsonConvert.DeserializeObject(content);
					if (!String.IsNullOrEmpty(json.message.ToString()))
						message = json.message.ToString();
				}
				catch (JsonException e)
				{
					AppAnalytics.TrackException(e, "Bad JSON", new Dictionary<string, string>
					{
						{ "targetJsonString", content },
					});
					Log.Error(e.ToString());
				}
				catch (Exception e)
				{
					AppAnalytics.TrackException(e, "Unknown JSON error", new Dictionary<string, string>
					{
						{ "targetJsonString", content },
					});
					Log.Error(e.ToString());
				}
				finally
				{
					AppAnalytics.TrackException(msioe, error, new Dictionary<string, string>
					{
						{ "statusCode", statusCode },
						{ "message", message }
					});
					Log.Error(error + ", Status code: " + statusCode + "; " + message);

					// The finally block runs whether or not parsing worked, so this failure always
					// logs out before it responds.
					LogOut();
					//respond after logout
					Respond("session:mobileAuthFail", new
					{
						resultCode = statusCode,
						resultMessage = message
					});
				}
				return;
			}
			catch (HttpRequestException e)
			{
				AppAnalytics.TrackException(e, "Http request error");
				ProcessLoginException(loginSteps);
				return;
			}
			catch (OperationCanceledException)
			{
				// The user canceled the login, no message box needed.
				Respond("session:loginCancel");
				return;
			}
			catch (Exception e)
			{
				AppAnalytics.TrackException(e, "Unknown login error");
				Log.Error(string.Format("Acquiring Token exception: {0}", e));
				ProcessLoginException(loginSteps);
				return;
			}
			finally
			{
				Models.WebApi.OnWait -= DisplayTimeout;
				Models.WebApi.OnComplete -= Resume;
			}

			//-----------------------------------
			//Await Initial synchronization
			//-----------------------------------
			try
			{
				Respond("loading:statusUpdated", new { statusText = "Syncing with the cloud ... " });


				// Only these two calls run under SyncToCloud, so their failures report the
				// couldn't-sync message; later failures report the cloud-info one.
				loginSteps = LoginStep.SyncToCloud;
				await Models.CLSInitUserSessionAsync(userUuid).ConfigureAwait(false);
				await Models.PushAllAsync().ConfigureAwait(false);

				loginSteps = LoginStep.GetCloudInfo;

				Respond("loading:statusUpdated", new { statusText = "Retrieving settings ..." });
                

                //Update SyncTiming Constants
                Models.SyncTimingConstants = await Models.WebApi.GetSyncTimingParameters().ConfigureAwait(false);

                // Must follow the fetch above, because it copies SyncTimeoutMs from the newly
                // assigned constants.
                ApplySyncTimingParameters();

				await Models.CLSStartUserSessionAsync().ConfigureAwait(false);

				if (suggestUpgrade)
				{
					Respond("session:needsUpgrade", new
					{
						required = false,
						deviceVersion = AppVersion,
						latestVersion = versions.LatestApplicationVersionPlatformDependant,
					});
				}

				// Duplicate cleanup finishes before session:started is sent.
				await CleanDuplicates().ConfigureAwait(false);
				Respond("session:started", new { adUserCloudId = Models.CurrentADUserUuid });
			}
			catch (HttpRequestException reqEx)
			{
				AppAnalytics.TrackException(reqEx, "Http request error");
				Log.Error(string.Format("Login HttpRequestException: {0}", reqEx));
				ProcessLoginException(loginSteps);
			}
			catch (SerializationException sexc)
			{
				AppAnalytics.TrackException(sexc, "Serialization error");
				Log.Error(string.Format("Login SerializationException: {0}", sexc));
				ProcessLoginException(loginSteps);
			}
			catch (Exception unknownExc)
			{
				AppAnalytics.TrackException(unknownExc, "Initial sync error");
				Log.Error(string.Format("Initial sync unhandled exception: {0}", unknownExc));
				ProcessLoginException(loginSteps);
			}
		}

		/// <summary>
		/// Copies the single fetched timeout to the sites, groups, site-assignments and devices
		/// collections.
		/// </summary>
		private void ApplySyncTimingParameters()
        {
            Models.Sites.SyncTimeout = Models.SyncTimingConstants.SyncTimeoutMs;
            Models.Groups.SyncTimeout = Models.SyncTimingConstants.SyncTimeoutMs;
            Models.SiteAssignments.SyncTimeout = Models.SyncTimingConstants.SyncTimeoutMs;
            Models.Devices.SyncTimeout = Models.SyncTimingConstants.SyncTimeoutMs;
        }

		/// <summary>
		/// Within each group, devices that share a MacId are cut down to the one
		/// GetBestDuplicateDevice picks, and the others are deleted. For example, three devices
		/// with the same MacId in one group leave one and delete two, logging "Identified and fixed
		/// 2 duplicates".
		/// </summary>
		private async Task CleanDuplicates()
		{
			Log.Info("Looking for duplicate CLS devices...");

			int duplicateCount = 0;
			foreach (var group in Models.Groups)
			{
				IEnumerable<IGrouping<string, Device>> dupeGroups = (from d in Models.Devices where d.GroupCloudId == @group.CloudId group d by d.MacId into g where g.Count() > 1 select g);
				foreach (var dupeGroup in dupeGroups)
				{
					var devices = dupeGroup.ToList();
					Device bestDevice = GetBestDuplicateDevice(devices);

					//drop the rest
					var dupeDevices = devices.Where(d => d.CloudId != bestDevice.CloudId).ToList();

					foreach (var device in dupeDevices)
					{
						var deviceKey = device.CloudId;
						Log.Info("Deleting duplicate device " + deviceKey + " from " + group.CloudId + "...");
						await Models.Devices.DeleteAsync(deviceKey, false).ConfigureAwait(false);
						duplicateCount++;
					}
				}
			}

			// The "s" is added only when the count is above one, so a count of 0 or 1 logs
			// "duplicate".
			Log.Info(string.Format("Identified and fixed {0} duplicate{1}", duplicateCount, duplicateCount > 1 ? "s" : ""));
		}

		/// <summary>
		/// Each failure passed here reaches the UI as session:mobileAuthFail, with result code 0000
		/// and a localized message for the step.
		/// </summary>
		private void ProcessLoginException(LoginStep step)
		{
			var resultMessage = string.Empty;

			// Update the label to the user about the Sync failing
			switch (step)
			{
				case LoginStep.SyncToCloud:
					resultMessage = AppResources.CouldntSyncData;
					break;

				case LoginStep.GetCloudInfo:
					resultMessage = AppResources.CouldntGetCloudInfo;
					break;

				// Covers any LoginStep value outside the two named cases.
				default:
					resultMessage = AppResources.CouldntLogin;
					break;
			}

			Respond("session:mobileAuthFail", new { resultCode = "0000", resultMessage = resultMessage });
		}

		/// <summary>
		/// Clears web API authentication first, then the local session, and only then tells the UI
		/// the session has finished.
		/// </summary>
		public void LogOut()
		{
			Models.WebApi.LogOut();
			Models.CLSClearUserSession();
			Respond("session:finished");
		}

		/// <summary>
		/// Good and Limited connectivity both allow login. Any other state sends an error naming
		/// the current health, then a cancel response, and returns false.
		/// </summary>
		protected bool CheckCloudConnection()
		{
			if (App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.Good
					|| App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.Limited)
			{
				return true;
			}
			else
			{
				RespondWithError(string.Format("Current internet connection is {0}.  Please check and try again.", App.CloudHealthMonitor.CurrentHealth));
				Respond("session:loginCancel");
				return false;
			}
		}
	}
}
