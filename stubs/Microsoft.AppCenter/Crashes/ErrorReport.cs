// Stand-in for Microsoft.AppCenter.Crashes.ErrorReport of the App Center SDK (not served by NuGet
// for net10.0).
namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// A crash report from an earlier run, as handed to ShouldProcessErrorReport. This stand-in
    /// keeps no crash reports, so none is ever made.
    /// </summary>
    public class ErrorReport
    {
    }
}
