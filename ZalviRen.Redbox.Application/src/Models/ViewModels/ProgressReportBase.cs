using System;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    /// <summary>
    /// A class which encapsulates the progress and final status
    /// of a running process.
    /// </summary>
    public class ProgressReportBase<T>
    {
        public readonly string Name;

        /// <summary>
        /// Percentage from 0 to 100, or -1 for an indeterminate report that is running; 100 means
        /// finished with any outcome.
        /// </summary>
        public int Progress { get; protected set; }

        /// <summary>
        /// The status of this process. Valid values are defined
        /// in the enum ProgressState.
        /// </summary>
        public ProgressState Status;

        /// <summary>
        /// Read-only alias of Status.
        /// </summary>
        public ProgressState State => Status;

        [JsonProperty("info")]
        public T Results { get; protected set; }

        /// <summary>
        /// A convenience method to indicate whether the process is complete.
        /// This status can indicate that the process was canceled,
        /// failed or completed successfully.
        /// </summary>
        public bool Completed => Progress == 100;

        /// <summary>
        /// Starts with an empty handler, so OnChange can be invoked with no subscribers without a
        /// null check.
        /// </summary>
        public event Action OnChange = () => { };

        public ProgressReportBase(string name)
        {
            Name = name;
        }

        public virtual void Start()
        {
            Progress = 0;
            Status = ProgressState.InProgress;
            Changed();
        }

        public void Finish(ProgressState finalStatus)
        {
            // Finishing without results clears any earlier Results to default(T).
            Finish(default(T), finalStatus);
        }

        public void Finish(T results, ProgressState finalStatus)
        {
            Progress = 100;
            Status = finalStatus;
            Results = results;
            Changed();
        }

        /// <summary>
        /// Sets the progress to a relative value based on the number
        /// of total units in a process. Primarily useful for
        /// calculating a percentage finished in a for or foreach loop.
        /// </summary>
        /// <param name="partsCompleted">The number of parts completed.</param>
        /// <param name="totalParts">The total number of parts.</param>
        public void SetProgress(int partsCompleted, int totalParts)
        {
            // Integer division rounds down: 2 of 3 parts gives 66. A totalParts of zero throws.
            SetProgress(100 * partsCompleted / totalParts);
        }

        /// <summary>
        /// Sets the progress as a percentage rather than in units.
        /// </summary>
        /// <param name="percent">The percentage of completion of the process.</param>
        public void SetProgress(int percent)
        {
            // Only the upper bound is clamped; a negative value passes through unchanged.
            if (percent > 100)
            {
                percent = 100;
            }
            Progress = percent;
            Changed();
        }

        /// <summary>
        /// Update the state of the report to canceled. When one or more processes
        /// in a collection of progress reports are canceled, it is good practice for
        /// all callers to call cancel. This lets any waiting method proceed on from
        /// the "finished" state.
        /// </summary>
        public void Cancel()
        {
            Status = ProgressState.Canceled;
            Progress = 100;
            Changed();
        }

        public void Skip()
        {
            Status = ProgressState.Skipped;
            Progress = 100;
            Changed();
        }

        /// <summary>
        /// Raise an update event, to discuss back what changed.
        /// </summary>
        public void Changed()
        {
            OnChange();
        }

        public bool NotApplicable => Status == ProgressState.NotApplicable;
    }
}
