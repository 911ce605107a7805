using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Logging;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Models
{
	/// <summary>
	/// Builds a site summary from per-group reports. LoadReportData must finish before either
	/// output method, which throw InvalidOperationException otherwise.
	/// </summary>
	public class SiteReport : IReport
	{
        private static readonly ILog Log = LogProvider.For<SiteReport>();

        private Site _site;
        private readonly string _Id;
        private bool _isLoaded;
        private int _totalGroups;
        private List<string> _siteReport;
        private int _totalCommissionedGroups;
        private List<GroupReport> _groupReportsData;
        private Dictionary<string, int> _devicesByModelName;

        public SiteReport(string siteKey)
        {
            _Id = siteKey;
        }

        /// <summary>
        /// Loads the report data for all the groups in the site. The GetBehaviors and GetDeviceSettings functions must
        /// only be provided during commissioning for an un-commissioned group. This is due to the only way to get the
        /// default device settings is to look at the behavior at the top of the hierarchy. Once a group has been
        /// commissioned, the commissioned device settings will be reported.
        /// </summary>
        /// <param name="models">models manager. Parameters being passed in has to be changed if reports need to be 
        /// decoupled from appGlobals</param>
        /// <param name="GetBehaviors">Func to get behaviors of the site</param>
        /// <param name="GetDeviceSettings">Func to get all device settings of specified device addresses</param>
        /// <returns>An awaitable task to load the report data. Represents the parent method of an asynchronous operation</returns>
        public async Task LoadReportData(ModelsManager models, Func<string, bool, List<Behavior>> GetBehaviors, Func<List<string>, bool, List<object>> GetDeviceSettings)
        {
            // The progress view model is disposed at the end of the using block. It is keyed by
            // the site id, so progress reports for different sites stay apart.
            using (var vm = new GenericProgressViewModel(new Dictionary<string, bool>() { { "groupProgression", true } }, "siteReport:groupProgress", _Id))
            {
                vm.Start("groupProgression");

                // Reset runs first so that reloading the same instance starts from zero counts and
                // empty lists instead of adding to a previous load.
                ResetFields();

                _site = models.Sites.ById(_Id);

                List<Group> groups = new List<Group>();

                // Groups are sorted by name, so report sections and progress steps come out in a
                // stable order.
                groups = models.Groups.Where(g => g.SiteCloudId == _Id).OrderBy(g => g.Name).ToList();

                int groupsCount = groups.Count;
                // The index is carried along only to drive the progress fraction, e.g. index 2 of
                // 5 groups reports 3/5.
                foreach (var groupAndIndex in groups.Select((Group, Index) => new { Group, Index }))
                {
                    GroupReport grpReport = new GroupReport(groupAndIndex.Group);

                    // A group that throws while loading is logged and left out of
                    // _groupReportsData, and the loop carries on with the next group.
                    try
                    {
                        await grpReport.LoadReportData(models, GetBehaviors, GetDeviceSettings).ConfigureAwait(false);
                        _groupReportsData.Add(grpReport);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Unable to load data for group {groupAndIndex.Group.Name}: {e.ToString()}");
                    }

                    // Counting sits outside the try, so a group whose load threw still adds to the
                    // total. Its commissioned flag and device counts are still read from the
                    // partly loaded report.
                    _totalGroups++;
                    
                    if (grpReport.GroupIsCommissioned)
                    {
                        _totalCommissionedGroups++;
                    }

                    // Update device count by model name
                    foreach (var device in grpReport.DevicesByModelName)
                    {
                        // Get the Model Name and device count in the group
                        string modelName = device.Key;
                        // Counts for the same model are summed across groups. For example, 4 of a
                        // model in one group and 6 in another give 10.
                        int deviceCount = device.Value;

                        // Get if key exists in dictionary _devicesByModelName for updating device count
                        _devicesByModelName.TryGetValue(modelName, out var value);

                        // Add count of the devices in the group to row's total device count
                        _devicesByModelName[modelName] = value + deviceCount;
                    }

                    vm.SetProgress("groupProgression", groupAndIndex.Index + 1, groupsCount);
                }

                vm.Finish("groupProgression", ProgressState.Succeeded);
            }
            // This is set outside the using block and only after every group has been processed.
            // If the site lookup or group query throws, it stays false.
            _isLoaded = true;
        }

        /// <summary>
        /// Returns the site report as a string, where the row values are delimited by commas in a singular string.
        /// This does not contain new line characters.
        /// </summary>
        /// <returns>A string containing all data for site report.</returns>
        public string GetCsvString()
        {
            // _siteReport is filled here, not during load, so this guard keeps site fields from
            // being read before _site is set.
            if (!_isLoaded)
            {
                throw new InvalidOperationException("LoadReportData() has to successfully run before GetCsvString() can be called");
            }

            _siteReport = new List<string>();

            // Add site info
            _siteReport.Add($"Site Name:,{_site.Name}");
            _siteReport.Add($"Address:,{_site.Address}");
            _siteReport.Add($"Report Date:,{DateTime.Today.ToString("yyyy-MM-dd")}");

            // Add group summary info
            _siteReport.Add("Group Summary");
            _siteReport.Add($"Groups Completed,{_totalCommissionedGroups}");
            // Incomplete groups are derived as total minus commissioned. For example, 12 groups
            // with 9 commissioned gives 3.
            _siteReport.Add($"Group Started (incomplete),{_totalGroups - _totalCommissionedGroups}");

            // Add device summary headers
            _siteReport.Add("Device Summary");

            // Add device count for each model name
            foreach (var device in _devicesByModelName)
            {
                // Get the Model Name and device count
                string modelName = device.Key;
                int deviceCount = device.Value;

                _siteReport.Add($"{modelName},{deviceCount}");
            }
            
            if (_groupReportsData.Any())
            {
                foreach(GroupReport group in _groupReportsData)
                {
                    _siteReport.AddRange(group.GetCsvString());
                }
            }

            // Rows are joined with the platform newline. Values inside a row are joined with bare
            // commas and no quoting.
            return string.Join(Environment.NewLine, _siteReport);
        }

        /// <summary>
        /// Return the populated but not formatted excel file dictionary.
        /// </summary>
        public Dictionary<string, object> GetDictionaryForExcel()
        {
            if (!_isLoaded)
            {
                throw new InvalidOperationException("LoadReportData() has to successfully run before GetDictionaryForExcel() can be called");
            }

            // Unlike the CSV, the address here is the full street, city, state and zip. The date
            // uses the current culture's short format rather than yyyy-MM-dd.
            var excelDic = new Dictionary<string, object>
            {
                { "siteName", _site.Name },
                { "siteAddress", $"{_site.Address}, {_site.City}, {_site.State} {_site.ZipCode}" },
                { "reportDate", DateTime.Today.ToString("d") }
            };

            // If any group fails to convert, the whole groupReports entry falls back to an empty
            // list, so the key is always present.
            try
            {
                List<Dictionary<string, object>> groupReports = new List<Dictionary<string, object>>();

                foreach (GroupReport grpReport in _groupReportsData)
                {
                    groupReports.Add(grpReport.GetDictionaryForExcel());
                }

                excelDic.Add("groupReports", groupReports);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to format group data: {ex.ToString()}");
                excelDic.Add("groupReports", new List<Dictionary<string, object>>());
            }
            
            return excelDic;
        }

        /// <summary>
        /// Clears every accumulator, including _isLoaded, so output calls are blocked until the new
        /// load completes.
        /// </summary>
        private void ResetFields()
        {
            _site = null;
            _totalGroups = 0;
            _isLoaded = false;
            _totalCommissionedGroups = 0;
            _siteReport = new List<string>();
            _groupReportsData = new List<GroupReport>();
            _devicesByModelName = new Dictionary<string, int>();
        }
    }
}
