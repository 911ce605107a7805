using System;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Webkit;
using ZalviRen.Foundation.WebView;

namespace ZalviRen.Foundation.Android.WebView
{
    /// <summary>
    /// Runs script functions on the page of an Android WebView. Android's EvaluateJavascript hands
    /// back the JSON of the script's result, so responses come JSON-encoded and the page need not
    /// base64-encode them; a string result is decoded from its JSON form here.
    /// </summary>
    public class AndroidWebView : IWebView
    {
        private readonly global::Android.Webkit.WebView _webView;
        private readonly Activity _activity;

        public AndroidWebView(global::Android.Webkit.WebView webView, Activity activity)
        {
            _webView = webView;
            _activity = activity;
        }

        public bool EncodesResponsesAsJson
        {
            get { return true; }
        }

        /// <summary>
        /// Calls <paramref name="function"/> with the arguments (each already a JSON literal) on the
        /// UI thread, as WebView requires. The task ends with the function's result: a string as
        /// its text, null for null or undefined, anything else in its JSON form.
        /// </summary>
        public Task<string> EvaluateJavascriptFunctionAsync(string function, params string[] args)
        {
            var script = function + "(" + string.Join(", ", args) + ")";
            var callback = new ResultCallback();

            _activity.RunOnUiThread(() =>
            {
                try
                {
                    _webView.EvaluateJavascript(script, callback);
                }
                catch (Exception ex)
                {
                    callback.Fail(ex);
                }
            });

            return callback.Result;
        }

        /// <summary>
        /// Receives the JSON of a script's result and completes <see cref="Result"/> with it
        /// decoded. Continuations run off the UI thread.
        /// </summary>
        private sealed class ResultCallback : Java.Lang.Object, IValueCallback
        {
            private readonly TaskCompletionSource<string> _result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Task<string> Result
            {
                get { return _result.Task; }
            }

            public void OnReceiveValue(Java.Lang.Object value)
            {
                try
                {
                    _result.TrySetResult(Decode(value?.ToString()));
                }
                catch (Exception ex)
                {
                    _result.TrySetException(ex);
                }
            }

            public void Fail(Exception exception)
            {
                _result.TrySetException(exception);
            }

            private static string Decode(string json)
            {
                if (json == null)
                {
                    return null;
                }

                using (var document = JsonDocument.Parse(json))
                {
                    switch (document.RootElement.ValueKind)
                    {
                        case JsonValueKind.String:
                            return document.RootElement.GetString();
                        case JsonValueKind.Null:
                        case JsonValueKind.Undefined:
                            return null;
                        default:
                            return json;
                    }
                }
            }
        }
    }
}
