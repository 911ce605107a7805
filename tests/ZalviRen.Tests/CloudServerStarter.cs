using System;
using System.Threading.Tasks;
using CloudServer;

namespace ZalviRen.Tests
{
    /// <summary>
    /// Starts the stand-in for the cloud connectivity check and the firmware update service
    /// (stubs/CloudServer) once for the whole test run, on the port and with the firmware files
    /// the program reaches in simulator mode. Tests that need those servers call
    /// <see cref="EnsureStarted"/> first; the server stops with the test process.
    /// </summary>
    public static class CloudServerStarter
    {
        private static readonly Lazy<Task> _started = new Lazy<Task>(() => UpdateServer.StartAsync());

        public static void EnsureStarted()
        {
            try
            {
                _started.Value.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"The stand-in server could not listen on port {UpdateServer.DefaultPort}; stop any CloudServer started by hand.", e);
            }
        }
    }
}
