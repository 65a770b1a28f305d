/*
 * Shared helpers. ConvertService turns database values into strings and Booleans without throwing
 * on null or DBNull. Log appends timestamped entries to one file per day, kept in a Log folder
 * beside the application.
 */
using System;
using System.IO;

namespace Torvoza.Core
{
    public static class ConvertService
    {
        /// <summary>null and DBNull give "".</summary>
        public static string ConvertToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        /// <summary>true, "true", 1 and "1" give true.</summary>
        public static bool ConvertToBool(object value)
        {
            // Trim lets " 1" or "True " count as true; any other text, such as "yes" or "2", gives
            // false. A bool true works because its ToString is "True".
            string text = ConvertToString(value).Trim();
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Appends dated entries to a log file in the application's folder.</summary>
    public class Log
    {
        public static readonly Log Instance = new Log();
        private static readonly object Gate = new object();

        public void SaveLog(string title, string text)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // A single shared lock keeps entries from different threads from interleaving in the
            // file.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + title + Environment.NewLine + text + Environment.NewLine);
            }
        }

        public void SaveLog(string title, Exception ex, string sql)
        {
            SaveLog(title, ex + Environment.NewLine + sql);
        }
    }
}
