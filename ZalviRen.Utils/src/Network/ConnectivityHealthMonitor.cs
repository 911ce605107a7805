using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Utils.Network
{
    /// <summary>
    /// Watches whether a server can be reached by opening a TCP connection to it every
    /// check period: a connection within <see cref="SlowResponseMilliseconds"/> is Good, a slower
    /// one Poor, and none within the period Offline. Unknown until the first check ends.
    /// </summary>
    public class ConnectivityHealthMonitor
    {
        private static readonly ILog Log = LogProvider.For<ConnectivityHealthMonitor>();

        /// <summary>
        /// Connections slower than this count as Poor.
        /// </summary>
        public const int SlowResponseMilliseconds = 2000;

        private readonly string _host;
        private readonly int _port;
        private readonly int _checkPeriodMilliseconds;
        private readonly RepeatingTask _worker;
        private volatile ConnectivityHealth _currentHealth = ConnectivityHealth.Unknown;

        /// <param name="host">Server host name.</param>
        /// <param name="port">TCP port to connect to.</param>
        /// <param name="checkPeriodMilliseconds">Time between checks, and the longest a connection
        /// attempt may take.</param>
        public ConnectivityHealthMonitor(string host, int port, int checkPeriodMilliseconds)
        {
            _host = host;
            _port = port;
            _checkPeriodMilliseconds = checkPeriodMilliseconds;
            _worker = new RepeatingTask(CheckAsync, checkPeriodMilliseconds);
        }

        /// <summary>
        /// Result of the latest check.
        /// </summary>
        public ConnectivityHealth CurrentHealth
        {
            get { return _currentHealth; }
        }

        /// <summary>
        /// Starts checking in the background; does nothing when already started.
        /// </summary>
        public void Start()
        {
            _worker.Run();
        }

        private async Task CheckAsync(CancellationToken token)
        {
            var health = await MeasureAsync(token).ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return;
            }
            if (health != _currentHealth)
            {
                Log.Info($"Connectivity to {_host}:{_port} is now {health}");
            }
            _currentHealth = health;
        }

        private async Task<ConnectivityHealth> MeasureAsync(CancellationToken token)
        {
            if (string.IsNullOrEmpty(_host))
            {
                return ConnectivityHealth.Offline;
            }
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var client = new TcpClient())
            {
                timeout.CancelAfter(_checkPeriodMilliseconds);
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    await client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is SocketException || e is OperationCanceledException)
                {
                    return ConnectivityHealth.Offline;
                }
                return stopwatch.ElapsedMilliseconds <= SlowResponseMilliseconds
                    ? ConnectivityHealth.Good
                    : ConnectivityHealth.Poor;
            }
        }
    }
}
