using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace VelmeRio.Core
{
    /// <summary>Session log: every line goes to memory (SessionText), to the log file once Init
    ///  has run, to the console when EchoToConsole is set, and to Line subscribers.</summary>
    public static class Log
    {
        static readonly object Sync = new object();
        static readonly StringBuilder Session = new StringBuilder();

        /// <summary>
        /// ToString(3) gives major.minor.build.
        /// </summary>
        public static string AppVersion { get; } = ((Assembly.GetEntryAssembly() ?? typeof(Log).Assembly).GetName().Version ?? new Version(1, 0)).ToString(3);
        public static bool EchoToConsole { get; set; }
        public static LogLevel ConsoleLevel { get; set; } = LogLevel.Info;
        public static string Directory { get; private set; }
        public static string FilePath { get; private set; }
        public static event Action<LogLevel, string> Line;

        /// <summary>Opens this run's log file in dir; null means the default folder under the
        ///  user's local application data.</summary>
        public static void Init(string dir)
        {
            dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelmeRio", "logs");
            System.IO.Directory.CreateDirectory(dir);
            lock (Sync)
            {
                Directory = dir;
                // One file per Init, named by the local time to the second; two Inits in the same
                // second share a file.
                FilePath = Path.Combine(dir, "velmerio-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                // Lines logged before Init are written first, so the file holds the whole session.
                // A second Init copies them again into the new file.
                File.AppendAllText(FilePath, Session.ToString(), Encoding.UTF8);
            }
            I("log", "BELSAVEL Scan " + AppVersion + " on " + Environment.OSVersion + ", log " + FilePath);
        }

        public static void D(string tag, string text) { Write(LogLevel.Debug, tag, text); }
        public static void I(string tag, string text) { Write(LogLevel.Info, tag, text); }
        public static void W(string tag, string text) { Write(LogLevel.Warn, tag, text); }
        public static void E(string tag, string text) { Write(LogLevel.Error, tag, text); }

        /// <summary>A title line followed by the text, indented and cut to maxChars.</summary>
        public static void Block(LogLevel level, string tag, string title, string text, int maxChars)
        {
            text = text ?? "";
            // For example, 10 chars with maxChars 4 give the first 4 followed by "... (6 more
            // chars)".
            if (text.Length > maxChars) text = text.Substring(0, maxChars) + "... (" + (text.Length - maxChars) + " more chars)";
            // Every line of the text gets a four-space indent under the title.
            Write(level, tag, title + Environment.NewLine + "    " + text.Replace("\n", "\n    "));
        }

        public static string SessionText() { lock (Sync) return Session.ToString(); }

        static void Write(LogLevel level, string tag, string text)
        {
            string name = level == LogLevel.Debug ? "DBG" : level == LogLevel.Info ? "INF" : level == LogLevel.Warn ? "WRN" : "ERR";
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + name + " " + tag + ": " + text;
            lock (Sync)
            {
                Session.AppendLine(line);
                // File write errors are swallowed, so logging never throws; the line still stays
                // in memory.
                if (FilePath != null)
                    try { File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8); } catch { }
                if (EchoToConsole && level >= ConsoleLevel) Console.WriteLine(line);
            }
            // Handlers run outside the lock, so a slow one does not hold up other threads. They
            // may see lines in a different order than the file does.
            Line?.Invoke(level, line);
        }
    }
}
