using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>One printer to look up in the driver catalogue.</summary>
    public sealed class CloudQuery
    {
        public CloudQuery(string key, string name, string[] hardwareIds, string medium)
        {
            Key = key;
            Name = name;
            HardwareIds = hardwareIds ?? new string[0];
            Medium = medium;
        }

        /// <summary>What the answer is filed under (the printer's name in the survey).</summary>
        public string Key { get; }
        public string Name { get; }
        public IReadOnlyList<string> HardwareIds { get; }
        /// <summary>How the printer is connected ("usb", "lan", "com", …).</summary>
        public string Medium { get; }
    }

    /// <summary>Where a maker's driver package is downloaded from, when it is not in the catalogue itself.</summary>
    public sealed class CloudDownload
    {
        public string Url { get; set; }
        public string Sha256 { get; set; }
        /// <summary>The .inf inside the package to install.</summary>
        public string InfName { get; set; }
        /// <summary>The maker's terms, accepted once per maker.</summary>
        public string TermsUrl { get; set; }
    }

    /// <summary>The catalogue's answer for one printer.</summary>
    public sealed class CloudMatch
    {
        public string DisplayName { get; set; }
        public string Vendor { get; set; }
        public string PackageId { get; set; }
        public long SizeBytes { get; set; }
        public double Score { get; set; }
        /// <summary>Null when the package comes from the catalogue itself.</summary>
        public CloudDownload Download { get; set; }
        /// <summary>The roll width (mm) of a generic receipt driver, else null.</summary>
        public int? GenericReceipt { get; set; }
        public bool GenericLabel { get; set; }
        public bool IsGeneric { get; set; }
        /// <summary>True for an exact hardware-ID match.</summary>
        public bool Certain { get; set; }
        /// <summary>Close models the user may pick instead.</summary>
        public List<string> Choices { get; set; } = new List<string>();
    }

    /// <summary>
    /// The maker's driver catalogue, a JSON HTTP API under its base address: POST lookup (the printers, the
    /// OS build and architecture) answers <c>{"matches":{key: CloudMatch}}</c>; POST grant <c>{packageId}</c>
    /// answers <c>{"grant"}</c>; GET packages/{id}?grant=… sends the package zip.
    /// </summary>
    public static class DriverCloud
    {
        private const int Tries = 3;
        private const int AskTimeoutMs = 20000;

        // One client for the whole run; its long timeout is for package downloads, a question has its own.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>The Windows build, e.g. "10.0.19045.4291".</summary>
        public static string OsBuild()
        {
            // Without a manifest Windows tells .NET Framework it is 6.2, so the build is read where Windows keeps it.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object major = key?.GetValue("CurrentMajorVersionNumber"), minor = key?.GetValue("CurrentMinorVersionNumber");
                    object build = key?.GetValue("CurrentBuildNumber"), revision = key?.GetValue("UBR");
                    if (major != null && build != null) return major + "." + minor + "." + build + "." + (revision ?? 0);
                }
            }
            catch (Exception) { }
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>The architecture of Windows itself: "x64", "x86" or "arm64".</summary>
        public static string Arch()
        {
            // A 32-bit or emulated process sees its own architecture in PROCESSOR_ARCHITECTURE, the machine's in
            // PROCESSOR_ARCHITEW6432.
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (string.Equals(cpu, "ARM64", StringComparison.OrdinalIgnoreCase)) return "arm64";
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }

        /// <summary>
        /// Asks which driver fits each printer; a printer the catalogue knows nothing for has no entry. Tries a few
        /// times, calling <paramref name="onRetry"/> (the next try, why) before each new try; CATALOG_UNREACHABLE
        /// when no try got an answer, CATALOG_BAD_ANSWER when the answer makes no sense.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, CloudMatch>> LookupAsync(string baseUrl, IEnumerable<CloudQuery> queries,
            CancellationToken cancellationToken = default(CancellationToken), Action<int, string> onRetry = null)
        {
            var body = new JObject
            {
                ["os"] = OsBuild(),
                ["arch"] = Arch(),
                ["queries"] = new JArray(queries.Select(q => new JObject
                {
                    ["key"] = q.Key, ["name"] = q.Name, ["hardwareIds"] = new JArray(q.HardwareIds), ["medium"] = q.Medium
                })),
            };
            JToken answer = await AskAsync(baseUrl + "/lookup", body, null, cancellationToken, onRetry).ConfigureAwait(false);
            Dictionary<string, CloudMatch> matches = null;
            try { matches = ((answer as JObject)?["matches"] as JObject)?.ToObject<Dictionary<string, CloudMatch>>(); }
            catch (JsonException) { }
            if (matches == null || matches.Values.Any(m => m?.DisplayName == null || m.Choices == null))
                throw CommandException.Coded("CATALOG_BAD_ANSWER", "matches");
            return matches;
        }

        /// <summary>A one-time permission to download a catalogue package; GRANT_REFUSED when the catalogue says no.</summary>
        public static async Task<string> GrantAsync(string baseUrl, string packageId, CancellationToken cancellationToken)
        {
            var body = new JObject { ["packageId"] = packageId, ["os"] = OsBuild(), ["arch"] = Arch() };
            JToken answer = await AskAsync(baseUrl + "/grant", body, "GRANT_REFUSED", cancellationToken, null).ConfigureAwait(false);
            string grant = (answer as JObject)?["grant"]?.Type == JTokenType.String ? (string)answer["grant"] : null;
            return grant ?? throw CommandException.Coded("CATALOG_BAD_ANSWER", "grant");
        }

        /// <summary>A catalogue package, fetched with its grant; GRANT_REFUSED when the grant is not accepted.</summary>
        internal static Task<byte[]> DownloadPackageAsync(string baseUrl, string packageId, string grant, CancellationToken cancellationToken)
        {
            return DownloadAsync(baseUrl + "/packages/" + Uri.EscapeDataString(packageId) + "?grant=" + Uri.EscapeDataString(grant ?? string.Empty),
                                 "GRANT_REFUSED", cancellationToken);
        }

        /// <summary>Downloads a file whole; DOWNLOAD_FAILED when it cannot, <paramref name="forbiddenCode"/> on 401/403.</summary>
        internal static async Task<byte[]> DownloadAsync(string url, string forbiddenCode, CancellationToken cancellationToken)
        {
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    if (status == 401 || status == 403) throw CommandException.Coded(forbiddenCode, "HTTP " + status);
                    if (!response.IsSuccessStatusCode) throw CommandException.Coded("DOWNLOAD_FAILED", "HTTP " + status);
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException ex) { throw CommandException.Coded("DOWNLOAD_FAILED", Why(ex)); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { throw CommandException.Coded("DOWNLOAD_FAILED", "timeout"); }
        }

        // Posts the JSON body and reads a JSON answer. No answer at all (no connection, a timeout, a server error) is
        // tried again after a short pause; a 4xx is refusedCode (403/404, when given) or CATALOG_BAD_ANSWER at once.
        private static async Task<JToken> AskAsync(string url, JObject body, string refusedCode, CancellationToken cancellationToken,
                                                   Action<int, string> onRetry)
        {
            for (int attempt = 1; ; attempt++)
            {
                string why;
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    limit.CancelAfter(AskTimeoutMs);
                    try
                    {
                        using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                        using (HttpResponseMessage response = await Http.PostAsync(url, content, limit.Token).ConfigureAwait(false))
                        {
                            int status = (int)response.StatusCode;
                            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (refusedCode != null && (status == 403 || status == 404)) throw CommandException.Coded(refusedCode, "HTTP " + status);
                            if (status >= 400 && status < 500) throw CommandException.Coded("CATALOG_BAD_ANSWER", "HTTP " + status);
                            if (response.IsSuccessStatusCode)
                            {
                                try { return JToken.Parse(text); }
                                catch (JsonException) { throw CommandException.Coded("CATALOG_BAD_ANSWER", "not JSON"); }
                            }
                            why = "HTTP " + status;
                        }
                    }
                    catch (HttpRequestException ex) { why = Why(ex); }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { why = "timeout"; }
                }
                if (attempt == Tries) throw CommandException.Coded("CATALOG_UNREACHABLE", why);
                onRetry?.Invoke(attempt + 1, why);
                await Task.Delay(500 * attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // The innermost reason (e.g. "Connection refused") says more than HttpClient's own wrapper.
        private static string Why(Exception error)
        {
            while (error.InnerException != null) error = error.InnerException;
            return error.Message;
        }
    }
}
