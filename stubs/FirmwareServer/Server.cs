// Stand-in for the firmware server that the downloader reports to (see README): it serves the
// files of a root folder on 127.0.0.1 and answers the API that ipswWrapper calls, keeping and
// printing every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FirmwareServer
{
    public class Server
    {
        private static readonly string[] g_reports = { "/api/checkin/", "/api/had_firmwares/", "/api/update_progress/" };
        private readonly HttpListener g_listener = new HttpListener();
        private readonly string g_root;
        /// <summary>
        /// Every request as "METHOD path status body", in the order they came.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public Server(string root, int port)
        {
            g_root = Path.GetFullPath(root);
            g_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public static void Main(string[] args)
        {
            new Server(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("serving {0} on 127.0.0.1:{1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            g_listener.Start();
            new Thread(() =>
            {
                while (g_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = g_listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => Answer(ctx));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            g_listener.Close();
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            string file = Path.GetFullPath(Path.Combine(g_root, path.TrimStart('/')));
            string answer = null;
            FileStream content = null;
            try
            {
                if (path == "/api/alive_firmwares")
                {
                    answer = JsonConvert.SerializeObject(Directory.GetFiles(g_root, "*.ipsw").Select(Path.GetFileName));
                }
                else if (path == "/api/get_ipsw/")
                {
                    // The first requested firmware that is held here is handed out.
                    string id = JObject.Parse(body)["firmware_ids"].Select(t => (string)t)
                        .FirstOrDefault(f => File.Exists(Path.Combine(g_root, f)));
                    if (id == null)
                    {
                        resp.StatusCode = 404;
                    }
                    else
                    {
                        answer = JsonConvert.SerializeObject(new { firmware_id = id, url = "/" + Uri.EscapeDataString(id) });
                    }
                }
                else if (g_reports.Contains(path))
                {
                    answer = "{}";
                }
                else if (file.StartsWith(g_root + Path.DirectorySeparatorChar) && File.Exists(file))
                {
                    content = File.OpenRead(file);
                    string range = ctx.Request.Headers["Range"];
                    long from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    if (from >= content.Length && range != null)
                    {
                        resp.StatusCode = 416;
                        resp.AddHeader("Content-Range", "bytes */" + content.Length);
                    }
                    else if (range != null)
                    {
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, content.Length - 1, content.Length));
                        content.Seek(from, SeekOrigin.Begin);
                    }
                }
                else
                {
                    resp.StatusCode = 404;
                }

                string line = string.Format("{0} {1} {2} {3}", ctx.Request.HttpMethod, path, resp.StatusCode, body);
                lock (Requests)
                {
                    Requests.Add(line);
                }
                Console.WriteLine(line);

                if (answer != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    resp.ContentType = "application/json";
                    resp.ContentLength64 = bytes.Length;
                    resp.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else if (content != null && resp.StatusCode != 416)
                {
                    resp.ContentLength64 = content.Length - content.Position;
                    content.CopyTo(resp.OutputStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                if (content != null)
                {
                    content.Dispose();
                }
                resp.Close();
            }
        }
    }
}
