// Stand-in for Microsoft.AppCenter.Crashes.ShouldAwaitUserConfirmationCallback of the App Center
// SDK (not served by NuGet for net10.0).
namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Decides whether crash reports wait for the user's confirmation.
    /// </summary>
    public delegate bool ShouldAwaitUserConfirmationCallback();
}
