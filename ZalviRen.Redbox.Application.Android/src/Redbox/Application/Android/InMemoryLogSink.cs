using System.Collections.Concurrent;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace ZalviRen.Redbox.Application.Android
{
    /// <summary>
    /// Keeps each log event, rendered by the formatter, as one entry of a shared queue, so the
    /// application can hand recent log lines on (App.LogMessages). With a limit, the oldest
    /// entries are dropped once the queue holds more than the limit.
    /// </summary>
    public class InMemoryLogSink : ILogEventSink
    {
        private readonly ITextFormatter _formatter;
        private readonly ConcurrentQueue<string> _queue;
        private readonly int? _queueLimit;

        public InMemoryLogSink(ITextFormatter formatter, ConcurrentQueue<string> queue, int? queueLimit = null)
        {
            _formatter = formatter;
            _queue = queue;
            _queueLimit = queueLimit;
        }

        public void Emit(LogEvent logEvent)
        {
            using (var writer = new StringWriter())
            {
                _formatter.Format(logEvent, writer);
                _queue.Enqueue(writer.ToString());
            }

            while (_queueLimit.HasValue && _queue.Count > _queueLimit.Value)
            {
                _queue.TryDequeue(out _);
            }
        }
    }
}
