/*
 * Tests the add-in's local files and settings: the IPC endpoint file, the remembered sidebar
 * width, the dark or light theme lookup and the log file. TempAppData points XDG_DATA_HOME at a
 * new temp folder for the length of a using block, so the file tests read and write there and the
 * folder is removed afterwards. The theme test instead writes current-user registry values and
 * deletes them in a finally block. Each test runs several cases one after another, changing the
 * stored data between checks of how the code under test reacts.
 */
using System;
using System.IO;
using BRALEVEX.OutlookAddin.Infrastructure;
using BRALEVEX.OutlookAddin.Ipc;
using BRALEVEX.OutlookAddin.Sidebar;
using Microsoft.Win32;
using Xunit;

namespace BRALEVEX.OutlookAddin.Tests
{
    /// <summary>Points LocalApplicationData (Mono: XDG_DATA_HOME) at a fresh folder for one test.</summary>
    internal sealed class TempAppData : IDisposable
    {
        /// <summary>
        /// Read when the object is created, before the constructor overwrites the variable, so
        /// Dispose can restore whatever was set before, including null if it was unset.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        internal TempAppData()
        {
            Root = Path.Combine(Path.GetTempPath(), "bralevex-test-" + Guid.NewGuid().ToString("N"));
            // Pre-creates Root/BRALEVEX, because File.WriteAllText, which the tests use, does not
            // create missing folders.
            Directory.CreateDirectory(Path.Combine(Root, "BRALEVEX"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        internal string Root { get; private set; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            // Deletes the whole tree recursively; any failure, such as a file still held open, is
            // swallowed, so cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public class LocalFilesTests
    {
        private const string Token = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ_-0123";

        /// <summary>
        /// Builds the IPC file by string concatenation. The port goes in unquoted as a JSON number,
        /// and no value is escaped, so arguments must not contain quotes or backslashes.
        /// </summary>
        private static string IpcJson(string port, string token, string host)
        {
            return "{\"version\":1,\"transport\":\"websocket\",\"host\":\"" + host + "\",\"port\":" + port +
                ",\"token\":\"" + token + "\",\"path\":\"/v1/outlook\"}";
        }

        [Fact]
        public void EndpointConfigAcceptsValidFileAndRefusesWrongPortTokenHostOrMissingFile()
        {
            using (var appData = new TempAppData())
            {
                EndpointConfig config;
                string error;
                // The fresh folder has no file yet, so the first load reports the missing-file
                // message.
                Assert.False(EndpointConfig.TryLoad(out config, out error));
                Assert.Equal("IPC-Konfigurationsdatei fehlt.", error);

                File.WriteAllText(EndpointConfig.FilePath, IpcJson("50123", Token, "127.0.0.1"));
                Assert.True(EndpointConfig.TryLoad(out config, out error));
                Assert.Equal(Token, config.Token);
                Assert.Equal(new Uri("ws://127.0.0.1:50123/v1/outlook"), config.WebSocketUri);

                // Only the port changes here, to 8080, and the file must be refused as invalid;
                // the next case keeps the port and swaps in the four-character token "kurz".
                File.WriteAllText(EndpointConfig.FilePath, IpcJson("8080", Token, "127.0.0.1"));
                Assert.False(EndpointConfig.TryLoad(out config, out error));
                Assert.Equal("IPC-Konfiguration ist ungültig.", error);

                File.WriteAllText(EndpointConfig.FilePath, IpcJson("50123", "kurz", "127.0.0.1"));
                Assert.False(EndpointConfig.TryLoad(out config, out error));
                Assert.Equal("IPC-Konfiguration ist ungültig.", error);

                // A host name instead of the loopback address is refused with its own message, and
                // config is left null.
                File.WriteAllText(EndpointConfig.FilePath, IpcJson("50123", Token, "localhost"));
                Assert.False(EndpointConfig.TryLoad(out config, out error));
                Assert.Null(config);
                Assert.StartsWith("IPC-Konfiguration beschreibt keine unterstützte", error);
            }
        }

        [Fact]
        public void SidebarWidthIsClampedSavedAndReloaded()
        {
            using (var appData = new TempAppData())
            {
                var settings = new SidebarWidthSettings();
                // Without a saved file the width is 360. 5000 is cut to 720 and 100 is raised to
                // 260, the two bounds this test pins down.
                Assert.Equal(360, settings.Width);
                settings.Remember(5000);
                Assert.Equal(720, settings.Width);
                settings.Remember(100);
                settings.Save();
                // A new instance reads back 260, which shows that Save wrote the last remembered
                // value.
                Assert.Equal(260, new SidebarWidthSettings().Width);

                // File content that is not a number falls back to the 360 default instead of
                // throwing.
                File.WriteAllText(Path.Combine(appData.Root, "BRALEVEX", "OutlookAddin", "sidebar-width.txt"), "keine Zahl");
                Assert.Equal(360, new SidebarWidthSettings().Width);
            }
        }

        [Fact]
        public void ThemeFollowsOfficeThemeAndSystemSetting()
        {
            const string office = "Software\\Microsoft\\Office\\16.0\\Common";
            const string personalize = "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
            try
            {
                // A UI Theme of 4 counts as dark and 5 as light, whatever Windows is set to. 6
                // defers to AppsUseLightTheme, where 0 means dark and 1 means light. IntPtr.Zero
                // passes no window.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(office)) key.SetValue("UI Theme", 4, RegistryValueKind.DWord);
                Assert.True(ThemeDetector.IsDarkForWindow(IntPtr.Zero));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(office)) key.SetValue("UI Theme", 5, RegistryValueKind.DWord);
                Assert.False(ThemeDetector.IsDarkForWindow(IntPtr.Zero));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(office)) key.SetValue("UI Theme", 6, RegistryValueKind.DWord);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(personalize)) key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
                Assert.True(ThemeDetector.IsDarkForWindow(IntPtr.Zero));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(personalize)) key.SetValue("AppsUseLightTheme", 1, RegistryValueKind.DWord);
                Assert.False(ThemeDetector.IsDarkForWindow(IntPtr.Zero));
            }
            finally
            {
                // Runs even when an assertion fails; the false argument keeps a missing key from
                // throwing.
                Registry.CurrentUser.DeleteSubKeyTree(office, false);
                Registry.CurrentUser.DeleteSubKeyTree(personalize, false);
            }
        }

        [Fact]
        public void AsyncLogWritesLevelledLinesToItsFile()
        {
            // The GUID makes the warning line unique, so the Contains check cannot match text left
            // in the shared log file by earlier runs.
            string marker = "Testzeile " + Guid.NewGuid().ToString("N");
            // The log keeps the folder of its first line; another test may have removed that folder since.
            Directory.CreateDirectory(Path.GetDirectoryName(AsyncLog.FilePath));
            AsyncLog.Warn(marker);
            AsyncLog.Error("Fehlertest", new InvalidOperationException("kaputt"));
            // Read straight after the calls: the test expects both lines to be in the file by the
            // time Warn and Error return.
            string text = File.ReadAllText(AsyncLog.FilePath);
            Assert.Contains("[WARN] " + marker, text);
            // An error line joins the message with the exception's type and message, separated by
            // " | ".
            Assert.Contains("[ERROR] Fehlertest | System.InvalidOperationException: kaputt", text);
        }
    }
}
