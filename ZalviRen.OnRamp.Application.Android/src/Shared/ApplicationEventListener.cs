/*
 * Trace listener that echoes each trace call to the console and appends messages that start with
 * "Log:" to the day's event log file. Only the string overloads write to the file; the object
 * overloads and Fail only print. Appends go through one semaphore, because the callers are async
 * void and never wait for each other. Without the semaphore, two overlapping appends could open
 * the same file at once.
 */
using ZalviRen.OnRamp.Application.Shared.Utils;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.OnRamp.Application.Shared
{
    public class ApplicationEventListener : TraceListener
    {
        /// <summary>
        /// The log path is fixed when the listener is created, so one listener keeps writing to the
        /// same file for its whole lifetime.
        /// </summary>
        private LogFile applicationLogFile { get; set; } = new LogFile();
        /// <summary>
        /// A single permit lets only one append run at a time.
        /// </summary>
        private readonly SemaphoreSlim logFileLock = new SemaphoreSlim(1, 1);
        public override async void Write(string message)
        {
            Console.Write(message);
            // Replace removes every "Log:" in the text, not just the prefix. For example, "Log:BLE
            // scan" is written as "BLE scan".
            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""));
        }
        public override async void WriteLine(string message, string category)
        {
            Console.Write(category + "| ");
            Console.WriteLine(message);
            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""),category);
        }
        public override void Fail(string message)
        {
            Console.WriteLine(message);
        }
        public override void Fail(string message, string detailMessage)
        {
            Console.WriteLine(message);
            Console.WriteLine(detailMessage);
        }
        /// <summary>
        /// Object overloads never reach the file, even when the object's text starts with "Log:".
        /// </summary>
        public override void Write(object o)
        {
            Console.WriteLine(o);
        }
        public override void Write(object o, string category)
        {
            Console.Write(category + "| ");
            Console.WriteLine(o);
        }
        public override async void Write(string message, string category)
        {
            Console.Write(category + "| ");
            Console.Write(message);
            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""),category);
        }
        protected override void WriteIndent()
        {
            base.WriteIndent();
        }
        public override void WriteLine(object o)
        {
            Console.WriteLine(o);
        }
        public override void WriteLine(object o, string category)
        {
            Console.Write(category + "| ");
            Console.WriteLine(o);
        }
        public override async void WriteLine(string message)
        {
            Console.WriteLine(message);
            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""));
        }
        /// <summary>
        /// Appends one at a time, and a failed append is written to the console instead of escaping
        /// the async void callers.
        /// </summary>
        private async Task AppendMessageAsync(string message, string category = "")
        {
            // Callers queue here. The finally block releases the permit even when the append
            // throws, so a failed write cannot block later ones.
            await logFileLock.WaitAsync();
            try
            {
                await applicationLogFile.AppendMessageAsync(message, category);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                logFileLock.Release();
            }
        }
    }
}
