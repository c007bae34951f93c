using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

// The pipes have fixed names, so one service runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRa.Tests
{
    /// <summary>
    /// The stand-in server on 127.0.0.1 and the service's host as Program builds it, in a folder of
    /// their own; the settings are written to appsettings.json there.
    /// </summary>
    public sealed class ServiceRun : IAsyncDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("jalvara").FullName;
        private readonly Process _server;
        private readonly IHost _host;

        private readonly string _url = $"http://127.0.0.1:{FreePort()}";

        /// <summary>
        /// appsettings.json as the settings window writes it: the recordings folder and an empty
        /// entry to upload from, two folders to copy the recorders' files to.
        /// </summary>
        private ServiceRun(bool deleteFilesAfterCopy)
        {
            _server = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Lorvivel.dll"), "--urls", _url,
                "--Storage", Path.Combine(Root, "server"), "--Username", "u", "--Password", "p"]);
            Directory.CreateDirectory(Path.Combine(Root, "recordings"));
            File.WriteAllText(Path.Combine(Root, "appsettings.json"), JsonSerializer.Serialize(new
            {
                LorvivelEndpoint = _url,
                MonitorPaths = new[] { Path.Combine(Root, "recordings"), "" },
                UseOlympus = true,
                OlympusSaveLocation = new[] { Path.Combine(Root, "saved"), Path.Combine(Root, "saved2") },
                DeleteFilesAfterCopy = deleteFilesAfterCopy
            }));
            Environment.SetEnvironmentVariable("VOLUMES_DIR", Path.Combine(Root, "volumes"));
            _host = Program.CreateHost(["--contentRoot", Root]);
        }

        public static async Task<ServiceRun> StartAsync(bool deleteFilesAfterCopy = false)
        {
            var run = new ServiceRun(deleteFilesAfterCopy);
            using var client = new HttpClient();
            await WaitUntil(() =>
            {
                try
                {
                    client.GetAsync(run._url).Wait();
                    return true;
                }
                catch (AggregateException)
                {
                    return false;
                }
            });
            await run._host.StartAsync();
            return run;
        }

        /// <summary>
        /// Sends the credentials as the settings window does, and waits until the service has
        /// stored what it took of them.
        /// </summary>
        public async Task SendCredentials(string password, bool updateCredentials)
        {
            var stored = Path.Combine(Root, "prilerex.json");
            var before = File.GetLastWriteTimeUtc(stored);
            await Send("LorvivelControlPipe", new
            {
                apiFolder = "dictations", username = "u", password, enabled = true, updateCredentials
            });
            await WaitUntil(() => File.GetLastWriteTimeUtc(stored) != before);
        }

        public Task SendDate(DateTime date) => Send("LorvivelFolderControlPipe", date);

        /// <summary>
        /// Writes the files into a new folder, then moves it into VOLUMES_DIR: a volume plugged in.
        /// </summary>
        public string PlugIn(string volume, params string[] files)
        {
            var prepared = Path.Combine(Root, "prepared", volume);
            Write(prepared, files);
            var plugged = Path.Combine(Root, "volumes", volume);
            Directory.Move(prepared, plugged);
            return plugged;
        }

        public static void Write(string folder, params string[] files)
        {
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
                File.WriteAllText(Path.Combine(folder, file), "audio " + file);
            }
        }

        public string[] Uploaded() =>
            Directory.Exists(Path.Combine(Root, "server"))
                ? Directory.GetFiles(Path.Combine(Root, "server", "dictations")).Select(file => Path.GetFileName(file)).Order().ToArray()
                : [];

        public static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; !condition(); i++)
            {
                if (i == 300) throw new TimeoutException();
                await Task.Delay(100);
            }
        }

        private static async Task Send(string pipeName, object message)
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            await pipe.ConnectAsync();
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteAsync(JsonSerializer.Serialize(message));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async ValueTask DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            _server.Kill();
            await _server.WaitForExitAsync();
            Directory.Delete(Root, true);
        }
    }
}
