/*
 * Carries an error reported from JavaScript, keeping its message and its JavaScript stack trace.
 */
using System;

namespace ZalviRen.OnRamp.Application.Exceptions
{
    public class JavascriptException : Exception
    {
        public JavascriptException(string message, string javascriptStackTrace) : base(message)
        {
            JavascriptStackTrace = javascriptStackTrace;
        }

        public string JavascriptStackTrace { get; set; }
    }
}
