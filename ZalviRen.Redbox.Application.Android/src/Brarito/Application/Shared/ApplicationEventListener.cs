/*
 * Sends trace output to the console and, for string messages that start with "Log:", also to the
 * event log file through LogFile. The string overloads print first, then strip the marker and pass
 * the rest to AppendMessageAsync. A one-slot semaphore there makes appends from handlers running
 * at the same time reach the file one after another. The object overloads and Fail only print. A
 * category, where one is given, is printed as a "category| " prefix and is also written into the
 * file entry.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Brarito.Application.Shared.Utils;

namespace ZalviRen.Brarito.Application.Shared
{
    /// <summary>
    /// PCL-Compatible cross-platform TraceListener.
    /// 
    /// Writes all messages to the console and appends messages prefixed
    /// with "Log:" to the application log file.
    /// </summary>
    public class ApplicationEventListener : TraceListener
    {
        /// <summary>
        /// The LogFile is created with the listener, so its file name and date stay fixed for the
        /// listener's whole lifetime.
        /// </summary>
        private LogFile applicationLogFile { get; set; } = new LogFile();

        /// <summary>
        /// The initial and maximum count are both 1, so at most one append holds the file at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim logFileLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The caller gets control back at the first await, so the console output is done by then
        /// but the file append may still be running.
        /// </summary>
        public override async void Write(string message)
        {
            Console.Write(message);

            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""));
        }

        public override async void WriteLine(string message, string category)
        {
            Console.Write(category + "| ");
            Console.WriteLine(message);

            if (message.StartsWith("Log:"))
                await AppendMessageAsync(message.Replace("Log:", ""), category);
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
                await AppendMessageAsync(message.Replace("Log:", ""), category);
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
            // The wait comes before the try, so the finally block releases only a slot that was
            // actually taken.
            await logFileLock.WaitAsync();
            try
            {
                await applicationLogFile.AppendMessageAsync(message, category);
            }
            catch (Exception ex)
            {
                // Only the exception text is printed, and the message that failed to append is
                // dropped.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                logFileLock.Release();
            }
        }
    }
}
