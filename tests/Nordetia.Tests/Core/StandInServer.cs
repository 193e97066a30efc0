// Test helper: starts a server stand-in from stubs/ (FaceSdkServer, VendorApiServer, GeocodingServer) on a free loopback port and stops it.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Nordetia.Tests.Core
{
    public sealed class StandInServer : IDisposable
    {
        static readonly object BuildLock = new object();

        readonly Process process;

        /// <summary>http://127.0.0.1:PORT, no trailing slash.</summary>
        public string Url { get; }
        public int Port { get; }

        StandInServer(Process process, int port)
        {
            this.process = process;
            Port = port;
            Url = "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Runs stubs/NAME/bin/CONFIG/net10.0/NAME.dll with "dotnet" (building the stub project first when the dll is
        /// missing) as "--urls http://127.0.0.1:PORT EXTRA...", and returns once it listens.
        /// </summary>
        public static StandInServer Start(string name, params string[] extraArgs)
        {
            var dll = FindOrBuild(name);
            for (int attempt = 0; ; attempt++)
            {
                int port = FreePort();
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                info.ArgumentList.Add(dll);
                info.ArgumentList.Add("--urls");
                info.ArgumentList.Add("http://127.0.0.1:" + port);
                foreach (var arg in extraArgs) info.ArgumentList.Add(arg);
                var process = Process.Start(info);
                var ready = process.StandardOutput.ReadLineAsync();
                if (ready.Wait(TimeSpan.FromSeconds(30)) && ready.Result?.Contains("Listening on") == true)
                {
                    // Keep draining the pipes so the server never blocks on a full one.
                    _ = process.StandardOutput.ReadToEndAsync();
                    _ = process.StandardError.ReadToEndAsync();
                    return new StandInServer(process, port);
                }
                string error = process.HasExited ? process.StandardError.ReadToEnd() : "no \"Listening on\" line within 30 s";
                Stop(process);
                // The port may have been taken between FreePort and the server's bind: try another one.
                if (attempt >= 2) throw new InvalidOperationException($"{name} did not start: {error}");
            }
        }

        public void Dispose() => Stop(process);

        static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
                // Already gone.
            }
            process.Dispose();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The stub's build output next to this test build's configuration (Debug/Release).</summary>
        public static string OutputFolder(string name)
        {
            var root = RepositoryRoot();
            var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            return Path.Combine(root, "stubs", name, "bin", configuration, "net10.0");
        }

        static string FindOrBuild(string name)
        {
            var dll = Path.Combine(OutputFolder(name), name + ".dll");
            lock (BuildLock)
            {
                if (File.Exists(dll)) return dll;
                var configuration = Path.GetFileName(Path.GetDirectoryName(OutputFolder(name)));
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var arg in new[] { "build", Path.Combine(RepositoryRoot(), "stubs", name, name + ".csproj"), "-c", configuration, "-nologo", "-clp:ErrorsOnly" })
                    info.ArgumentList.Add(arg);
                using var build = Process.Start(info);
                var output = build.StandardOutput.ReadToEndAsync();
                var errors = build.StandardError.ReadToEnd();
                build.WaitForExit();
                if (build.ExitCode != 0 || !File.Exists(dll))
                    throw new InvalidOperationException($"building stubs/{name} failed: {output.Result}{errors}");
                return dll;
            }
        }

        static string RepositoryRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Nordetia.sln"))) return dir.FullName;
            throw new InvalidOperationException("Nordetia.sln not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>
    /// Sends every request to a stand-in instead of the host it names (scheme, host and port replaced, path and query
    /// kept), for clients whose addresses are constants in the code (the /tus/ APIs, Nominatim).
    /// </summary>
    public sealed class LoopbackRedirectHandler : DelegatingHandler
    {
        readonly Uri target;

        public LoopbackRedirectHandler(string standInUrl) : base(new HttpClientHandler()) => target = new Uri(standInUrl);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            request.Headers.Host = null;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
