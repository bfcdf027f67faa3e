// Stand-in for GitHub's contents API, for the tests only: a small HTTP server on 127.0.0.1 that
// serves a local folder as a repository. It answers GET api/v3/repos/{owner}/{repo}/contents/{path}
// with the folder's entries (sha is git's blob SHA-1 of each file) and serves each file's bytes
// at its download_url, raw/{path}.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Launcher.Stubs
{
    public sealed class GitHubStub : IDisposable
    {
        private const int c_ContentsSegments = 6;

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_Root;

        public Uri Address { get; }

        public GitHubStub(string p_Root)
        {
            m_Root = p_Root;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Address = new Uri($"http://127.0.0.1:{port}/");
            m_Listener.Prefixes.Add(Address.ToString());
            m_Listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                    Answer(context.Request.Url.AbsolutePath, response);
            }
        }

        private void Answer(string p_Path, HttpListenerResponse p_Response)
        {
            string[] segments = p_Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string local = Path.Combine(new[] { m_Root }.Concat(segments.Skip(segments.FirstOrDefault() == "raw" ? 1 : c_ContentsSegments)).ToArray());
            byte[] body;

            // Owner and repository segments are never checked, so any repository lists the same
            // folder, while GitHub answers 404 for an unknown one. A contents path naming a file
            // also gets 404 here, where GitHub returns that file's entry.
            if (segments.FirstOrDefault() == "raw" && File.Exists(local))
                body = File.ReadAllBytes(local);
            else if (segments.Length >= c_ContentsSegments && string.Join("/", segments.Take(3)) == "api/v3/repos" && segments[5] == "contents" && Directory.Exists(local))
            {
                p_Response.ContentType = "application/json";
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Directory.EnumerateFileSystemEntries(local).Select(Entry)));
            }
            else
            {
                p_Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}");
            }
            p_Response.OutputStream.Write(body, 0, body.Length);
        }

        private object Entry(string p_Local)
        {
            string path = p_Local.Substring(m_Root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            // Directory entries get no sha or download_url here; GitHub gives each one a sha and a
            // null download_url.
            if (Directory.Exists(p_Local))
                return new { type = "dir", name = Path.GetFileName(p_Local), path, size = 0 };

            byte[] content = File.ReadAllBytes(p_Local);
            byte[] header = Encoding.UTF8.GetBytes($"blob {content.Length}\0");
            string sha;
            using (SHA1 algorithm = SHA1.Create())
                sha = string.Concat(algorithm.ComputeHash(header.Concat(content).ToArray()).Select(b => b.ToString("x2")));

            return new { type = "file", name = Path.GetFileName(p_Local), path, sha, size = content.Length, download_url = new Uri(Address, "raw/" + path).ToString() };
        }

        public void Dispose() => m_Listener.Close();
    }
}
