// Stand-in for the ObmeLio update and session server, for development and tests only. It
// publishes one folder of game files as a release signed with stubs/release-private.xml and
// serves it on 127.0.0.1: the signed manifest, the files by hash (whole or by byte range) and
// session tickets for the current publication.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObmeLio.Stubs {
    public class UpdateServer : IDisposable {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> blobs = new Dictionary<string, string>();
        private readonly byte[] manifest;
        private readonly string manifestHash;
        private readonly int build;

        public UpdateServer(string folder, int build, string version, int port, bool requiresSession, bool maintenance) {
            this.build = build;
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<object>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal)) {
                string hash;
                using (Stream stream = File.OpenRead(file)) hash = Hex(SHA256.Create().ComputeHash(stream));
                blobs[hash] = file;
                files.Add(new { path = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'), sha256 = hash, size = new FileInfo(file).Length });
            }
            DateTime now = DateTime.UtcNow;
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new {
                schema = 1, build, version, channel = "stable",
                publishedUtc = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), expiresUtc = now.AddHours(12).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                executable = "OldObmelio-PvE-v3-DX.exe", status = maintenance ? "maintenance" : "online",
                requiresSession, requiresLauncher = false, requiresInstallation = false, minimumLauncher = 1, files }));
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            using (var key = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("release-private.xml"))) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key.ReadToEnd()); signature = rsa.SignData(payload, "SHA256");
            }
            manifest = Encoding.UTF8.GetBytes(Json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
            manifestHash = Hex(SHA256.Create().ComputeHash(manifest));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        public void Start() {
            listener.Start();
            new Thread(() => {
                // GetContext throws once the listener is closed, which ends the loop.
                try { while (true) { HttpListenerContext context = listener.GetContext(); ThreadPool.QueueUserWorkItem(state => Answer(context)); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Answer(HttpListenerContext context) {
            HttpListenerRequest request = context.Request; HttpListenerResponse response = context.Response;
            string path = request.Url.AbsolutePath, file;
            try {
                if (request.HttpMethod == "GET" && path == "/manifest.json") Send(response, 200, manifest);
                else if (request.HttpMethod == "GET" && path.StartsWith("/blobs/") && blobs.TryGetValue(path.Substring(7), out file)) SendBlob(request, response, file);
                else if (request.HttpMethod == "POST" && path == "/session") {
                    Dictionary<string, object> body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // A ticket is granted only for the publication served now.
                    if (Field(body, "build") != build.ToString(CultureInfo.InvariantCulture) || Field(body, "channel") != "stable" || Field(body, "manifestHash") != manifestHash) { Send(response, 403, new byte[0]); return; }
                    byte[] ticket = new byte[16];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(ticket);
                    response.ContentType = "application/json";
                    Send(response, 200, Encoding.UTF8.GetBytes(Json.Serialize(new { ticket = Hex(ticket) })));
                }
                else Send(response, 404, new byte[0]);
            }
            catch (Exception error) { Console.Error.WriteLine(request.HttpMethod + " " + path + ": " + error.Message); response.Abort(); }
        }

        private static string Field(Dictionary<string, object> body, string name) {
            object value;
            return body != null && body.TryGetValue(name, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        private static void SendBlob(HttpListenerRequest request, HttpListenerResponse response, string file) {
            string range = request.Headers["Range"];
            if (range == null) { Send(response, 200, File.ReadAllBytes(file)); return; }
            Match match = Regex.Match(range, @"^bytes=([0-9]+)-([0-9]+)$");
            long total = new FileInfo(file).Length, first, last;
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out first) || !long.TryParse(match.Groups[2].Value, out last) || first > last || last >= total) {
                response.AddHeader("Content-Range", "bytes */" + total); Send(response, 416, new byte[0]); return;
            }
            byte[] part = new byte[last - first + 1];
            using (FileStream stream = File.OpenRead(file)) {
                stream.Seek(first, SeekOrigin.Begin);
                for (int done = 0, count; done < part.Length; done += count) if ((count = stream.Read(part, done, part.Length - done)) == 0) throw new EndOfStreamException();
            }
            response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + total);
            Send(response, 206, part);
        }

        private static void Send(HttpListenerResponse response, int status, byte[] body) {
            response.StatusCode = status; response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static int Main(string[] args) {
            if (args.Length < 3) { Console.Error.WriteLine("usage: UpdateServer.exe FOLDER BUILD VERSION [--port PORT] [--session] [--maintenance]"); return 2; }
            int at = Array.IndexOf(args, "--port"), port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 8417;
            using (var server = new UpdateServer(args[0], int.Parse(args[1]), args[2], port, args.Contains("--session"), args.Contains("--maintenance"))) {
                server.Start();
                Console.WriteLine("Build " + args[1] + " (" + args[2] + ") of " + Path.GetFullPath(args[0]) + " published at http://127.0.0.1:" + port + "/manifest.json");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
