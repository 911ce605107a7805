/*
 * Carries a JavaScript stack trace as its own settable property beside the exception message.
 */
using System;

namespace ZalviRen.Redbox.Application.Exceptions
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
