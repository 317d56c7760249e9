// Stand-in for the program's update feed and its telemetry sink, in the servers role.
//   GET  /updates/manifest.json — the newest build: version, notes, required, offer from FOLDER/update.json (a person
//        may edit it; any field there wins, a wrong sha256 too), url, size and SHA-256 of the installer
//   GET  /updates/installer.exe — the installer: the program's own built exe
//   POST /telemetry/events — a batch {installId, version, env, events:[…]}, kept as one line of FOLDER/telemetry.jsonl;
//        a body that is no such batch gets 400
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaiMayIn.Hosts
{
    internal sealed class Updates
    {
        private readonly string _folder;
        private readonly string _installer;
        private readonly string _root;
        private readonly object _gate = new object();

        public Updates(string folder, string installer, string root)
        {
            _folder = folder;
            _installer = installer;
            _root = root;
        }

        public (int, string, byte[]) Serve(string method, string path, string body)
        {
            if (method == "GET" && path == "/updates/installer.exe") return (200, "application/octet-stream", File.ReadAllBytes(_installer));
            if (method == "GET" && path == "/updates/manifest.json")
            {
                byte[] exe = File.ReadAllBytes(_installer);
                string sha;
                using (var hash = SHA256.Create()) sha = string.Concat(hash.ComputeHash(exe).Select(b => b.ToString("x2")));
                var manifest = new JObject
                {
                    ["version"] = "1.0.0", ["notes"] = null, ["required"] = false, ["offer"] = true,
                    ["url"] = _root + "/updates/installer.exe", ["sizeBytes"] = exe.Length, ["sha256"] = sha
                };
                string edited = Path.Combine(_folder, "update.json");
                if (File.Exists(edited)) manifest.Merge(JObject.Parse(File.ReadAllText(edited)));
                return (200, "application/json", Encoding.UTF8.GetBytes(manifest.ToString()));
            }
            if (method == "POST" && path == "/telemetry/events")
            {
                JObject batch;
                try { batch = JObject.Parse(body); }
                catch (JsonException) { return (400, "text/plain", Encoding.UTF8.GetBytes("not JSON")); }
                if (!(batch["events"] is JArray)) return (400, "text/plain", Encoding.UTF8.GetBytes("no events"));
                lock (_gate) File.AppendAllText(Path.Combine(_folder, "telemetry.jsonl"), batch.ToString(Formatting.None) + "\n");
                return (200, "application/json", Encoding.UTF8.GetBytes("{}"));
            }
            return (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }
}
