using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZalviRen.Redbox.Application.Models.ViewModels.nConfig;
using ZalviRen.nLight.Ids;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    /// <summary>
    /// This class represents a collection of associated processes which
    /// will run concurrently. Progress data is tracked by individual
    /// ProgressReport objects.
    /// Changes to the progress data are propagated via an event framework.
    /// The name of each Report and its initial value is passed in via the constructor
    /// when all Reports are defined. Example reports for device provisioning might
    /// include "connecting", "identifying", and "setting". Usually these Report
    /// data are interdependent. Payloads can be attached to each Report through its
    /// name, and these are sent along with each Report payload.
    /// </summary>
    public class GenericProgressViewModel : IDisposable
    {
        /// <summary>
        /// Identifier passed through unchanged from the constructor; nothing in this class reads
        /// it.
        /// </summary>
        public readonly string Key;

        /// <summary>
        /// Route that App.GetInstance.Respond uses to publish this view model on each change.
        /// </summary>
        public readonly string Route;

        /// <summary>
        /// A dictionary of the actual progress reports corresponding to any
        /// relevant progress bars.
        /// Values can range from [0,100].
        /// </summary>
        public Dictionary<string, ProgressReportBase<object>> Reports = new Dictionary<string, ProgressReportBase<object>>();

        /// <summary>
        /// Each definition entry maps a report name to true for a percentage report, or false for
        /// an indeterminate one.
        /// </summary>
        [SuppressMessage("ReSharper", "VariableHidesOuterVariable", Justification = "The local parameter is a shadow copy of the readonly field")]
        [SuppressMessage("ReSharper", "ConvertToLambdaExpression")]
        public GenericProgressViewModel(Dictionary<string, bool> reportDefinition, string route, string key)
        {
            Route = route;
            Key = key;
            // A repeated key replaces the earlier report, but the handler on the replaced report
            // stays attached.
            foreach (var d in reportDefinition)
            {
                var progressKey = d.Key;
                if (d.Value)
                {
                    Reports[progressKey] = new ProgressReportBase<object>(progressKey);
                }
                else
                {
                    Reports[progressKey] = new IndeterminateProgressReport<object>(progressKey);
                }
                // Every report change is forwarded through Changed, so any single report update
                // republishes the whole view model on Route.
                Reports[progressKey].OnChange += () => { Changed(); };
            }
        }

        /// <summary>
        /// Enum keys become their ToString names, so string-based calls must use the same names to
        /// reach these reports.
        /// </summary>
        public GenericProgressViewModel(Dictionary<NConfigProgressKeys, bool> reportDefinition, string route, string key) : this(reportDefinition.ToDictionary(r => r.Key.ToString(),
            r => r.Value), route, key)
        {
        }

        /// <summary>
        /// Per-report completed and total unit counts, filled only by the enum overload of Start.
        /// </summary>
        private Dictionary<string, (int completedCount, int total)> _progressData = new Dictionary<string, (int completedCount, int total)>();

        public void Dispose()
        {
            foreach (var r in Reports)
            {
                var report = r.Value;
                // Reports already at 100 or marked NotApplicable keep their state; anything still
                // running or never started is closed as Failed on dispose.
                if (!report.Completed && !report.NotApplicable)
                {
                    report.Finish(ProgressState.Failed);
                }
            }
        }

        public void Changed()
        {
            App.GetInstance.Respond(Route, this);
        }

        public void Start(NConfigProgressKeys progressKey, int total = 0)
        {
            var key = progressKey.ToString();
            // The count is stored before Start so IncrementProgress has a total to divide by; a
            // total of zero leaves the bar unmoved.
            _progressData[key] = (0, total);
            Start(key);
        }

        public void Start(string key)
        {
            if (Reports.ContainsKey(key))
            {
                Reports[key].Start();
            }
        }

        /// <summary>
        /// countOfAllDevices and failedDeviceIds are used only when finalStatus is Failed; a null
        /// list is sent as empty.
        /// </summary>
        public void Finish(NConfigProgressKeys progressKey, ProgressState finalStatus, NConfigErrorKeys errorKey, int countOfAllDevices = 0,  List<DeviceId> failedDeviceIds = null)
        {
            var key = progressKey.ToString();
            if (!Reports.ContainsKey(key))
            {
                
                // Unknown keys are ignored quietly rather than throwing.
                return;
            }

            //Only look at errors that need to be displayed if the finalStatus is failed
            if (finalStatus == ProgressState.Failed)
            {
                var info = NConfigProgressErrors.CreateInfoObject(errorKey, failedDeviceIds, countOfAllDevices);

                Reports[key].Finish( info, finalStatus);
            }
            else
            {
                Reports[key].Finish(finalStatus);

            }
            
        }

        public void Finish(string key, ProgressState finalStatus)
        {
            if (Reports.ContainsKey(key))
            {
                Reports[key].Finish(finalStatus);
            }
        }

        public void IncrementProgress(NConfigProgressKeys progressKey)
        {
            var key = progressKey.ToString();

            // Reports started through the string overload, or with a total of zero or less, have
            // no count to advance, so the call does nothing.
            if (!Reports.ContainsKey(key) || !_progressData.ContainsKey(key) ||
                _progressData[key].total <= 0)
            {
                return;
            }
            // Example: total 4 and a third increment gives 3 of 4, which SetProgress turns into 75
            // percent.
            _progressData[key] = (_progressData[key].completedCount + 1, _progressData[key].total);
            //passes in the count and calls to percent
            Reports[key].SetProgress(_progressData[key].completedCount, _progressData[key].total);
            
        }

        /// <summary>
        /// Sets the progress of a given report.
        /// </summary>
        /// <param name="key">The unique id of the report.</param>
        /// <param name="completedCount">The number of units complete.</param>
        /// <param name="total">The total number of units to complete in this report.</param>
        public void SetProgress(string key, int completedCount, int total)
        {
            // Unknown keys are ignored; a total of zero throws a DivideByZeroException inside the
            // report.
            if (Reports.ContainsKey(key))
            {
                Reports[key].SetProgress(completedCount, total);
            }
        }

        /// <summary>
        /// Cancels the report with the given key. Useful when, for
        /// example, one process fails completely and the rest no longer
        /// make sense to continue.
        /// </summary>
        public void Cancel(string key)
        {
            // Cancel and Skip both set progress to 100, so Dispose treats those reports as
            // completed.
            if (Reports.ContainsKey(key))
            {
                Reports[key].Cancel();
            }
        }

        public void Skip(string key)
        {
            if (Reports.ContainsKey(key))
            {
                Reports[key].Skip();
            }
        }
    }
}
