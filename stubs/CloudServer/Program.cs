// Starts the stand-in for the cloud connectivity check and the firmware update service (see
// UpdateServer) and keeps it running until it is stopped (Ctrl+C or SIGTERM).
// Optional arguments: the port (default 80) and the firmware folder (default: Firmware beside the program).
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace CloudServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : UpdateServer.DefaultPort;
            var app = await UpdateServer.StartAsync(port, args.Length > 1 ? args[1] : null);
            await app.WaitForShutdownAsync();
        }
    }
}
