using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Android.Webkit;

namespace RedboxOnLinux
{
    /// <summary>
    /// Plays the program's web page: keeps the requests typed so far until the program flushes
    /// them (comm.flush) and writes each answer the program sends (comm.receive) as one line.
    /// </summary>
    public class Page
    {
        private const string FlushFunction = "comm.flush(";
        private const string ReceiveFunction = "comm.receive(";

        private readonly object _lock = new object();
        private readonly List<JsonNode> _pendingRequests = new List<JsonNode>();
        private readonly TextWriter _output;
        private int _flushCount;
        private DateTime _lastActivity = DateTime.UtcNow;

        public Page(TextWriter output)
        {
            _output = output;
        }

        /// <summary>
        /// How many times the program has flushed the page's queue.
        /// </summary>
        public int FlushCount
        {
            get { lock (_lock) { return _flushCount; } }
        }

        /// <summary>
        /// When the program last flushed the queue or sent an answer.
        /// </summary>
        public DateTime LastActivity
        {
            get { lock (_lock) { return _lastActivity; } }
        }

        /// <summary>
        /// Queues the requests of one line, a JSON array of [controller, action, {parameters}].
        /// </summary>
        public void Queue(JsonArray requests)
        {
            lock (_lock)
            {
                _pendingRequests.AddRange(requests.Select(r => r?.DeepClone()));
            }
        }

        /// <summary>
        /// Waits until the program has flushed the page's queue more than <paramref name="count"/>
        /// times; false when the time runs out first.
        /// </summary>
        public bool WaitForFlush(int count, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (_lock)
            {
                while (_flushCount <= count)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(_lock, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Answers a script the program runs on the page, with the JSON of its result.
        /// </summary>
        public string Evaluate(WebView view, string script)
        {
            lock (_lock)
            {
                if (script.StartsWith(FlushFunction, StringComparison.Ordinal))
                {
                    // comm.flush hands over every pending request at once and empties the queue.
                    var requests = new JsonArray(_pendingRequests.ToArray());
                    _pendingRequests.Clear();
                    _flushCount++;
                    _lastActivity = DateTime.UtcNow;
                    Monitor.PulseAll(_lock);
                    return requests.ToJsonString();
                }

                if (script.StartsWith(ReceiveFunction, StringComparison.Ordinal))
                {
                    _output.WriteLine(script);
                    _output.Flush();
                    _lastActivity = DateTime.UtcNow;
                    return null;
                }
            }

            Console.Error.WriteLine("[page] no answer for " + script);
            return null;
        }
    }
}
