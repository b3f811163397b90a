using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share static state (Core, the XDG_DATA_HOME variable), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder for each test.
    /// </summary>
    public abstract class DataFolderTest : IDisposable
    {
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

        protected DataFolderTest()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        }

        /// <summary>The launcher's data folder, where worlds are installed.</summary>
        protected string DataFolder => Path.Combine(Home, Config.ApplicationDataFolder);

        public virtual void Dispose()
        {
            try { Directory.Delete(Home, true); } catch { }
        }

        /// <summary>Builds a zip of path → text; a path ending in ".sh" is made executable.</summary>
        protected static byte[] Zip(Dictionary<string, string> files)
        {
            using MemoryStream memory = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(file.Key);
                    if (file.Key.EndsWith(".sh")) entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                    using StreamWriter writer = new StreamWriter(entry.Open());
                    writer.Write(file.Value);
                }
            }
            return memory.ToArray();
        }

        /// <summary>Lays a release out under the data folder, as an earlier install left it.</summary>
        protected void InstallByHand(string path, byte[] zip)
        {
            using ZipArchive archive = new ZipArchive(new MemoryStream(zip));
            archive.ExtractToDirectory(Path.Combine(DataFolder, path));
        }
    }

    /// <summary>
    /// A launcher host on 127.0.0.1 serving Files by path, with a Content-Length; anything else is 404.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public int Requests;
        public readonly string BaseUrl;

        public TestHost()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Requests);
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
