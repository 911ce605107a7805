using System.Threading.Tasks;

namespace ZalviRen.Foundation.WebView
{
    /// <summary>
    /// The page the application talks to: the host runs a script function on it and hands back
    /// what the function returned.
    /// </summary>
    public interface IWebView
    {
        /// <summary>
        /// Gets whether the web view returns script results already encoded as JSON; when it
        /// does not, the page is asked to base64-encode what it returns.
        /// </summary>
        bool EncodesResponsesAsJson { get; }

        /// <summary>
        /// Calls the script function with the given arguments, each already a JSON literal, and
        /// returns the function's result as a string.
        /// </summary>
        /// <param name="function">Name of the script function, for example "comm.flush".</param>
        /// <param name="args">Arguments, passed to the function in order.</param>
        Task<string> EvaluateJavascriptFunctionAsync(string function, params string[] args);
    }
}
