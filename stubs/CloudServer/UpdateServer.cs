// Stand-in for the servers the Redbox program reaches in simulator mode (not the real ones): it
// listens on this machine, which accepts the cloud domain's connectivity check (a TCP connection to
// port 80), and answers the firmware update service's V1/Updates API as 010's client calls it, from
// a folder whose tree is namespace/channel/product/component/version/file. Each shipped image starts
// with the version(s) it installs in 005's version value form (VersionValuePayload: 9B 00, then a
// VersionType key and nine version bytes), which the simulated devices read on deploy; the rest of it
// is placeholder image bytes.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CloudServer
{
    public static class UpdateServer
    {
        /// <summary>
        /// The port of the cloud domain's connectivity check and of FotaUrl in simulator mode.
        /// </summary>
        public const int DefaultPort = 80;

        /// <summary>
        /// Depth of a file's path: namespace/channel/product/component/version/file.
        /// </summary>
        private const int FilePathDepth = 6;

        /// <summary>
        /// The firmware folder that ships beside the server's assembly.
        /// </summary>
        public static string DefaultFirmwareFolder => Path.Combine(AppContext.BaseDirectory, "Firmware");

        /// <summary>
        /// Starts listening on the loopback addresses of this machine; dispose the result to stop.
        /// </summary>
        public static async Task<WebApplication> StartAsync(int port = DefaultPort, string firmwareFolder = null)
        {
            var root = Path.GetFullPath(firmwareFolder ?? DefaultFirmwareFolder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port));
            var app = builder.Build();
            app.MapGet("/V1/Updates", () => Results.Json(FilesBelow(root, root)));
            app.MapGet("/V1/Updates/{**path}", (string path, bool? recursive) => Answer(root, path, recursive == true));
            await app.StartAsync().ConfigureAwait(false);
            Console.Error.WriteLine($"[CloudServer] listening on http://localhost:{port}, serving {root}");
            return app;
        }

        /// <summary>
        /// A file's path gives its bytes; a folder's path lists the paths below it (every file's when
        /// recursive, else its direct entries'). A missing file is answered with 400, as the service
        /// does; any other missing path with 404.
        /// </summary>
        private static IResult Answer(string root, string path, bool recursive)
        {
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var full = Path.GetFullPath(Path.Combine(root, Path.Combine(segments)));
            if (!full.StartsWith(root, StringComparison.Ordinal) || segments.Any(s => s == ".."))
            {
                return Results.BadRequest();
            }
            if (segments.Length == FilePathDepth)
            {
                return File.Exists(full)
                    ? Results.Bytes(File.ReadAllBytes(full), "application/octet-stream")
                    : Results.BadRequest($"No update file {path}");
            }
            if (!Directory.Exists(full))
            {
                return Results.NotFound();
            }
            return Results.Json(recursive
                ? FilesBelow(root, full)
                : Directory.EnumerateFileSystemEntries(full).Select(e => UpdatePath(root, e)).OrderBy(p => p).ToArray());
        }

        private static string[] FilesBelow(string root, string folder)
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => UpdatePath(root, f))
                .Where(p => p.Split('/').Length == FilePathDepth)
                .OrderBy(p => p)
                .ToArray();
        }

        private static string UpdatePath(string root, string entry)
        {
            return Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
