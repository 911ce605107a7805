using System;

namespace ZalviRen.Redbox.Application.Logging
{
    /// <summary>Log a message and/or exception at the defined <see cref="LogLevel" />.</summary>
    /// <remarks>
    /// To check if a particular <see cref="LogLevel" /> is enabled for this logger, call this delegate
    /// with only the <see cref="LogLevel" /> and check the return value. This saves your code from having
    /// to call <c>IsXxxxEnabled</c> properties and simplifies the calling code.
    /// </remarks>
    public delegate bool Logger(LogLevel logLevel, Func<string> messageFunc, Exception exception = null,
      params object[] formatParameters);
}
