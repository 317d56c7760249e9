/*
 * Appends JSON records, one per line, to a file named by the local date in the su-co folder under
 * WatchSetup.Folder, and reads back recent records as text. Append writes the record first and
 * then deletes any .jsonl file whose last write is older than Keep. Recent joins the lines of the
 * files written within the given number of days. Both methods swallow every exception, so logging
 * never throws to callers.
 */
using System;
using System.IO;
using System.Linq;

namespace DriverSetup.App
{
    /// <summary>
    /// Nhật ký sự cố: mỗi lần ghi thêm 1 dòng JSONL vào su-co\yyyy-MM-dd.jsonl trong
    /// thư mục của WatchSetup, giữ 30 ngày.
    /// </summary>
    internal static class IncidentLog
    {
        /// <summary>
        /// Age limit for pruning, measured from each file's last write time rather than from the
        /// date in its name.
        /// </summary>
        private static readonly TimeSpan Keep = TimeSpan.FromDays(30);

        public static string Folder
        {
            get { return Path.Combine(WatchSetup.Folder, "su-co"); }
        }

        public static void Append(Newtonsoft.Json.Linq.JObject line)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Formatting.None keeps each record on a single line, which the
                // one-record-per-line format relies on.
                File.AppendAllText(Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl"),
                                   line.ToString(Newtonsoft.Json.Formatting.None) + Environment.NewLine);
                foreach (string file in Directory.GetFiles(Folder, "*.jsonl")
                                                 .Where(f => DateTime.Now - File.GetLastWriteTime(f) > Keep))
                {
                    File.Delete(file);
                }
            }
            catch (Exception)
            {
                // Không chặn in vì không ghi được log.
            }
        }

        public static string Recent(int days = 7)
        {
            try
            {
                if (!Directory.Exists(Folder)) return string.Empty;
                // Ordinal sorting of yyyy-MM-dd names puts the oldest day first; with no
                // qualifying files the join gives an empty string.
                return string.Join(Environment.NewLine,
                    Directory.GetFiles(Folder, "*.jsonl")
                             .Where(f => DateTime.Now - File.GetLastWriteTime(f) <= TimeSpan.FromDays(days))
                             .OrderBy(f => f, StringComparer.Ordinal)
                             .SelectMany(File.ReadAllLines));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
