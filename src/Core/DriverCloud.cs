using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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

    /// <summary>The maker's driver catalogue.</summary>
    public static class DriverCloud
    {
        public static string OsBuild() => throw new NotImplementedException("update");

        public static string Arch() => throw new NotImplementedException("update");

        public static Task<IReadOnlyDictionary<string, CloudMatch>> LookupAsync(string baseUrl, IEnumerable<CloudQuery> queries,
            CancellationToken cancellationToken = default(CancellationToken), Action<int, string> onRetry = null) => throw new NotImplementedException("catalog");

        public static Task<string> GrantAsync(string baseUrl, string packageId, CancellationToken cancellationToken) => throw new NotImplementedException("catalog");
    }
}
