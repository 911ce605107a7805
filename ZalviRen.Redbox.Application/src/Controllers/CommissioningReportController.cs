/*
 * Builds a commissioning report for one site and sends it to the front end as JSON. A SiteReport
 * loads its data from the shared Models, and it is handed two callbacks that route back into this
 * controller's RespondWithBehaviors and UpdateSettings. A load failure is tracked and logged but
 * not rethrown, so a "siteReport:completed" reply is sent on every path where the load itself is
 * what throws.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Messages;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class CommissioningReportController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<CommissioningReportController>();

        public CommissioningReportController(App app) : base(app) { }

        public async Task GetReport(string siteKey, bool share)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>() { { "siteKey", siteKey } });

            var reportData = new SiteReport(siteKey);
            try
            {
                // The lambdas pass SiteReport's arguments straight through, so the report can
                // reach controller methods without holding a reference to the controller.
                await reportData.LoadReportData(
                    Models,
                    (fGroupKey, fSendToFrontEnd) => RespondWithBehaviors(fGroupKey, fSendToFrontEnd),
                    (fdeviceKeys, fsendToFrontEnd) => UpdateSettings(fdeviceKeys, fsendToFrontEnd)
                ).ConfigureAwait(false);
            }
            catch (System.Exception ex) {
                AppAnalytics.TrackException(ex, "Failed to load report data", new Dictionary<string, string>() { { "siteKey", siteKey } });
                Log.Error("Unable to load data for site " + siteKey + ": " + ex.ToString());
            }
            // This runs even after a caught load failure, so the front end may receive a partially
            // filled report.
            var jsonString = JsonConvert.SerializeObject(reportData.GetDictionaryForExcel());
            Respond("siteReport:completed", new StringMessageBody(jsonString));
        }
    }
}
