using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>Facts for the usage funnel: which printers appeared, how they were connected, why an install ended.</summary>
    public static class SetupFunnel
    {
        public static string DownloadToken(string zoneIdentifier) => throw new NotImplementedException("update");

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

    /// <summary>Asks the update feed whether a newer build exists and downloads it.</summary>
    public sealed class UpdateClient : IDisposable
    {
        public UpdateClient(int timeoutMs) => throw new NotImplementedException("update");

        public Task<UpdateCheck> CheckAsync(string currentVersion, bool download, CancellationToken cancellationToken, string manifestUrl,
                                            string installerPrefix = null) => throw new NotImplementedException("update");

        public void Dispose()
        {
        }
    }
}
