/*
 * Writes timestamped diagnostic lines to the debugger output and to a log file, and no failure in
 * it escapes to the caller. Each write formats the line and sends it to OutputDebugString. Then,
 * under one lock, it resolves the file path, adds the session header on first use and appends the
 * line. The path is probed from two candidate directories and cached once a probe succeeds. Until
 * then every write retries the probe and otherwise reaches only the debugger.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BRALEVEX.OutlookAddin.Infrastructure
{
    /// <summary>
    /// Falllogger fuer Sidebar-Abstuerze ganz ohne laufenden Debugger.
    /// Schreibt nach <c>%LOCALAPPDATA%\BRALEVEX\outlook-addin.log</c>, ersatzweise
    /// in das Temp-Verzeichnis. Fehlschlaege bleiben bewusst stumm, ein
    /// Diagnose-Tool darf den Host nicht mitreissen.
    /// </summary>
    internal static class AsyncLog
    {
        /// <summary>
        /// Serializes path probing, the header flag and file appends, so concurrent writers never
        /// interleave partial lines in the file.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Stays empty until a candidate directory proves writable, and after that is returned
        /// without probing again.
        /// </summary>
        private static string _resolvedPath;
        /// <summary>
        /// Set before the header append, so a header that fails to write is not attempted again in
        /// this process.
        /// </summary>
        private static bool _headerWritten;

        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Unicode)]
        private static extern void OutputDebugString(string message);

        /// <summary>Pfad der aktuellen Logdatei, falls das Logging aktiv ist.</summary>
        internal static string FilePath
        {
            // Reading this property can create the log directory and file, because it runs the
            // same probe as a write. It yields an empty string when nothing is writable.
            get
            {
                try { return ResolvePath(); }
                catch { return string.Empty; }
            }
        }

        internal static void Start()
        {
            Info("Protokoll bereit.");
        }

        internal static void Stop()
        {
            Info("Protokoll beendet.");
        }

        internal static void Info(string message)
        {
            Write("INFO", message);
        }

        internal static void Warn(string message)
        {
            Write("WARN", message);
        }

        internal static void Error(string message, Exception exception)
        {
            string detail = String.Empty;
            if (exception != null)
            {
                // The concatenation calls the exception's ToString, which includes type, message
                // and stack trace. The call is guarded because an override can throw.
                try { detail = " | " + exception; }
                catch { detail = " | <Ausnahmedetails nicht verfuegbar>"; }
            }
            Write("ERROR", (message ?? String.Empty) + detail);
        }

        private static void Write(string level, string message)
        {
            string line;
            try
            {
                // The round-trip "O" pattern with invariant culture makes timestamps sort and
                // parse the same on every locale. A null level falls back to INFO and a null
                // message to an empty string.
                line = String.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} [{1}] {2}",
                    DateTime.Now, level ?? "INFO", message ?? String.Empty);
            }
            catch
            {
                line = "[LOG] <Zeile nicht formatierbar>";
            }

            // Debugger-Fenster (DebugView u. ae.), unabhaengig von der Datei.
            try { OutputDebugString("[BRALEVEX-Addin] " + line + Environment.NewLine); }
            catch { }

            try
            {
                lock (Gate)
                {
                    string path = ResolvePath();
                    // With no writable candidate the line has already gone to the debugger, so the
                    // file step ends here.
                    if (String.IsNullOrEmpty(path)) return;
                    if (!_headerWritten)
                    {
                        _headerWritten = true;
                        AppendLine(path, Header());
                    }
                    AppendLine(path, line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Jede Sitzung beginnt mit einem eigenen Kopf mit Prozess, PID,
        /// Bitbreite und Add-in-Version.
        /// </summary>
        private static string Header()
        {
            // Bitness comes from IntPtr.Size: 8 gives x64 and anything else gives x86. Each Safe
            // helper substitutes "?" or -1, so one failed lookup still leaves a complete header.
            try
            {
                return String.Format(
                    CultureInfo.InvariantCulture,
                    "===== Sitzung {0:O} | Prozess {1} | PID {2} | {3} | Add-in {4} =====",
                    DateTime.Now,
                    SafeProcessName(),
                    SafeProcessId(),
                    IntPtr.Size == 8 ? "x64" : "x86",
                    SafeVersion());
            }
            catch
            {
                return "===== Sitzung =====";
            }
        }

        private static string SafeProcessName()
        {
            try { return Process.GetCurrentProcess().ProcessName; }
            catch { return "?"; }
        }

        private static int SafeProcessId()
        {
            try { return Process.GetCurrentProcess().Id; }
            catch { return -1; }
        }

        private static string SafeVersion()
        {
            try { return typeof(AsyncLog).Assembly.GetName().Version.ToString(); }
            catch { return "?"; }
        }

        private static void AppendLine(string path, string text)
        {
            // A fresh stream per line with FileShare.ReadWrite lets other processes keep the file
            // open meanwhile. The encoding writes no byte-order mark.
            using (FileStream stream = new FileStream(
                path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(text);
                writer.Flush();
                // Flush(true) forces the bytes to disk, so lines written just before a host crash
                // are kept.
                stream.Flush(true);
            }
        }

        private static string ResolvePath()
        {
            if (!String.IsNullOrEmpty(_resolvedPath)) return _resolvedPath;
            // Candidates are tried in order. A directory that cannot be created, or a file that
            // cannot be opened for append, moves the probe on to the next one.
            foreach (string directory in CandidateDirectories())
            {
                try
                {
                    if (String.IsNullOrEmpty(directory)) continue;
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "outlook-addin.log");
                    // Opening in append mode and closing again proves the file is writable without
                    // changing its contents.
                    using (FileStream stream = new FileStream(
                        path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        stream.Flush();
                    }
                    _resolvedPath = path;
                    return _resolvedPath;
                }
                catch
                {
                    // Naechste Stelle.
                }
            }
            return String.Empty;
        }

        private static string[] CandidateDirectories()
        {
            string local;
            try
            {
                local = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BRALEVEX");
            }
            catch
            {
                local = String.Empty;
            }

            string temp;
            try { temp = Path.Combine(Path.GetTempPath(), "BRALEVEX"); }
            catch { temp = String.Empty; }

            // Local application data comes first and the temp folder second. An entry whose lookup
            // threw is empty, and ResolvePath skips it.
            return new string[] { local, temp };
        }
    }
}
