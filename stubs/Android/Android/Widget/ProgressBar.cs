// Stand-in for the Android API (Android.Widget.ProgressBar), not Android: a progress view.
using Android.Content;

namespace Android.Widget
{
    public class ProgressBar : global::Android.Views.View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }
}
