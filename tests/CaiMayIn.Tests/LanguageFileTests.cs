using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DriverSetup.App;
using Xunit;

namespace CaiMayIn.Tests
{
    public class LanguageFileTests
    {
        /// <summary>
        /// Every literal key of an L.T / L.F / CoreText.Format call in src/ has a text in Vietnamese and in English, and
        /// an L.F or CoreText.Format text uses exactly the placeholders {0}..{n-1} for the n arguments its callers pass.
        /// </summary>
        [Fact]
        public void EveryKeyTheCodeUsesHasItsTextInBothLanguages()
        {
            // CodeBase, not Location: the test runner may run a shadow copy of the assembly from a temp folder.
            string root = Path.GetDirectoryName(new System.Uri(typeof(LanguageFileTests).Assembly.CodeBase).LocalPath);
            while (root != null && !File.Exists(Path.Combine(root, "src", "CaiMayIn.csproj")))
                root = Path.GetDirectoryName(root);
            Assert.NotNull(root);

            var languages = L.KeysByLanguage();
            var problems = new List<string>();
            int calls = 0;
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
            {
                string code = File.ReadAllText(file);
                // The key must be a whole literal: "error." + code is a dynamic key and is left out.
                foreach (Match call in Regex.Matches(code, @"\b(L\.T|L\.F|CoreText\.Format)\(\s*""([^""\\]*)""\s*[,)]"))
                {
                    string key = call.Groups[2].Value;
                    if (key.Length == 0) continue;
                    calls++;
                    int args = call.Groups[1].Value != "L.T" ? ArgumentCount(code, call.Index + call.Groups[1].Length) - 1 : -1;
                    foreach (string language in new[] { "vi", "en" })
                    {
                        string text = L.Raw(language, key);
                        if (!languages.ContainsKey(language) || !languages[language].Contains(key) || text == null)
                        {
                            problems.Add(language + ": no text for " + key);
                            continue;
                        }
                        if (args < 0) continue;
                        var used = Regex.Matches(text, @"\{(\d+)\}").Cast<Match>()
                                        .Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(n => n);
                        if (!used.SequenceEqual(Enumerable.Range(0, args)))
                            problems.Add(language + ": " + key + " is called with " + args + " arguments in "
                                         + Path.GetFileName(file) + " but its text uses {" + string.Join("},{", used) + "}");
                    }
                }
            }
            Assert.True(calls > 100, "Found only " + calls + " calls under " + root);
            Assert.Empty(problems);
        }

        /// <summary>Counts the top-level arguments of the call whose '(' is at <paramref name="open"/>.</summary>
        private static int ArgumentCount(string code, int open)
        {
            int depth = 0, commas = 0;
            for (int i = open; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'')
                {
                    // Skips a string or char literal; a verbatim string doubles its quotes instead of escaping.
                    bool verbatim = c == '"' && code[i - 1] == '@';
                    for (i++; i < code.Length; i++)
                    {
                        if (!verbatim && code[i] == '\\') i++;
                        else if (code[i] == c && verbatim && i + 1 < code.Length && code[i + 1] == c) i++;
                        else if (code[i] == c) break;
                    }
                }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}')
                {
                    if (--depth == 0) return commas + 1;
                }
                else if (c == ',' && depth == 1) commas++;
            }
            return commas + 1;
        }
    }
}
