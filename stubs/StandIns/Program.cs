// Stand-ins for what these machines lack: the SolviBex cloud print server (HTTP on 127.0.0.1)
// and a network printer (raw TCP on 127.0.0.1:9100). Not the real services: they do just what
// ElraRa's requests need.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    /// <summary>
    /// The cloud print server. Each device has a folder under the root named by its DeviceID,
    /// holding jobs.json (a JSON array of jobs) and each job's file as PTJ{JobID}_{FileName} or
    /// PTJ{JobID}_.spl.
    /// </summary>
    public class CloudServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private readonly string _credential;

        public CloudServer(string root, int port, string credential)
        {
            _root = root;
            _credential = credential;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { Console.Error.WriteLine("cloud: " + e.Message); }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string device = request.Headers["DeviceID"] ?? "";
            if (request.Headers["Credential"] != _credential || device.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                response.StatusCode = 401;
                return;
            }
            string folder = Path.Combine(_root, device);
            string path = request.RawUrl.Split('?')[0];
            byte[] body;
            if (request.HttpMethod == "POST" && path.EndsWith("/netZcom/rest/v4/gtx/printjobs/allnew"))
            {
                string form = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var match = Regex.Match(form, "name=\"LastJobKey\"\r\n\r\n(-?\\d+)");
                int last = match.Success ? int.Parse(match.Groups[1].Value) : 0;
                string jobsFile = Path.Combine(folder, "jobs.json");
                var jobs = File.Exists(jobsFile) ? JArray.Parse(File.ReadAllText(jobsFile)) : new JArray();
                var newer = jobs.Where(j => (int)j["JobID"] > last).OrderBy(j => (int)j["JobID"]);
                body = Encoding.UTF8.GetBytes(new JObject(new JProperty("PrintJobs", new JArray(newer))).ToString());
                response.ContentType = "application/json";
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/patron/cloudjob/PTJ"))
            {
                string file = Path.Combine(folder, WebUtility.UrlDecode(path.Substring("/patron/cloudjob/".Length)));
                if (Path.GetDirectoryName(file) != folder || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                body = File.ReadAllBytes(file);
            }
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    /// <summary>
    /// A network printer: saves the bytes of each connection to a new file in a folder.
    /// </summary>
    public class NetworkPrinter
    {
        private readonly TcpListener _listener;
        private readonly string _folder;
        private int _count;

        public NetworkPrinter(string folder, int port = 9100)
        {
            _folder = folder;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Stop();

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                // Readable while the connection is still open, so a reader meets no sharing violation.
                using (var file = new FileStream(Path.Combine(_folder, $"{DateTime.Now:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _count)}.prn"),
                    FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    client.GetStream().CopyTo(file);
                }
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// StandIns.exe CLOUD_ROOT PORT CREDENTIAL PRINTER_FOLDER: runs both until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            new CloudServer(Path.GetFullPath(args[0]), int.Parse(args[1]), args[2]).Start();
            new NetworkPrinter(Path.GetFullPath(args[3])).Start();
            Console.WriteLine($"cloud on 127.0.0.1:{args[1]}, network printer on 127.0.0.1:9100");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
