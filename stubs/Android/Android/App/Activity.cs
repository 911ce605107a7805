// Stand-in for the Android API (Android.App.Activity), not Android: an activity whose life cycle the host drives
// (PerformCreate, PerformResume, ...) on the main looper's thread, as Android does on the UI thread. Views are made
// on first lookup, so no layout file is needed.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        private readonly Dictionary<int, View> _views = new Dictionary<int, View>();

        /// <summary>
        /// An activity of the application that Application.Context describes.
        /// </summary>
        public Activity() : base(Application.Context)
        {
        }

        /// <summary>
        /// The layout set by SetContentView.
        /// </summary>
        public int ContentViewId { get; private set; }

        public bool IsFinishing { get; private set; }

        #region Life cycle (overridden by the application)

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>
        /// By default the back button finishes the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        protected virtual void OnActivityResult(int requestCode, [global::Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [global::Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }

        #endregion

        #region Host side: what the Android framework does

        public void PerformCreate(Bundle savedInstanceState)
        {
            Looper.MainLooper.Run(() => OnCreate(savedInstanceState));
        }

        public void PerformResume()
        {
            Looper.MainLooper.Run(OnResume);
        }

        public void PerformPause()
        {
            Looper.MainLooper.Run(OnPause);
        }

        #endregion

        public void SetContentView(int layoutResID)
        {
            ContentViewId = layoutResID;
        }

        /// <summary>
        /// The view with this id; made (with this activity as its context) on the first lookup.
        /// </summary>
        public T FindViewById<T>(int id) where T : View
        {
            lock (_views)
            {
                if (!_views.TryGetValue(id, out var view))
                {
                    view = (View)Activator.CreateInstance(typeof(T), (Context)this);
                    view.Id = id;
                    _views.Add(id, view);
                }
                return (T)view;
            }
        }

        /// <summary>
        /// No other activity runs here: the intent is written to the console error stream and no result comes
        /// back.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Console.Error.WriteLine($"[Activity] StartActivityForResult {requestCode} {intent}");
        }

        /// <summary>
        /// The user answers at once: each permission is granted unless listed in DeniedPermissions. The answer
        /// reaches OnRequestPermissionsResult on the UI thread, after the current work there.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var results = permissions.Select(CheckSelfPermission).ToArray();
            new Handler(Looper.MainLooper).Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public void Finish()
        {
            IsFinishing = true;
            Console.Error.WriteLine($"[Activity] {GetType().Name} finished");
        }

        /// <summary>
        /// Runs <paramref name="action"/> at once on the UI thread, else posts it there.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
            }
            else
            {
                new Handler(Looper.MainLooper).Post(action);
            }
        }
    }
}
