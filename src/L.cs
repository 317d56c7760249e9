/*
 * Loads every translation embedded as a lang.<code>.json resource, keeps one language as current,
 * and answers text lookups with fallbacks. Load runs once when the type is first used. Init picks
 * the saved choice, the system UI language or English, then routes CoreText.Translate to the
 * current language. Set changes and saves the choice and raises Changed, while UseForThisRun
 * switches without saving or raising it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace DriverSetup.App
{
    internal static class L
    {
        private sealed class Language
        {
            public Language(string code, string name, int order,
                            Dictionary<string, string> texts, Image flag)
            {
                Code = code; Name = name; Order = order; Texts = texts; Flag = flag;
            }
            public string Code { get; }
            public string Name { get; }
            public int Order { get; }
            public Dictionary<string, string> Texts { get; }
            public Image Flag { get; }
        }

        private static readonly List<Language> All = Load();
        /// <summary>
        /// Default before Init: "vi", else the first loaded language, else an empty placeholder, so
        /// _current is never null.
        /// </summary>
        private static Language _current = All.FirstOrDefault(l => l.Code == "vi")
                                           ?? All.FirstOrDefault()
                                           ?? new Language("vi", "Tiếng Việt", 0, new Dictionary<string, string>(), null);

        private static string ChoicePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "PrileZaAI", "CaiMayIn", "ngon-ngu");
            }
        }

        public static event Action Changed;

        /// <summary>Các ngôn ngữ có bản dịch: (mã, tên hiển thị).</summary>
        public static IReadOnlyList<(string Code, string Name)> Languages
        {
            get { return All.Select(l => (l.Code, l.Name)).ToList(); }
        }

        public static string Current { get { return _current.Code; } }

        /// <summary>True while the current language is written right to left (Arabic).</summary>
        public static bool IsArabic { get { return _current.Code == "ar"; } }

        public static void Init()
        {
            string saved = null;
            try { if (File.Exists(ChoicePath)) saved = File.ReadAllText(ChoicePath).Trim(); }
            catch (Exception) { }

            string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Example: with nothing saved and no resource for the system language, "en" is chosen;
            // if "en" is missing too, the field's default stays.
            _current = Find(saved) ?? Find(sys) ?? Find("en") ?? _current;

            // The lambda reads _current on each call, so later switches reach CoreText without
            // hooking again; it returns null for missing or empty keys instead of falling back.
            SupportAgent.Core.CoreText.Translate = key => Text(_current, key);
        }

        public static void UseForThisRun(string code)
        {
            Language l = Find(code);
            if (l != null) _current = l;
        }

        public static void Set(string code)
        {
            Language l = Find(code);
            // An unknown code or the already current language does nothing: no write and no
            // Changed event.
            if (l == null || l == _current) return;
            _current = l;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ChoicePath));
                // A failed write is ignored; the switch still holds for this run and Changed still
                // fires.
                File.WriteAllText(ChoicePath, code);
            }
            catch (Exception) { }
            if (Changed != null) Changed();
        }

        /// <summary>Cờ của ngôn ngữ (từ tài nguyên lang.&lt;mã&gt;.png).</summary>
        public static Image Flag(string code)
        {
            Language l = Find(code);
            return l == null ? null : l.Flag;
        }

        public static string T(string key)
        {
            // Lookup order is current language, "en", "vi", then an empty string; an empty value
            // counts as missing at each step.
            return Text(_current, key) ?? Text(Find("en"), key) ?? Text(Find("vi"), key) ?? string.Empty;
        }

        public static string F(string key, params object[] args)
        {
            string s = T(key);
            // A malformed format string, or one asking for more arguments than given, returns the
            // unformatted text instead of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, s, args); }
            catch (FormatException) { return s; }
        }

        internal static IReadOnlyDictionary<string, IReadOnlyCollection<string>> KeysByLanguage()
        {
            return All.ToDictionary(l => l.Code, l => (IReadOnlyCollection<string>)l.Texts.Keys.ToList());
        }

        internal static string Raw(string code, string key)
        {
            return Text(Find(code), key);
        }

        private static Language Find(string code)
        {
            return code == null ? null
                : All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        private static string Text(Language language, string key)
        {
            string value;
            // A null language, a missing key and an empty value all give null, so callers can
            // chain fallbacks with ??.
            return language != null && language.Texts.TryGetValue(key, out value) && value.Length > 0 ? value : null;
        }

        private static List<Language> Load()
        {
            var list = new List<Language>();
            Assembly asm = typeof(L).Assembly;
            foreach (string resName in asm.GetManifestResourceNames()
                                          .Where(n => n.StartsWith("lang.", StringComparison.Ordinal)
                                                     && n.EndsWith(".json", StringComparison.Ordinal)))
            {
                try
                {
                    // Drops the five-character "lang." prefix and ".json" suffix: "lang.en.json"
                    // gives "en".
                    string code = resName.Substring(5, resName.Length - 10);
                    JObject obj;
                    using (Stream s = asm.GetManifestResourceStream(resName))
                    using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                        obj = JObject.Parse(r.ReadToEnd());

                    // Keys starting with "_" hold metadata such as _name and _order; they and
                    // non-string values are left out of the texts.
                    var texts = obj.Properties()
                                   .Where(p => !p.Name.StartsWith("_", StringComparison.Ordinal)
                                               && p.Value.Type == JTokenType.String)
                                   .ToDictionary(p => p.Name, p => p.Value.ToString());

                    Image flag = null;
                    // The flag is optional; copying it into a new Bitmap keeps it usable after the
                    // stream is disposed.
                    using (Stream s = asm.GetManifestResourceStream("lang." + code + ".png"))
                        if (s != null) using (Image image = Image.FromStream(s)) flag = new Bitmap(image);

                    list.Add(new Language(
                        code,
                        obj["_name"] == null ? code : obj["_name"].ToString(),
                        obj["_order"] != null && obj["_order"].Type == JTokenType.Integer
                            ? obj["_order"].Value<int>() : 99,
                        texts, flag));
                }
                catch (Exception) { }
            }
            // Orders tie-break on code, e.g. "fr" and "de" both at 99 give "de" first.
            return list.OrderBy(l => l.Order).ThenBy(l => l.Code, StringComparer.Ordinal).ToList();
        }
    }
}
