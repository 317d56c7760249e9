// Stand-in for the maker's driver catalogue and for the printer makers' own download sites, from
// catalog.json. Each package is a zip made at start from text: an .inf declaring its model and hardware IDs and a
// text security catalogue (.cat) naming who signed it; the sizes and SHA-256 it hands out are those of the zips.
//   POST /catalog/lookup {os, arch, queries:[{key, name, hardwareIds, medium}]} → {matches:{key: match}}
//   POST /catalog/grant {packageId, os, arch} → {grant}; GET /catalog/packages/ID?grant=G → the zip
//   GET  /vendor/SITE/ID.zip and /vendor/SITE/terms → a maker's package and its terms page
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaiMayIn.Hosts
{
    /// <summary>
    /// A driver package of catalog.json, with its zip. Site: the maker's site it is downloaded from (null: the
    /// catalogue serves it); Receipt (roll mm) or Label: a generic driver.
    /// </summary>
    internal sealed class Package
    {
        public string Id, Name, Vendor, Signer, Site, Sha256;
        public string[] HardwareIds = new string[0];
        public int? Receipt;
        public bool Label;
        [JsonIgnore] public byte[] Zip;
    }

    internal sealed class Catalog
    {
        private static readonly string[] ReceiptWords = { "pos", "receipt", "bill", "thermal", "nhiệt", "hóa", "đơn" };
        private static readonly string[] LabelWords = { "label", "tem", "barcode", "nhãn" };
        private static readonly string[] Filler = { "printer", "máy", "in", "usb", "mm", "58", "80", "58mm", "80mm" };

        private readonly List<Package> _packages;
        private readonly string _root;
        private readonly ConcurrentDictionary<string, string> _grants = new ConcurrentDictionary<string, string>();

        public Catalog(string file, string root)
        {
            _root = root;
            _packages = JObject.Parse(File.ReadAllText(file))["packages"].ToObject<List<Package>>();
            foreach (Package package in _packages)
            {
                package.Zip = MakeZip(package);
                using (SHA256 sha = SHA256.Create()) package.Sha256 = string.Concat(sha.ComputeHash(package.Zip).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>The answer to one request (404 for a path that is none of the catalogue's or the sites').</summary>
        public (int, string, byte[]) Serve(string method, string path, string grant, string body)
        {
            string[] parts = path.Trim('/').Split('/');
            string part = parts.Length == 3 ? parts[2] : null;
            if (method == "POST" && (path == "/catalog/lookup" || path == "/catalog/grant"))
            {
                JObject request;
                try { request = JObject.Parse(body); }
                catch (JsonException) { return Json(400, new JObject { ["error"] = "not JSON" }); }
                if (request["os"] == null || request["arch"] == null) return Json(400, new JObject { ["error"] = "os and arch are needed" });
                if (path == "/catalog/lookup") return Json(200, new JObject { ["matches"] = Lookup(request["queries"]) });
                Package granted = _packages.FirstOrDefault(p => p.Id == (string)request["packageId"] && p.Site == null);
                if (granted == null) return Json(404, new JObject { ["error"] = "no such package" });
                grant = Guid.NewGuid().ToString("N");
                _grants[grant] = granted.Id;
                return Json(200, new JObject { ["grant"] = grant });
            }
            if (method == "GET" && part != null && parts[0] == "catalog" && parts[1] == "packages" && _packages.Any(p => p.Id == part && p.Site == null))
                return _grants.TryGetValue(grant ?? string.Empty, out string id) && id == part
                    ? (200, "application/zip", _packages.First(p => p.Id == id).Zip) : Json(403, new JObject { ["error"] = "no grant for this package" });
            Package sold = _packages.FirstOrDefault(p => part != null && parts[0] == "vendor" && p.Site == parts[1] && (part == p.Id + ".zip" || part == "terms"));
            if (method != "GET" || sold == null) return (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            return part == "terms"
                ? (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<h1>" + sold.Vendor + " driver licence</h1><p>Stand-in terms.</p>"))
                : (200, "application/zip", sold.Zip);
        }

        // An exact hardware ID is certain; a name made only of receipt or label words gets a generic driver; else the
        // closest model name (with or without its maker's name), uncertain, with the other close models as choices;
        // else the query has no entry.
        private JObject Lookup(JToken queries)
        {
            var matches = new JObject();
            foreach (JToken query in queries ?? new JArray())
            {
                string name = (string)query["name"];
                string[] ids = query["hardwareIds"]?.ToObject<string[]>() ?? new string[0];
                Package exact = _packages.FirstOrDefault(p => p.HardwareIds.Intersect(ids, StringComparer.OrdinalIgnoreCase).Any());
                Package generic = exact == null ? Generic(name) : null;
                var close = _packages.Where(p => name != null && p.Receipt == null && !p.Label)
                    .Select(p => (Package: p, Score: Math.Round(Math.Max(Similarity(name, p.Name), Similarity(name, Model(p))), 2)))
                    .Where(s => s.Score >= 0.5).OrderByDescending(s => s.Score).ToList();
                JObject match = exact != null ? Match(exact, 1, true, new string[0])
                              : generic != null ? Match(generic, 0.5, false, new string[0])
                              : close.Count > 0 && close[0].Score >= 0.6 ? Match(close[0].Package, close[0].Score, false, close.Skip(1).Take(4).Select(s => s.Package.Name))
                              : null;
                if (match != null) matches[(string)query["key"]] = match;
            }
            return matches;
        }

        private JObject Match(Package package, double score, bool certain, IEnumerable<string> choices)
        {
            string site = _root + "/vendor/" + package.Site + "/";
            return new JObject
            {
                ["displayName"] = package.Name, ["vendor"] = package.Vendor, ["packageId"] = package.Id, ["sizeBytes"] = package.Zip.Length,
                ["score"] = score, ["certain"] = certain, ["choices"] = new JArray(choices),
                ["genericReceipt"] = package.Receipt, ["genericLabel"] = package.Label, ["isGeneric"] = package.Receipt != null || package.Label,
                ["download"] = package.Site == null ? null : new JObject
                {
                    ["url"] = site + package.Id + ".zip", ["sha256"] = package.Sha256, ["infName"] = package.Id + ".inf", ["termsUrl"] = site + "terms"
                },
            };
        }

        private Package Generic(string name)
        {
            string[] words = Regex.Split((name ?? string.Empty).ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
            if (words.Length == 0 || words.Any(w => !ReceiptWords.Contains(w) && !LabelWords.Contains(w) && !Filler.Contains(w))) return null;
            if (words.Any(LabelWords.Contains)) return _packages.FirstOrDefault(p => p.Label);
            int roll = words.Any(w => w.StartsWith("58")) ? 58 : 80;
            return words.Any(ReceiptWords.Contains) ? _packages.FirstOrDefault(p => p.Receipt == roll) : null;
        }

        // The catalogue name without the maker's name in front of it.
        private static string Model(Package package)
        {
            return package.Name.StartsWith(package.Vendor + " ", StringComparison.OrdinalIgnoreCase) ? package.Name.Substring(package.Vendor.Length + 1) : package.Name;
        }

        // Dice's coefficient over the letter pairs of the two names (letters and digits only); a pair of the second
        // name is used up by the first pair of the first that matches it.
        private static double Similarity(string a, string b)
        {
            List<string> x = Pairs(a), y = Pairs(b);
            int total = x.Count + y.Count;
            return total == 0 ? 0 : 2.0 * x.Count(pair => y.Remove(pair)) / total;
        }

        private static List<string> Pairs(string name)
        {
            string text = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", string.Empty);
            return Enumerable.Range(0, Math.Max(0, text.Length - 1)).Select(i => text.Substring(i, 2)).ToList();
        }

        private static byte[] MakeZip(Package package)
        {
            string models = "\"%Model%\"=Install" + string.Concat(package.HardwareIds.Select(id => "," + id)) + "\r\n";
            string inf = "; Driver package stand-in made by stubs/Hosts from catalog.json.\r\n[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\n"
                         + "Provider=%Vendor%\r\nCatalogFile=" + package.Id + ".cat\r\nDriverVer=01/15/2026,1.0.0.0\r\n\r\n[Manufacturer]\r\n"
                         + "%Vendor%=Models,NTamd64,NTarm64\r\n\r\n[Models.NTamd64]\r\n" + models + "\r\n[Models.NTarm64]\r\n" + models
                         + "\r\n[Install]\r\nInclude=ntprint.inf\r\n\r\n[Strings]\r\nVendor=\"" + package.Vendor + "\"\r\nModel=\"" + package.Name + "\"\r\n";
            string cat = "; Security catalogue stand-in (text).\r\nSigner: " + package.Signer + "\r\nFile: " + package.Id + ".inf\r\n";
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var (file, text) in new[] { (".inf", inf), (".cat", cat) })
                        using (var writer = new StreamWriter(zip.CreateEntry(package.Id + file).Open(), new UTF8Encoding(false))) writer.Write(text);
                }
                return memory.ToArray();
            }
        }

        private static (int, string, byte[]) Json(int status, JObject body)
        {
            return (status, "application/json", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }
    }
}
