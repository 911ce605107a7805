// Stand-in for the Android API (Android.Views.View), not Android: a view with its context and id.
using Android.Content;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }
    }
}
