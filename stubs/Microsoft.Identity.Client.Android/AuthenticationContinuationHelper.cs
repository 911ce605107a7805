// Stand-in for Microsoft.Identity.Client.AuthenticationContinuationHelper, the Android-only part of
// MSAL that the served net10.0 build of Microsoft.Identity.Client lacks.
using Android.App;
using Android.Content;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// On a phone, the activity result of MSAL's embedded sign-in page is handed here to finish an
    /// interactive sign-in. This machine has no embedded sign-in page, so no interactive sign-in
    /// is ever waiting for a result: every result is left alone and the user stays not signed in.
    /// </summary>
    public static class AuthenticationContinuationHelper
    {
        /// <summary>
        /// Hands an activity result to the interactive sign-in waiting for it; there is none here.
        /// </summary>
        public static void SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data)
        {
        }
    }
}
