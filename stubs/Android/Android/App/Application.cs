// Stand-in for the Android API (Android.App.Application), not Android: holds the application context.
namespace Android.App
{
    public class Application
    {
        private static global::Android.Content.Context _context;
        private static readonly object _lock = new object();

        /// <summary>
        /// The application context; made on first use unless the host sets one (e.g. with its own data folder)
        /// before the activity is created.
        /// </summary>
        public static global::Android.Content.Context Context
        {
            get
            {
                lock (_lock)
                {
                    return _context ?? (_context = new global::Android.Content.Context());
                }
            }
            set
            {
                lock (_lock)
                {
                    _context = value;
                }
            }
        }
    }
}
