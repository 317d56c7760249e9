using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SupportAgent.Core
{
    /// <summary>Facts for the usage funnel: which printers appeared, how they were connected, why an install ended.</summary>
    public static class SetupFunnel
    {
        public static string DownloadToken(string zoneIdentifier) => throw new NotImplementedException("update");

        public static IEnumerable<InstalledPrinter> Appeared(List<string> seenBefore, List<InstalledPrinter> installed, List<string> madeByApp) => throw new NotImplementedException("plan");

        public static string Connection(string port) => throw new NotImplementedException("plan");

        public static string OutcomeReason(SetupProposal proposal, bool? installOk) => throw new NotImplementedException("plan");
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
