using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>Facts for the usage funnel: which printers appeared, how they were connected, why an install ended.</summary>
    public static class SetupFunnel
    {
        /// <summary>The download token in a downloaded file's zone identifier (its HostUrl's <c>token</c>); null when none.</summary>
        public static string DownloadToken(string zoneIdentifier)
        {
            var m = Regex.Match(zoneIdentifier ?? string.Empty, @"^HostUrl=\S*?[?&]token=([^&\s]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// The printers that appeared since the last scan and that the app did not make: installed by hand or by
        /// Windows meanwhile. The first scan has no baseline, so nothing has appeared yet.
        /// </summary>
        public static IEnumerable<InstalledPrinter> Appeared(List<string> seenBefore, List<InstalledPrinter> installed, List<string> madeByApp)
        {
            if (seenBefore.Count == 0) return new InstalledPrinter[0];
            var known = new HashSet<string>(seenBefore.Concat(madeByApp), StringComparer.OrdinalIgnoreCase);
            return installed.Where(p => !known.Contains(p.Name) && !p.Queues.Any(known.Contains)).ToList();
        }

        /// <summary>Why a plan row ended as it did: installed, failed, or the state it was left in.</summary>
        public static string OutcomeReason(SetupProposal proposal, bool? installOk)
        {
            if (installOk.HasValue) return installOk.Value ? "installed" : "failed";
            switch (proposal.State)
            {
                case SetupState.Ready: return "not-chosen";
                case SetupState.Candidate: return "uncertain-driver";
                case SetupState.NeedsPort: return "needs-port";
                default: return "no-driver";
            }
        }
    }

    public enum UpdateAction
    {
        /// <summary>Nothing newer.</summary>
        UpToDate,
        /// <summary>No decision could be made: the check failed or the feed says not to offer.</summary>
        Skip,
        Optional,
        Required
    }

    public sealed class UpdateDecision
    {
        public UpdateAction Action { get; set; }
        public bool HasDownload { get; set; }
        public string Version { get; set; }
        public string Reason { get; set; }
        public string Notes { get; set; }
        public long SizeBytes { get; set; }
    }

    public sealed class UpdateCheck
    {
        public UpdateDecision Decision { get; set; }
        /// <summary>The checked download, when one was asked for and succeeded.</summary>
        public string InstallerPath { get; set; }
        public string Failure { get; set; }
    }

    /// <summary>
    /// Asks the update feed (a JSON manifest: version, notes, required, offer, url, sizeBytes, sha256) whether a newer
    /// build exists, and downloads it when asked, checked by size and SHA-256.
    /// </summary>
    public sealed class UpdateClient : IDisposable
    {
        private readonly HttpClient _http;

        public UpdateClient(int timeoutMs)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        }

        public async Task<UpdateCheck> CheckAsync(string currentVersion, bool download, CancellationToken cancellationToken, string manifestUrl,
                                                  string installerPrefix = null)
        {
            JObject manifest;
            try
            {
                using (var response = await _http.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    manifest = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                return Skip("check failed", ex.Message);
            }
            var decision = Decide(currentVersion, manifest);
            var check = new UpdateCheck { Decision = decision };
            if (decision.Action == UpdateAction.Skip) check.Failure = decision.Reason;
            if (!download || !decision.HasDownload || (decision.Action != UpdateAction.Optional && decision.Action != UpdateAction.Required)) return check;
            try
            {
                byte[] file = await _http.GetByteArrayAsync((string)manifest["url"]).ConfigureAwait(false);
                string sha;
                using (var hash = SHA256.Create()) sha = string.Concat(hash.ComputeHash(file).Select(b => b.ToString("x2")));
                if (file.Length != decision.SizeBytes || !string.Equals(sha, (string)manifest["sha256"], StringComparison.OrdinalIgnoreCase))
                {
                    check.Failure = CoreText.Format("update.sai-ma", decision.Version);
                    return check;
                }
                string path = Path.Combine(Path.GetTempPath(), (installerPrefix ?? "update-") + decision.Version + ".exe");
                File.WriteAllBytes(path, file);
                check.InstallerPath = path;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                check.Failure = ex.Message;
            }
            return check;
        }

        /// <summary>
        /// Newer and required (or the running version is below the manifest's <c>minimum</c>): Required; newer: Optional;
        /// not newer: UpToDate; no readable version, or a feed that says not to offer: Skip.
        /// </summary>
        internal static UpdateDecision Decide(string currentVersion, JObject manifest)
        {
            if (!Version.TryParse((string)manifest["version"], out Version offered) || !Version.TryParse(currentVersion, out Version current))
                return Skip("bad manifest", "no version").Decision;
            if ((bool?)manifest["offer"] == false) return Skip("not offered", null).Decision;
            bool below = Version.TryParse((string)manifest["minimum"], out Version minimum) && current < minimum;
            return new UpdateDecision
            {
                Action = offered <= current ? UpdateAction.UpToDate : (bool?)manifest["required"] == true || below ? UpdateAction.Required : UpdateAction.Optional,
                // Only a newer build is there to take.
                HasDownload = offered > current && manifest["url"]?.Type == JTokenType.String,
                Version = offered.ToString(), Notes = (string)manifest["notes"], SizeBytes = (long?)manifest["sizeBytes"] ?? 0,
                Reason = offered <= current ? "up to date" : "newer " + offered
            };
        }

        private static UpdateCheck Skip(string reason, string failure)
        {
            return new UpdateCheck { Decision = new UpdateDecision { Action = UpdateAction.Skip, Reason = reason }, Failure = failure };
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
