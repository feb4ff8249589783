using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FD_IPSW_Downloader;
using FirmwareServer;
using Xunit;

// ipswWrapper is a singleton: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPSW.Tests
{
    /// <summary>
    /// Each test gets a new stub firmware server on a free loopback port, serving Root, and the
    /// wrapper set to it, with Home as its homePath and Dmg as its dmg folder.
    /// </summary>
    public abstract class DownloaderTest : IDisposable
    {
        public const string Ipsw = "iPhone10,1_14.0_18A373_Restore.ipsw";
        protected readonly string Root, Home, Dmg;
        protected readonly int Port;
        protected readonly Server Server;
        internal readonly ipswWrapper Wrapper = ipswWrapper.getInstance();

        protected DownloaderTest()
        {
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Root = Directory.CreateDirectory(Path.Combine(temp, "root")).FullName;
            Home = Directory.CreateDirectory(Path.Combine(temp, "home")).FullName;
            Dmg = Directory.CreateDirectory(Path.Combine(Home, "dmg")).FullName;
            // 7z.exe and 7z.dll where the downloader looks for them: homePath, and beside the runtime.
            string runtimeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            foreach (string name in new[] { "7z.exe", "7z.dll" })
            {
                string stub = Path.Combine(Path.GetDirectoryName(typeof(DownloaderTest).Assembly.Location), name);
                File.Copy(stub, Path.Combine(Home, name));
                File.Copy(stub, Path.Combine(runtimeDir, name), true);
            }

            Port = FreePort();
            Server = new Server(Root, Port);
            Server.Start();

            Wrapper.homePath = Home;
            Wrapper.dmgFolder = Dmg;
            Wrapper.Domain = "127.0.0.1:" + Port;
            Wrapper.ipswUrl = string.Format("http://127.0.0.1:{0}/ipsw_list.json", Port);
            Wrapper.DevelopMode = true;
            Wrapper.Stop = false;
        }

        internal static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }

        /// <summary>
        /// An ipsw (a zip) with big.dmg of bigSize bytes and small.dmg of 1000 bytes.
        /// </summary>
        protected static void MakeIpsw(string path, int bigSize)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in new[] { Tuple.Create("big.dmg", bigSize), Tuple.Create("small.dmg", 1000) })
                {
                    byte[] data = new byte[entry.Item2];
                    new Random(entry.Item2).NextBytes(data);
                    using (Stream s = zip.CreateEntry(entry.Item1).Open())
                    {
                        s.Write(data, 0, data.Length);
                    }
                }
            }
        }

        protected static long EntrySize(string zipPath, string entry)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                return zip.GetEntry(entry).Length;
            }
        }

        protected void ServeFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(Root, name), text);
        }

        /// <summary>
        /// The requests the server has had that start with the given text.
        /// </summary>
        protected string[] Requests(string start)
        {
            lock (Server.Requests)
            {
                return Server.Requests.Where(r => r.StartsWith(start)).ToArray();
            }
        }

        protected string WaitFor(string start)
        {
            for (int i = 0; i < 400 && Requests(start).Length == 0; i++)
            {
                Thread.Sleep(50);
            }
            return Requests(start).FirstOrDefault();
        }
    }
}
