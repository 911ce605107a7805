/*
 * A progress report whose Start sets Progress to -1 rather than 0, marking it in progress without
 * a percentage.
 */
namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    public class IndeterminateProgressReport<T> : ProgressReportBase<T>
    {
        public const int IndeterminateValue = -1;

        public IndeterminateProgressReport(string name) : base(name)
        {
        }

        public override void Start()
        {
            Progress = IndeterminateValue;
            Status = ProgressState.InProgress;
            Changed();
        }
    }
}
