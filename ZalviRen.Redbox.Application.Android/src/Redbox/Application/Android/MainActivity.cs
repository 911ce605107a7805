/*
 * Starts the app's hybrid interface and connects it to native Android services. OnCreate checks
 * for Bluetooth, Bluetooth Low Energy and location, then for runtime permissions, and only calls
 * Init once both checks pass; if permissions are missing, Init runs later from
 * OnRequestPermissionsResult after all of them are granted. Init sets up logging, crash reporting
 * and the SQLite database file, loads the bundled index.html into a WebView, and builds App with
 * callbacks for firmware file storage, sharing, alerts, store links and diagnostics.
 * HybridWebViewClient sends every URL the page opens either to another activity or to
 * App.ProcessAsync, and the lifecycle overrides pause and resume BLE scans.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Webkit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Android.Content.PM;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.Android.BluetoothLE;
using Android.Support.V4.Content;
using ZalviRen.Redbox.Application.Android.Helper;
using ZalviRen.Brarito.Application.Shared;
using ZalviRen.Redbox.Application.Exceptions;
using Java.IO;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Identity.Client;
using Serilog;
using Task = System.Threading.Tasks.Task;

using ZalviRen.Foundation;
using File = System.IO.File;
using Uri = Android.Net.Uri;
using Application = Android.App.Application;
using ApplicationInfo = ZalviRen.Foundation.Android.ApplicationInfo;
using Environment = System.Environment;
using ProgressBar = Android.Widget.ProgressBar;
using StringComparison = System.StringComparison;
using Activity = Android.App.Activity;

namespace ZalviRen.Redbox.Application.Android
{
    /// <summary>
    /// Because orientation and screen-size changes are declared here, Android does not recreate the
    /// activity on rotation, so the WebView and App built in Init stay alive.
    /// </summary>
    [Activity(MainLauncher = true, Theme="@android:style/Theme.NoTitleBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Stays null until Init runs, which is why the back-button and lifecycle handlers use
        /// null-conditional access.
        /// </summary>
        internal App App { get; set; }
        /// <summary>
        /// Set in OnCreate before any check runs, so it points to the latest activity even when
        /// Init has not run yet.
        /// </summary>
        internal static MainActivity GetInstance { get; set; }
        /// <summary>
        /// Request code for the system Bluetooth-enable prompt; OnActivityResult compares against
        /// it to spot a refusal.
        /// </summary>
        private const int RequestCodeBt = 15;
        /// <summary>
        /// A result that arrives with this code makes OnActivityResult delete the log attachment
        /// files.
        /// </summary>
        private const int RequestCodeSaveExportLauncher = 22;
        /// <summary>
        /// Created in Init before logging is set up, because the in-memory sink writes into it; it
        /// is then handed to App.LogMessages.
        /// </summary>
        public ConcurrentQueue<string> logQueue;
        private string LogDirectoryPath { get; set; }
        /// <summary>
        /// Root folder for the firmware cache. The file callbacks add a per-type subfolder and a
        /// file name to it.
        /// </summary>
        private string FirmwareDirectoryPath { get; set; }
        /// <summary>
        /// FirmwareFilesSaved uses this so suffix matching ignores case.
        /// </summary>
        const StringComparison _stringComparisonOption = StringComparison.OrdinalIgnoreCase;
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Configure invoker.
            InvokeHelper.Invoker = action => new Handler(Looper.MainLooper).Post(action);

            // Configure self.
            GetInstance = this;

            // The permission check only runs if the device checks pass. When it has to request
            // permissions it returns false and Init is left to OnRequestPermissionsResult, so a
            // failed check never reaches Init from here.
            if ( !ValidateDeviceCapabilities() || !ValidatePermissions() )
            {
                return;
            }

            Init();
        }

        private void Init()
        {
            // Get the write-able directory for saving firmware in
            var sharedLocation = global::Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;
            FirmwareDirectoryPath = Path.Combine(sharedLocation, "ClairityFirmwareFiles");
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on each start.
            Directory.CreateDirectory(FirmwareDirectoryPath);
            
            // Must come before ConfigureLogging, because both logger setups pass this queue to the
            // in-memory sink.
            logQueue = new ConcurrentQueue<string>();
            ConfigureLogging(LogDirectoryPath);

            AppCenter.Start(Configuration.AppCenterAndroidAppSecret, typeof(Analytics), typeof(Crashes));
            // Every crash report is processed and none waits for user confirmation, so reports are
            // sent without a prompt.
            Crashes.ShouldProcessErrorReport = _ => true;
            Crashes.ShouldAwaitUserConfirmation = () => false;

            // The SQLite native provider has to be initialised before any database access.
            SQLitePCL.Batteries.Init();

            // Makes the configured name absolute inside MyDocuments; for example "x.db" becomes
            // "<documents>/x.db". If Init runs again, Path.Combine returns the already absolute
            // second argument unchanged.
            Configuration.CloudSettings.DatabaseFilename = Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments ), Configuration.CloudSettings.DatabaseFilename );

            if ( !File.Exists( Configuration.CloudSettings.DatabaseFilename ) )
            {
                // Creates an empty file so the database file is sure to exist, and Dispose
                // releases the handle right away.
                File.Create( Configuration.CloudSettings.DatabaseFilename ).Dispose();
            }

            // Removes the default listeners so Trace output goes only to the listeners added here
            // and, after App exists, to WebViewTraceListener.
            Trace.Listeners.Clear();
            Trace.Listeners.Add( new ApplicationEventListener() );
                        
            // Can be built before App exists because it reads App through the activity each time
            // it needs it.
            var webViewClient = new HybridWebViewClient( this );            

            SetContentView( Resource.Layout.main );
            var androidWebView = FindViewById<WebView>( Resource.Id.webView1 );
            androidWebView.Settings.JavaScriptEnabled = true;
            androidWebView.Settings.DomStorageEnabled = true;
            androidWebView.Settings.AllowFileAccessFromFileURLs = true;
            // Clearing the cache and turning off caching makes the bundled page load fresh on
            // every start.
            androidWebView.ClearCache(true);
            androidWebView.Settings.LoadWithOverviewMode = true;
            androidWebView.Settings.UseWideViewPort = true;
            androidWebView.Settings.CacheMode = CacheModes.NoCache;
            androidWebView.Settings.SetSupportZoom(false);
            androidWebView.Settings.BuiltInZoomControls = false;
            androidWebView.SetWebChromeClient(new WebChromeClient());
            androidWebView.SetWebViewClient( webViewClient );

            // Configuration.UseFakeBLE selects the mock adapter in place of the real Android BLE
            // adapter.
            App = new App( new ApplicationInfo(), 
                new Configuration(), 
                new Foundation.Android.WebView.AndroidWebView( androidWebView, this ), 
                Configuration.UseFakeBLE
                    ? (IBleAdapter)new Foundation.BluetoothLE.MockBleAdapter()
                    : new AndroidBleAdapter() );
            // Shares the queue that the logging sinks fill, so App can read the recent log lines.
            App.LogMessages = logQueue;            
            
            //retain a reference for access from render classes
            Redbox.Application.App.ViewController = this;
            // Passes the six file callbacks defined below; all of them resolve paths under
            // FirmwareDirectoryPath.
            App.Models.FirmwareCache.SetupCache( WriteTextToFile, ReadTextFromFile, FirmwareFileSave, FirmwareFileRead, FirmwareFilesDelete, FirmwareFilesSaved );
            App.GoToAppStore += ( string url ) =>
            {
                // Opens the given URL with ACTION_VIEW, which lets the system pick a handler such
                // as a browser or store app.
                StartActivity(new Intent(Intent.ActionView, Uri.Parse(url)));
            };

            App.SaveDiagnosticsToFile += SaveDiagnosticsToFile;            
            // Sends the log files as mail attachments; OnActivityResult deletes attachment files
            // when a result comes back with RequestCodeSaveExportLauncher.
            App.SendMail += () => LogHelper.SendLogFileAttachments( this, null );
            // Errors the web page reports are tracked as errors, together with their stack trace.
            App.WebViewError += ( message, stackTrace, extraData ) =>
            {
                AppAnalytics.TrackException( new JavascriptException( message, stackTrace ), "Javascript error", extraData );
            };
            App.ShareAction += Share;
            App.ShareFileBinaryAction += ShareFileBinary;
            App.DisplayNativeAlertAction += DisplayAlert;
            // Added only now, because the listener needs the App instance.
            Trace.Listeners.Add( new WebViewTraceListener( App ) );
            
            // Loaded last so that App and all its handlers are in place before the page sends its
            // first request.
            androidWebView.LoadUrl( "file:///android_asset/index.html" );
        }        


        /// <summary>
        /// Returns false and shows an alert when there is no Bluetooth adapter or no BLE feature.
        /// When Bluetooth is off it starts the enable prompt and carries on; a refusal is handled
        /// in OnActivityResult. When location is off it only offers to open the settings and still
        /// returns true. A SettingNotFoundException from the location check also returns false.
        /// </summary>
        private bool ValidateDeviceCapabilities()
        {
            var bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

            if ( bluetoothAdapter == null )
            {
                DisplayAlert( "Bluetooth Not Supported",
                    "This application requires a device that supports Bluetooth. The device you are using does not support Bluetooth." );

                return false;
            }

            if ( !PackageManager.HasSystemFeature( "android.hardware.bluetooth_le" ) )
            {
                DisplayAlert( "Bluetooth Low Energy Not Supported",
                    "This application requires a device that supports Bluetooth Low Energy. The device you are using does not support Bluetooth Low Energy." );

                return false;
            }

            if ( !bluetoothAdapter.IsEnabled )
            {
                var enableBluetoothIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult( enableBluetoothIntent, RequestCodeBt );
            }

            try
            {
                // The dialog does not block, so the method goes on to return true while the dialog
                // is still showing.
                if (!this.IsLocationEnabled())
                {
                    new AlertDialog.Builder(this)
                        .SetTitle("Location services are turned off")
                        .SetMessage(
                            "This application is using Bluetooth Low Energy and requires location services. If location services are turned off, you will not be able to scan for nearby devices. Would you like to enable location services?")
                        .SetPositiveButton("Yes", (senderAlert, eventArgs) =>
                        {
                            // "Yes" opens the system location settings; "No" just closes the
                            // dialog.
                            var intent = new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings);
                            StartActivity(intent);
                        })
                        .SetNegativeButton("No", (senderAlert, eventArgs) => { })
                        .Show();
                }
            }
            catch (global::Android.Provider.Settings.SettingNotFoundException )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On API 28 and later this asks LocationManager directly. Earlier versions read
        /// Settings.Secure.LocationMode, where 0 means off and is also the default when the value
        /// cannot be read.
        /// </summary>
        private bool IsLocationEnabled()
        {
            if ( (int)Build.VERSION.SdkInt >= 28 )
            {
                var locationManager = (global::Android.Locations.LocationManager)GetSystemService( LocationService );
                return locationManager != null && locationManager.IsLocationEnabled;
            }

            return global::Android.Provider.Settings.Secure.GetInt( global::Android.App.Application.Context.ContentResolver, global::Android.Provider.Settings.Secure.LocationMode, 0 ) != 0;
        }


        /// <summary>
        /// Below API 23 permissions are granted at install, so this returns true. Otherwise it
        /// collects fine location, external storage write and phone state permissions that are not
        /// yet granted, requests them with code 1, and returns false so that OnCreate does not run
        /// Init.
        /// </summary>
        private bool ValidatePermissions()
        {

            if ( (int)Build.VERSION.SdkInt >= 23 )
            {
                // only ask for these permissions on run time when VERSION code is >=23
                var permissions = new List<string>
                    {global::Android.Manifest.Permission.AccessFineLocation, global::Android.Manifest.Permission.WriteExternalStorage, global::Android.Manifest.Permission.ReadPhoneState};

                var permissionsToRequest = new List<string>();

                string permission;
                foreach (var item in permissions)
                {
                    permission = item;

                    if ( CheckSelfPermission( permission ) != Permission.Granted )
                    {
                        permissionsToRequest.Add( permission );
                    }
                }

                if ( permissionsToRequest.Count > 0 )
                {
                    RequestPermissions( permissionsToRequest.ToArray(), 1 );
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Handles only request code 1. At the first denied permission it shows one alert whose Ok
        /// button calls Finish, then returns without running Init. Init runs only if nothing in the
        /// result was denied.
        /// </summary>
        public override void OnRequestPermissionsResult( int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults )
        {
            if ( requestCode == 1 )
            {
                string alertTitle;
                string alertMessage;

                for ( int i = 0; i < permissions.Count(); i++ )
                {
                    if ( grantResults[i] == Permission.Denied )
                    {
                        // Matching is done on the lower-cased permission name. For example
                        // "android.permission.access_fine_location" contains "location" and
                        // "android.permission.read_phone_state" contains "phone"; any other name,
                        // such as the storage permission, gets the storage message.
                        var permission = permissions[i].ToLower();
                        alertTitle = "Permission Denied";
                        alertMessage = string.Empty;

                        if ( permission.Contains( "location" ) )
                        {
                            alertTitle = $"BLE {alertTitle}";
                            alertMessage = "Since Location access has not been granted, this app will not be able to discover light fixtures.";
                        }
                        else if ( permission.Contains( "phone" ) )
                        {
                            alertTitle = $"Phone State {alertTitle}";
                            alertMessage = "Since Phone State access has not been granted, this app will not be able to synchronize.";
                        }
                        else
                        {
                            alertTitle = $"Storage {alertTitle}";
                            alertMessage = "Since Storage access has not been granted, this app will not be able to generate reports.";
                        }

                        new AlertDialog.Builder( this ).SetTitle( alertTitle ).SetMessage( alertMessage )
                            .SetNeutralButton( "Ok", ( EventHandler<DialogClickEventArgs> )( ( s, o ) =>
                            {
                                Finish();
                            } ) ).Show();


                        return;
                    }
                }

                Init();
            }
        }
        /// <summary>
        /// A canceled Bluetooth-enable prompt shows an alert that ends the activity. Other results
        /// with data go to the identity library's continuation helper, which completes interactive
        /// sign-in. After that, only the export request code leads to deleting the attachment
        /// files.
        /// </summary>
        protected override void OnActivityResult( int requestCode, [GeneratedEnum] Result resultCode, Intent data )
        {
            base.OnActivityResult( requestCode, resultCode, data );

            if ( resultCode == Result.Canceled && requestCode == RequestCodeBt )
            {
                new AlertDialog.Builder( this ).SetTitle( "Bluetooth must be enabled" ).SetMessage( "This application requires Bluetooth. Bluetooth must be enabed to use this appplication." )
                    .SetNeutralButton( "Ok", ( EventHandler<DialogClickEventArgs> )( ( s, o ) =>
                    {
                        Finish();
                    } ) ).Show();

                return;
            }

            // Results without data stop here, so neither the sign-in continuation nor the
            // attachment cleanup runs for them.
            if ( data == null )
            {
                return;
            }

            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs( requestCode, resultCode, data );

            if ( requestCode != RequestCodeSaveExportLauncher )
            {
                return;
            }

            Helper.LogHelper.DeleteAttachmentFiles();
        }

        /// <summary>
        /// Shows a one-button dialog whose Ok only dismisses it. It serves both the startup
        /// capability errors and App.DisplayNativeAlertAction.
        /// </summary>
        private void DisplayAlert(string title, string message)
        {
            new AlertDialog.Builder(this).SetTitle(title).SetMessage(message)
                .SetNeutralButton("Ok", (s, o ) =>
                {
                }).Show();
        }
        /// <summary>
        /// Writes the CSV text to MyDocuments and shares it as text/plain through the file
        /// provider. onCompletion gets an empty string on success or the exception message if the
        /// write or the UI step fails.
        /// </summary>
        [Obsolete]
        private void ShareCsvFile(string csvString, string fileName, Action<string> onCompletion)
        {
            var documents = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments );
            var fullFilePath = Path.Combine(documents, fileName);

            using (var streamWriter = File.CreateText(fullFilePath))
            {
                try
                {
                    streamWriter.Write(csvString);
                    streamWriter.Close();

                    RunOnUiThread(() =>
                    {
                        var file = new Java.IO.File(fullFilePath);
                        var contentUri = FileProvider.GetUriForFile(this,
                            PackageName + ".fileprovider",
                            file);

                        var shareIntent = new Intent(Intent.ActionSend);
                        shareIntent.SetType("text/plain");

                        shareIntent.PutExtra(Intent.ExtraStream, contentUri);
                        StartActivity(Intent.CreateChooser(shareIntent, "Share Report"));
                        onCompletion("");
                    });
                }
                catch (System.Exception ex)
                {
                    onCompletion(ex.Message);
                }
            }
        }
        /// <summary>
        /// Decodes the page's base64 payload. Invalid input reports the exception message through
        /// onFailure and stops before any file is touched.
        /// </summary>
        private void Share(string base64String, string fileName, Action<string> onFailure)
        {

            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String( base64String );
            }
            catch (System.Exception ex)
            {
                onFailure( ex.Message );
                return;
            }

            ShareFileBinary( bytes, fileName, onFailure );
        }

        /// <summary>
        /// First deletes every PDF in MyDocuments; a failed deletion is logged and tracked, and the
        /// loop moves on. It then writes the bytes to MyDocuments/fileName and offers them in a
        /// share chooser through the file provider. onFailure is called only when an exception is
        /// caught, never on success.
        /// </summary>
        private void ShareFileBinary(byte[] bytes, string fileName, Action<string> onFailure)
        {
            var documents = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments );
            var pdfFiles = Directory.EnumerateFiles(documents, "*.pdf");

            // Remove all existing PDFs, we don't want to save them on the phone.
            foreach (var item in pdfFiles)
            {
                try
                {
                    System.IO.File.Delete(item);
                    Log.Information($"Old PDF file deleted: {item}");
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to delete local file", new Dictionary<string, string> { { "fileName", item } }, nameof(ShareFileBinary));
                    Log.Error($"Failed to delete file {item}: {ex}");
                }
            }

            var fullFilePath = Path.Combine(documents, fileName);
            var file = new Java.IO.File(fullFilePath);

            // The using block disposes the stream even if Write throws; the catch passes the
            // message back to the page.
            using (var streamWriter = new FileOutputStream(file))
            {
                try
                {
                    streamWriter.Write(bytes);
                    streamWriter.Flush();
                    streamWriter.Close();

                    RunOnUiThread(() =>
                    {
                        // The authority is the package name plus ".fileprovider", so it must match
                        // the provider the app declares.
                        var contentUri = FileProvider.GetUriForFile(this,
                            PackageName + ".fileprovider",
                            file);

                        var shareIntent = new Intent(Intent.ActionSend);
                        // The MIME type follows the file extension, and falls back to the
                        // spreadsheet MIME type when the extension is not known.
                        var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant());
                        // For example "Report.PDF" becomes "pdf" and maps to application/pdf,
                        // while an extension the map does not know falls back to the spreadsheet
                        // type.
                        shareIntent.SetType(mimeType ?? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

                        shareIntent.PutExtra(Intent.ExtraStream, contentUri);
                        StartActivity(Intent.CreateChooser(shareIntent, "Share Report"));
                    });
                }
                catch (System.Exception ex)
                {
                    onFailure(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes text to FirmwareDirectoryPath/Type/Filename, creating the type folder if needed
        /// and replacing any existing file. It returns true only when the write completes; any
        /// exception is tracked and logged, and false is returned.
        /// </summary>
        private bool WriteTextToFile((string Type, string Filename, string Contents) fileParams)
        {
            bool success = false;
            var directoryInfo = Path.Combine(this.FirmwareDirectoryPath, fileParams.Type);
            var path = Path.Combine(directoryInfo, fileParams.Filename);
            try
            {
                Directory.CreateDirectory(directoryInfo);
                System.IO.File.WriteAllText(path, fileParams.Contents);
                success = true;
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to save file locally", new Dictionary<string, string> { { "fileName", fileParams.Filename } }, nameof(WriteTextToFile));
                Log.Error($"Failed to save file {fileParams.Filename}: {ex}");
            }
            return success;
        }

        /// <summary>
        /// Returns an empty string both when the file does not exist and when reading fails, so the
        /// caller cannot tell those cases apart from an empty file.
        /// </summary>
        private string ReadTextFromFile((string Type, string Filename) fileParams)
        {
            var fileContents = string.Empty;
            var path = Path.Combine(this.FirmwareDirectoryPath, fileParams.Type, fileParams.Filename);
            try
            {
                if (System.IO.File.Exists(path))
                {
                    fileContents = System.IO.File.ReadAllText(path);
                }
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to read local file", new Dictionary<string, string> { { "fileName", fileParams.Filename } }, nameof(ReadTextFromFile));
                Log.Error($"Failed to read file {fileParams.Filename}: {ex}");
            }
            return fileContents;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so a saved firmware file always replaces the
        /// previous bytes. It returns false after tracking and logging any failure.
        /// </summary>
        private bool FirmwareFileSave((string Type, string Filename, byte[] Data) fileParams)
        {
            bool success = false;
            var directoryInfo = Path.Combine(this.FirmwareDirectoryPath, fileParams.Type);
            var path = Path.Combine(directoryInfo, fileParams.Filename);
            try
            {
                Directory.CreateDirectory(directoryInfo);
                using (var writer = new FileStream(path, FileMode.Create))
                {
                    writer.Write(fileParams.Data, 0, fileParams.Data.Length);
                    writer.Close();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to save firmware file locally", new Dictionary<string, string> { { "fileName", fileParams.Filename } }, nameof(FirmwareFileSave));
                Log.Error($"Failed to save firmware file {fileParams.Filename}: {ex}");
            }
            return success;
        }

        /// <summary>
        /// A missing file makes ReadAllBytes throw. That exception is tracked and logged, and the
        /// empty array is returned, so callers should treat zero length as "not available".
        /// </summary>
        private byte[] FirmwareFileRead((string Type, string Filename) fileParams)
        {
            var fileData = new byte[0];
            var path = Path.Combine(this.FirmwareDirectoryPath, fileParams.Type, fileParams.Filename);
            try
            {
                fileData = System.IO.File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to read local firmware file", new Dictionary<string, string> { { "fileName", fileParams.Filename } }, nameof(FirmwareFileRead));
                Log.Error($"Failed to read firmware file {fileParams.Filename}: {ex}");
            }
            return fileData;
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so missing names still count as deleted.
        /// The result keeps the input order and repeats a name that is listed twice; names whose
        /// deletion throws are left out.
        /// </summary>
        private List<string> FirmwareFilesDelete((string Type, List<string> Filenames) fileParams)
        {
            // Return the Filenames that we were able to delete (even if they don't existing at the time of this call).
            var returnFiles = new List<string>();
            string path;
            foreach (var filename in fileParams.Filenames)
            {
                path = Path.Combine(this.FirmwareDirectoryPath, fileParams.Type, filename);
                try
                {
                    System.IO.File.Delete(path);
                    returnFiles.Add(filename);
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Failed to delete local firmware file", new Dictionary<string, string> { { "fileName", filename } }, nameof(FirmwareFilesDelete));
                    Log.Error($"Failed to delete firmware file {filename}: {ex}");
                }
            }
            return returnFiles;
        }

        private List<string> FirmwareFilesSaved(string subdirectory)
        {
            var filePaths = new List<string>();
            // A file is listed when its name ends with one of these suffixes, ignoring case. For
            // example "APP.BIN" matches ".bin", while "notes.txt" is skipped.
            var typicalFileFormats = new List<string> { "bl.encrypted", ".bin", "wrcFirmwareData.json", ".gbl", ".md" };
            var directoryInfo = Path.Combine(this.FirmwareDirectoryPath, subdirectory);
            try
            {
                // Creating the folder first means GetFiles does not throw on the first use of a
                // subfolder. GetFiles lists only the top level, without subfolders.
                Directory.CreateDirectory(directoryInfo);
                var files = Directory.GetFiles(directoryInfo);
                foreach (var file in files)
                {
                    foreach (var format in typicalFileFormats)
                    {
                        if (file.EndsWith(format, _stringComparisonOption))
                        {
                            filePaths.Add(Path.GetFileName(file));
                            // The break stops a file from being added twice when it matches more
                            // than one suffix.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to list local firmware folder");
                // On failure the names gathered so far are still returned, which may be an empty
                // list.
                Log.Error($"Failed to list firmware files in {directoryInfo}: {ex}");
            }
            return filePaths;
        }

        /// <summary>
        /// base is not called, so the back button never closes the activity by default; the page
        /// receives "navigation:hardwareBack" and decides what to do. Before Init runs, App is null
        /// and the press is ignored.
        /// </summary>
        public override void OnBackPressed()
        {
            App?.Respond( "navigation:hardwareBack", null );
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Scans are paused while the app is in the background and resumed in OnResume; both
            // are skipped until App and its Ble object exist.
            Log.Information( "App is Backgrounded" );
            if ( App?.Ble != null )
            {
                App.Ble.PauseScans();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            Log.Information( "App is Activated" );
            if ( App?.Ble != null )
            {
                App.Ble.ResumeScans();
            }
        }

        /// <summary>
        /// Appends the page's messages, then the program's log lines, to today's diagnostics file in
        /// the personal folder, where the program keeps its logs.
        /// </summary>
        private async void SaveDiagnosticsToFile(string frontendMessages, string backendMessages)
        {
            // The method is async void so it can be attached to the event. The catch keeps
            // exceptions inside, because an async void method has no caller that could receive
            // them.
            try
            {
                var diagnosticsFile = new DiagnosticsFile( Environment.GetFolderPath( Environment.SpecialFolder.Personal ) );
                // ConfigureAwait(false) lets the second append and the error handling run off the
                // UI thread.
                await diagnosticsFile.AppendDataAsync( frontendMessages ).ConfigureAwait( false );
                await diagnosticsFile.AppendDataAsync( backendMessages ).ConfigureAwait( false );
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Failed to save diagnostics locally", null, nameof(SaveDiagnosticsToFile));
                Log.Error($"Failed to save diagnostics: {ex}");
            }
        }
        
        /// <summary>
        /// Both setups send Information and higher events as JSON to the in-memory sink that fills
        /// logQueue. When a debugger is attached, a debug console sink is added that receives every
        /// level down to Verbose.
        /// </summary>
        void ConfigureLogging(string logDirectoryPathForDebug)
        {
            if (Debugger.IsAttached)
            {
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .Enrich.WithProperty("SourceContext", "")
                    .WriteTo.DebugConsoleLogSink()
                    .WriteTo.InMemoryLogSink(new Serilog.Formatting.Json.JsonFormatter(), Serilog.Events.LogEventLevel.Information, null, null, logQueue)
                    .CreateLogger();

                return;
            }

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.WithProperty("SourceContext", "")
                .WriteTo.InMemoryLogSink(new Serilog.Formatting.Json.JsonFormatter(), Serilog.Events.LogEventLevel.Information, null, null, logQueue)
                .CreateLogger();
        }

        /// <summary>
        /// Handles every navigation the page starts. It reaches App through the activity, so it
        /// also works for navigations after Init has assigned App.
        /// </summary>
        private class HybridWebViewClient : WebViewClient
        {
            private MainActivity Context { get; }

            public HybridWebViewClient( MainActivity context )
            {
                this.Context = context;
            }

            private App App => this.Context.App;

            [Obsolete]
            public override bool ShouldOverrideUrlLoading( WebView view, string url )
            {
                    return  OverrideUrlLoading(url);
            }

            /// <summary>
            /// This overload is used on newer Android versions and the string overload on older
            /// ones; both feed the same routing method.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                return OverrideUrlLoading(request.Url.ToString());
            }

            /// <summary>
            /// Always returns true, so the WebView itself never navigates. http and https open an
            /// external browser, tel opens the dialer without placing a call, mailto opens a mail
            /// app, and any other URL, including the page's own requests, goes to App.ProcessAsync
            /// without being awaited.
            /// </summary>
            public bool OverrideUrlLoading(string uriPath)
            {
                var uri = Uri.Parse(uriPath);
                
                if (uriPath.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || uriPath.StartsWith("https:", StringComparison.OrdinalIgnoreCase))  
                {
                    var intent = new Intent(Intent.ActionView,uri);
                    this.Context.StartActivity(intent);
                }
                else if (uriPath.StartsWith("tel:", StringComparison.OrdinalIgnoreCase ))
                {
                    var intent = new Intent(Intent.ActionDial, uri);
                    this.Context.StartActivity(intent);
                }
                else if (uriPath.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    var intent = new Intent(Intent.ActionSendto, uri);
                    // If no app can handle mailto, StartActivity throws, and the page receives an
                    // error message.
                    try
                    {
                        Context.StartActivity(intent);
                    }
                    catch
                    {
                        this.App.RespondWithError("Cannot access e-mail. This device may not have an e-mail account set up.");
                    }
                }
                else
                {
                    this.App.ProcessAsync( uriPath );
                }

                return true;
            }
        }
    }

    /// <summary>
    /// A trace listener that keeps the App it was built with; Init registers it after the
    /// ApplicationEventListener.
    /// </summary>
    public class WebViewTraceListener : TraceListener
    {
        public App App { get; set; }

        public WebViewTraceListener( App app )
        {
            this.App = app;
        }

        public override void Write( string message )
        {
        }

        public override void WriteLine( string message )
        {
            // Adds a line break and hands the text to Write.
            this.Write( message + Environment.NewLine );
        }
    }

}
