/*
 * Fetches a compliance report PDF for one site from the web API and hands it to the app's share
 * action, reporting the result back through the controller's responses. CreateReport loads the
 * current user's profile, requests the report bytes, and turns any exception into a short
 * user-facing reason and a log entry. It then sends the export-ready response before either
 * sharing the file or responding with an error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Microsoft.WindowsAzure.MobileServices;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
    public class ReportController : BaseController
    {
        public ReportController(App app)
            :base(app)
        {
        }

        readonly static ILog Log = LogProvider.For<ReportController>();

        public async Task CreateReport(string siteKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "siteKey", siteKey } });

            byte[] fileAsBytes = null;
            string errorMsg = string.Empty;
            Exception exception = null;

            try
            {
                // The profile is fetched first because the report request takes it; if either
                // await throws, fileAsBytes stays null and the error branch at the end runs.
                var userProfile = await PreferencesHelper.GetUserProfile(Models.CurrentADUserUuid).ConfigureAwait(false);
                fileAsBytes = await Models.WebApi.GetComplianceReport(siteKey, userProfile).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                errorMsg = "Internet access unavailable.";
                exception = e;
            }
            catch (MobileServiceInvalidOperationException c)
            {
                errorMsg = "Service unavailable.";
                exception = c;
            }
            catch (Exception e)
            {
                errorMsg = "An unexpected error occured.";
                exception = e;
            }

            if (exception != null)
            {
                AppAnalytics.TrackException(exception, "Failed to load report data", new Dictionary<string, string>() { { "siteKey", siteKey } });
                Log.Error(string.Format("Unable to load data for site {0}: {1}", siteKey, exception));
            }

            // Sent on success and failure alike.
            Respond("sites:reportExportReady");

            if (fileAsBytes != null)
            {
                Site site = Models.Sites.ById(siteKey);
                var timestamp = DateTime.Now.ToString("yyyyMMddHHmm");
                // For a site named Main at 14:05 local time, the name reads
                // EMCompliance_Main_yyyyMMdd1405_.pdf.
                string filename = "EMCompliance_" + site.Name + "_" + timestamp + "_.pdf";

                App.ShareFileBinaryAction(fileAsBytes, filename
                        , (completionMessage) =>
                        {
                            // The share action's completion message goes back as an error
                            // response.
                            RespondWithError(completionMessage);
                        }
                    );
            }
            else
                RespondWithError("Failed to retrieve the report. " + errorMsg);
        }
    }
}
