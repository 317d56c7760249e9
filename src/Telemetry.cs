/*
 * Collects usage events in an in-memory queue shared under one lock, posts them in batches to a
 * settable endpoint, and saves unsent events to a JSON file so the next launch can resend them.
 * Init must run first: it reads the marker file that turns sending off, loads or creates the
 * install id, records a first-start event for a new id, and reloads the saved queue. Record and
 * TrySend append events. FlushAsync drains the queue from the front and removes a batch only after
 * the server accepts it. FlushBeforeExit waits a bounded time for that, then Save writes whatever
 * is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>
    /// Anonymous usage telemetry for the driver-setup client.
    /// </summary>
    internal static class Telemetry
    {
        public static string Endpoint { get; set; } = "https://api.telemetry-service.example/api/driver-setup/events";

        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrileZaAI", "CaiMayIn");
        private static string IdPath { get { return Path.Combine(Folder, "id"); } }
        private static string OffPath { get { return Path.Combine(Folder, "thong-ke-tat"); } }
        private static string QueuePath { get { return Path.Combine(Folder, "cho-gui.json"); } }
        /// <summary>
        /// Caps the queue: Record and TrySend drop the oldest events beyond this count, and Init
        /// reloads at most this many.
        /// </summary>
        private const int MaxPending = 200;
        private const int BatchSize = 50;

        private static bool _enabled = true;
        private static string _installId;
        private static readonly object Gate = new object();
        private static readonly List<JObject> Pending = new List<JObject>();
        /// <summary>
        /// Swapped with Interlocked rather than guarded by Gate, so FlushAsync can test and claim
        /// it atomically without holding a lock across its awaits.
        /// </summary>
        private static int _sending;    // 0 idle, 1 sending (a flush is never run twice at once)

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Only the marker file's presence matters; its content is never read.
                _enabled = !File.Exists(OffPath);
                Guid stored;
                // A missing, unreadable or malformed id file falls through to a new id, which also
                // queues a new first-start event.
                if (File.Exists(IdPath) && Guid.TryParse(File.ReadAllText(IdPath).Trim(), out stored))
                {
                    _installId = stored.ToString();
                }
                else
                {
                    // The id is set before Record runs. Record checks _enabled, which was already
                    // read above, so no first-start event is queued while the marker exists.
                    _installId = Guid.NewGuid().ToString();
                    File.WriteAllText(IdPath, _installId);   // a random id, not a machine id
                    // The first start says which download it came from.
                    Record("first-start", new JObject { ["token"] = DownloadTokenOf(SelfUpdate.CurrentPath) });
                }
                if (_enabled && File.Exists(QueuePath))
                {
                    // Non-object entries are skipped. A file that fails to parse throws into the
                    // catch below before anything is added.
                    var saved = JArray.Parse(File.ReadAllText(QueuePath)).OfType<JObject>().Take(MaxPending);
                    foreach (var s in saved) Pending.Add(s);
                }
                // The file is removed whether or not it was loaded, since its events now live only
                // in memory; Save rewrites it at exit.
                File.Delete(QueuePath);
            }
            catch (Exception)
            {
                // If a failure came before an id was set, a fresh, unstored id is used for this
                // run, so posts from it still carry one.
                if (_installId == null) _installId = Guid.NewGuid().ToString();
            }
        }

        /// <summary>Whether anonymous usage statistics are being sent.</summary>
        public static bool Enabled
        {
            get { return _enabled; }
            set
            {
                // The flag changes before the file write, so the choice holds for this process
                // even if persisting it fails.
                _enabled = value;
                try
                {
                    if (value) File.Delete(OffPath);
                    else
                    {
                        File.WriteAllText(OffPath, "anonymous statistics turned off by the user");
                        // Turning sending off also discards queued events, both in memory and on
                        // disk.
                        lock (Gate) { Pending.Clear(); }
                        File.Delete(QueuePath);
                    }
                }
                catch (Exception) { /* a preference that does not persist is not worth crashing over */ }
            }
        }

        /// <summary>Queues one event to be sent later.</summary>
        public static void Record(string kind, JObject data = null)
        {
            if (!_enabled) return;
            var ev = new JObject
            {
                ["kind"] = kind,
                ["at"] = DateTime.UtcNow.ToString("o"),
                ["data"] = data ?? new JObject()
            };
            lock (Gate)
            {
                Pending.Add(ev);
                // Example: with 201 queued events, RemoveRange(0, 1) drops the single oldest one.
                if (Pending.Count > MaxPending) Pending.RemoveRange(0, Pending.Count - MaxPending);
            }
        }

        /// <summary>
        /// Sends one event now, best-effort, with whatever else is queued; what cannot go now is kept
        /// for the next launch. The key travels with the event, so a resent copy is recognisable.
        /// </summary>
        public static void TrySend(string key, JObject data)
        {
            if (!_enabled) return;
            // The kind is the key up to its first dash, so "install-3" gives "install". A key with
            // no dash, or one that starts with a dash, is used whole.
            int dash = key.IndexOf('-');
            var ev = new JObject
            {
                ["kind"] = dash > 0 ? key.Substring(0, dash) : key,
                ["key"] = key,
                ["at"] = DateTime.UtcNow.ToString("o"),
                ["data"] = data ?? new JObject()
            };
            lock (Gate)
            {
                Pending.Add(ev);
                if (Pending.Count > MaxPending) Pending.RemoveRange(0, Pending.Count - MaxPending);
            }
            // Blocks the caller for up to about 3.5 seconds, then saves the remainder, so the
            // event survives even if the process ends soon after.
            FlushBeforeExit(3000);
        }

        /// <summary>Sends the queue in the background; never blocks, never throws.</summary>
        public static void FlushSoon() { _ = FlushAsync(10000); }

        public static async Task FlushAsync(int timeoutMs = 10000)
        {
            // A second caller returns at once instead of waiting. The finally block clears the
            // flag even when sending fails.
            if (!_enabled || Interlocked.Exchange(ref _sending, 1) == 1) return;
            try
            {
                while (true)
                {
                    List<JObject> batch;
                    // The batch is copied under the lock, and the lock is released before the
                    // network call, so Record can keep appending during the send.
                    lock (Gate) { batch = Pending.Take(BatchSize).ToList(); }
                    if (batch.Count == 0) break;
                    // A failed send stops the loop and leaves the batch at the front for a later
                    // flush or for Save.
                    if (!(await SendAsync(batch, timeoutMs).ConfigureAwait(false))) break;
                    // Removes from the front by count, because the batch was the oldest events.
                    // Math.Min covers a queue that shrank meanwhile, for example when Enabled is
                    // set to false and clears it.
                    lock (Gate) { Pending.RemoveRange(0, Math.Min(batch.Count, Pending.Count)); }
                }
            }
            finally { Interlocked.Exchange(ref _sending, 0); }
        }

        /// <summary>Before the client closes: push what it can now, keep the rest for next launch.</summary>
        public static void FlushBeforeExit(int timeoutMs)
        {
            // Task.Run starts the flush off the calling thread before the synchronous Wait. The
            // extra 500 ms lets the HTTP timeout fire first. Whatever the outcome, including a
            // timeout, control reaches Save.
            try { Task.Run(() => FlushAsync(timeoutMs)).Wait(timeoutMs + 500); } catch (Exception) { }
            Save();
        }

        private static void Save()
        {
            try
            {
                List<JObject> left;
                lock (Gate) { left = Pending.ToList(); }
                // When the queue is empty or sending is off, the file is deleted, so the next Init
                // reloads nothing.
                if (!_enabled || left.Count == 0) { File.Delete(QueuePath); return; }
                // Writes a single JSON array in UTF-8 without a byte order mark, the shape Init
                // parses.
                File.WriteAllText(QueuePath, new JArray(left).ToString(Formatting.None), new UTF8Encoding(false));
            }
            catch (Exception) { /* losing some statistics is not worth a broken close */ }
        }

        /// <summary>
        /// Returns true when the batch may be dropped from the queue, and false when it should be
        /// kept.
        /// </summary>
        private static async Task<bool> SendAsync(List<JObject> events, int timeoutMs)
        {
            var body = new JObject
            {
                ["installId"] = _installId,
                ["version"] = SelfUpdate.CurrentVersion,
                ["env"] = EnvFacts(),
                ["events"] = new JArray(events)
            };
            try
            {
                // A new HttpClient is created per batch to carry the timeout. A 400 response also
                // counts as delivered, so a batch the server rejects is not resent; any other
                // status, or an exception, keeps it queued.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = await http.PostAsync(Endpoint, content).ConfigureAwait(false))
                    return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest;
            }
            catch (Exception) { return false; }   // keep the batch; try again next launch
        }

        private static JObject EnvFacts()
        {
            var env = new JObject { ["osBuild"] = DriverCloud.OsBuild(), ["arch"] = DriverCloud.Arch() };
            try
            {
                // Screen and DPI facts are optional: if reading them fails, only the OS build and
                // architecture are sent.
                var b = Screen.PrimaryScreen?.Bounds;
                if (b.HasValue)
                {
                    // Formatted as width x height, for example 1920x1080.
                    env["screen"] = b.Value.Width + "x" + b.Value.Height;
                }
                // Percent scaling relative to 96 DPI: a Dpi of 144 gives 144 / 96 × 100 = 150.
                env["dpiScale"] = (int)Math.Round(UiFit.Dpi / 96f * 100);
            }
            catch (Exception) { }
            return env;
        }

        /// <summary>Family of a printer port.</summary>
        public static string ConnectionOf(string port)
        {
            // Null counts as empty and case is ignored, so "usb001" gives "usb".
            var p = (port ?? string.Empty).Trim().ToUpperInvariant();
            if (p.StartsWith("USB")) return "usb";
            if (p.StartsWith("COM")) return "com";
            if (p.StartsWith("IP_") || p.StartsWith("WSD") || Regex.IsMatch(p, @"^\d{1,3}(\.\d{1,3}){3}")) return "lan";
            return "other";
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Win32 values for read access, shared reading, and opening only an existing file, so a
        /// missing stream fails rather than being created.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x1;
        private const uint OpenExisting = 0x3;

        /// <summary>
        /// The download token of a downloaded setup.exe, read from its
        /// "Zone.Identifier" alternate data stream.
        /// </summary>
        public static string DownloadTokenOf(string exePath)
        {
            try
            {
                // Opens the stream by its "path:stream" name through the native call, then wraps
                // the handle in a FileStream.
                using (var h = CreateFile(exePath + ":Zone.Identifier", GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    // An invalid handle, as when the file carries no such stream, yields null.
                    if (h.IsInvalid) return null;
                    using (var fs = new FileStream(h, FileAccess.Read))
                    using (var reader = new StreamReader(fs))
                    {
                        // Reads at most the first 4096 characters and hands that text whole to
                        // SetupFunnel.DownloadToken.
                        char[] buf = new char[4096];
                        int n = reader.ReadBlock(buf, 0, buf.Length);
                        return SetupFunnel.DownloadToken(new string(buf, 0, n));
                    }
                }
            }
            catch (Exception) { return null; }   // no stream, or no read access to it
        }
    }
}
