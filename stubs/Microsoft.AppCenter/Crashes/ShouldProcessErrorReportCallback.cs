// Stand-in for Microsoft.AppCenter.Crashes.ShouldProcessErrorReportCallback of the App Center SDK
// (not served by NuGet for net10.0).
namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Decides whether a crash report is processed.
    /// </summary>
    public delegate bool ShouldProcessErrorReportCallback(ErrorReport report);
}
