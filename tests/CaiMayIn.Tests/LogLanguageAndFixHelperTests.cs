/*
 * Tests three pieces of the setup app: the daily incident log, the language table L, and
 * FixHelper's file-based request and answer. The assembly-wide attribute turns off parallel tests
 * for the whole project, because these tests and the others share the log folder, the saved
 * language choice, L's static state and the StandIn machine. Each test saves what it touches on
 * disk and puts it back afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DriverSetup.App;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaiMayIn.Tests
{
    /// <summary>
    /// IncidentLog writes one JSON line per entry into a file named by the day's date, and it
    /// prunes old files as it appends.
    /// </summary>
    public class IncidentLogTests
    {
        [Fact]
        public void AppendedLineComesBackAndOldFilesArePruned()
        {
            Directory.CreateDirectory(IncidentLog.Folder);
            // A file dated far back and last written 31 days ago is meant to be removed by the
            // next append.
            string old = Path.Combine(IncidentLog.Folder, "2000-01-01.jsonl");
            string today = Path.Combine(IncidentLog.Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl");
            // Today's real log is saved first, so the finally block can restore it or delete the
            // file the test created.
            bool hadToday = File.Exists(today);
            string before = hadToday ? File.ReadAllText(today) : null;
            try
            {
                File.WriteAllText(old, "{}\n");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
                // A fresh GUID makes the marker unique, so finding it in Recent proves that this
                // append wrote it.
                string marker = Guid.NewGuid().ToString("N");
                IncidentLog.Append(new JObject { ["test"] = marker });
                Assert.Contains(marker, IncidentLog.Recent());
                Assert.False(File.Exists(old));
            }
            finally
            {
                File.Delete(old);
                if (hadToday) File.WriteAllText(today, before);
                else File.Delete(today);
            }
        }
    }

    /// <summary>
    /// Changes L's current language and its saved choice file. Both are captured when the test
    /// starts and restored in Dispose.
    /// </summary>
    public class LanguageTests : IDisposable
    {
        private readonly string _startCode = L.Current;
        /// <summary>
        /// The choice file's path is private to L, so it is read by reflection.
        /// </summary>
        private readonly string _choicePath = (string)typeof(L).GetProperty("ChoicePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private readonly string _savedChoice;

        public LanguageTests()
        {
            _savedChoice = File.Exists(_choicePath) ? File.ReadAllText(_choicePath) : null;
        }

        public void Dispose()
        {
            // Restoring the starting language undoes UseForThisRun and Set calls, so later tests
            // keep their language.
            L.UseForThisRun(_startCode);
            if (_savedChoice != null) File.WriteAllText(_choicePath, _savedChoice);
            else File.Delete(_choicePath);
        }

        /// <summary>Puts one text into a loaded language, so the rules are tried on texts of the test's own.</summary>
        private static void SetText(string code, string key, string text)
        {
            // L keeps its loaded languages in a private static "All". Each has Code and a Texts
            // dictionary, which this helper writes into directly.
            var all = (IEnumerable)typeof(L).GetField("All", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (object language in all)
            {
                var type = language.GetType();
                if ((string)type.GetProperty("Code").GetValue(language) != code) continue;
                var texts = (System.Collections.Generic.Dictionary<string, string>)type.GetProperty("Texts").GetValue(language);
                texts[key] = text;
            }
        }

        [Fact]
        public void TextFallsBackFromCurrentToEnglishToVietnameseToEmpty()
        {
            // Texts for the fallback chain: one key only in Vietnamese, one in both, one empty in
            // English, and one key set nowhere.
            SetText("vi", "test.chi-tieng-viet", "chỉ tiếng Việt");
            SetText("en", "test.ca-hai", "both");
            SetText("vi", "test.ca-hai", "cả hai");
            SetText("en", "test.rong", "");
            SetText("vi", "test.rong", "rỗng bên Anh");

            L.UseForThisRun("vi");
            Assert.Equal("cả hai", L.T("test.ca-hai"));
            L.UseForThisRun("en");
            Assert.Equal("both", L.T("test.ca-hai"));
            Assert.Equal("chỉ tiếng Việt", L.T("test.chi-tieng-viet"));
            // An empty English text counts as missing, so the lookup falls through to Vietnamese.
            Assert.Equal("rỗng bên Anh", L.T("test.rong"));
            // A key found in no language gives an empty string, not the key and not an exception.
            Assert.Equal(string.Empty, L.T("test.khong-co"));
        }

        [Fact]
        public void FormatGivesTheRawTextWhenTheFormatIsBad()
        {
            SetText("vi", "test.dinh-dang", "{0} máy, {1} lỗi");
            L.UseForThisRun("vi");
            Assert.Equal("2 máy, 0 lỗi", L.F("test.dinh-dang", 2, 0));
            // One argument for a format that needs two would throw, so F returns the unformatted
            // text instead.
            Assert.Equal("{0} máy, {1} lỗi", L.F("test.dinh-dang", 2));
        }

        [Fact]
        public void SetSavesTheChoiceAndRaisesChangedButAnUnknownCodeChangesNothing()
        {
            L.UseForThisRun("vi");
            File.Delete(_choicePath);
            int raised = 0;
            Action count = () => raised++;
            L.Changed += count;
            try
            {
                // An unknown code leaves the current language unchanged, raises no Changed event
                // and writes no choice file.
                L.Set("xx");
                Assert.Equal("vi", L.Current);
                Assert.Equal(0, raised);
                Assert.False(File.Exists(_choicePath));

                L.Set("en");
                Assert.Equal("en", L.Current);
                Assert.Equal(1, raised);
                // A known code is saved in the choice file, which is read back trimmed.
                Assert.Equal("en", File.ReadAllText(_choicePath).Trim());
            }
            finally { L.Changed -= count; }
        }
    }

    /// <summary>
    /// FixHelper.Run reads a JSON request from the file path it is given and writes its answer next
    /// to it with ".out" appended.
    /// </summary>
    public class FixHelperTests
    {
        [Theory]
        [InlineData("{\"fix\":\"Nothing\",\"queues\":[\"Q\"]}")]
        [InlineData("{\"fix\":\"SetOnline\",\"queues\":[]}")]
        public void RunRefusesWhatIsNotACornerFix(string request)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, request);
                // Both requests, an unknown fix and a fix with no queues, return exit code 1 and
                // an answer with fixed false.
                Assert.Equal(1, FixHelper.Run(file));
                var answer = JObject.Parse(File.ReadAllText(file + ".out"));
                Assert.False(answer["fixed"].Value<bool>());
                Assert.Equal("not a corner fix", answer["error"].ToString());
            }
            finally
            {
                File.Delete(file);
                File.Delete(file + ".out");
            }
        }
    }
}
