/*
 * Runs AddIn through the COM add-in lifecycle against an in-process Outlook host built from Data,
 * pumping the Windows Forms message loop until asynchronous state settles. xUnit builds a new
 * instance for each test, so each test gets its own host and its own temporary XDG_DATA_HOME,
 * which the constructor sets and Dispose restores. Start must come before any use of _addIn. It
 * calls OnConnection, optionally CTPFactoryAvailable, then OnStartupComplete. Stop calls
 * OnBeginShutdown and then OnDisconnection, and Dispose runs Stop for a test that left the add-in
 * started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BRALEVEX.OutlookAddin.Com;
using BRALEVEX.OutlookAddin.Ipc;
using BRALEVEX.OutlookAddin.Sidebar;
using OutlookHost;
using Xunit;

namespace BRALEVEX.OutlookAddin.Tests
{
    // Drives AddIn as Outlook does, with the stand-in Outlook (stubs/OutlookHost) as the Outlook side.
    public sealed class AddInHostTests : IDisposable
    {
        /// <summary>
        /// Tests rely on the items by position. The three mails hold one number, two numbers, and
        /// only a date with a time. The first contact has a business and a mobile number, the
        /// second has an empty full name but a company number, and the third has none. The nested
        /// contacts subfolder checks the recursive walk. Folder names must be unique because Folder
        /// uses Single.
        /// </summary>
        const string Data = @"{""currentUser"":""Anna Berger"",""folders"":[{""name"":""Postfach"",""type"":""mail"",""folders"":[
            {""name"":""Posteingang"",""type"":""mail"",""items"":[
                {""Subject"":""Rückruf"",""Body"":""Bitte ruf mich an: +49 30 1234567.""},
                {""Subject"":""Zwei Nummern"",""Body"":""Büro 030 7654321, mobil 0171 5558899.""},
                {""Subject"":""Termin am 12.03.2025"",""Body"":""Treffen am 12.03.2025 14:30 Uhr.""}]},
            {""name"":""Kontakte"",""type"":""contacts"",""items"":[
                {""FullName"":""Jonas Keller"",""MobileTelephoneNumber"":""+49 171 2223344"",""BusinessTelephoneNumber"":""+49 30 1234567""},
                {""FullName"":"""",""CompanyName"":""Stadtwerke Nord"",""CompanyMainTelephoneNumber"":""0800 1112233""},
                {""FullName"":""Peter Ohne"",""CompanyName"":""Beispiel AG""}],
             ""folders"":[{""name"":""Lieferanten"",""type"":""contacts"",""items"":[
                {""FullName"":""Lena Vogt"",""Business2TelephoneNumber"":""089 4455660"",""BusinessFaxNumber"":""089 4455669""}]}]}]}]}";

        /// <summary>
        /// A new Guid per instance gives each test its own folder name; nothing here creates the
        /// folder, so it may never exist.
        /// </summary>
        readonly string _dataHome = Path.Combine(Path.GetTempPath(), "bralevex-host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is built, before the constructor changes it, so Dispose can put
        /// back the earlier value; a null value removes the variable again.
        /// </summary>
        readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly HostApplication _app = HostApplication.Parse(Data);
        /// <summary>
        /// Set by Start and cleared by Stop; Dispose checks it to shut down an add-in that a test
        /// left running after a failed assertion.
        /// </summary>
        AddIn _addIn;

        public AddInHostTests()
        {
            // No ipc.json here: the IPC client finds no desktop app, whatever another test or program left behind.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            if (_addIn != null) Stop();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            // The bare catch covers the case where nothing created the folder, in which case
            // Delete throws.
            try { Directory.Delete(_dataHome, true); } catch { }
        }

        HostFolder Folder(string name)
        {
            // Declared as null first so the lambda can call itself through the variable when it
            // recurses.
            Func<IEnumerable<HostFolder>, IEnumerable<HostFolder>> all = null;
            // Pre-order: each folder comes before its descendants, which for Data gives Postfach,
            // Posteingang, Kontakte, Lieferanten.
            all = folders => folders.SelectMany(f => new[] { f }.Concat(all(f.Children)));
            return all(_app.RootFolders).Single(f => f.Name == name);
        }

        void Start(bool withTaskPanes)
        {
            _addIn = new AddIn();
            IDTExtensibility2 extensibility = _addIn;
            Array custom = new object[0];
            extensibility.OnConnection(_app, ExtConnectMode.Startup, _addIn, ref custom);
            // Task panes exist only when the factory is handed over; J6 starts without it.
            if (withTaskPanes) _addIn.CTPFactoryAvailable(new HostTaskPaneFactory());
            extensibility.OnStartupComplete(ref custom);
            // Null is passed as the ribbon control argument. Waiting until the label leaves its
            // initial text means every test starts only after that first change.
            Pump(() => _addIn.GetConnectionLabel(null) != "Status: wird initialisiert");
        }

        void Stop()
        {
            IDTExtensibility2 extensibility = _addIn;
            Array custom = new object[0];
            extensibility.OnBeginShutdown(ref custom);
            extensibility.OnDisconnection(ExtDisconnectMode.HostShutdown, ref custom);
            _addIn = null;
        }

        /// <summary>
        /// DoEvents runs pending window messages on this thread, so work the add-in posts back to
        /// the UI thread can finish while the test waits. After 15 seconds the loop stops and the
        /// assertion fails with a message instead of hanging. done is checked once more, so a
        /// condition that became true during the last sleep still passes.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(done(), "Zustand wurde nicht rechtzeitig erreicht.");
        }

        /// <summary>
        /// The first explorer exists before Start and gets its pane at startup; the second opens
        /// afterwards and gets a pane of its own. The label asks to start the desktop app because
        /// the redirected data folder holds no ipc.json.
        /// </summary>
        [Fact]
        public void J1_StartupGivesEachExplorerItsSidebarAndShutdownRemovesThem()
        {
            HostExplorer first = _app.OpenExplorer(Folder("Posteingang"));
            Start(true);
            HostTaskPane pane = first.TaskPanes.Single();
            Assert.True(pane.Visible);
            Assert.IsType<BralevexSidebarControl>(pane.ContentControl);
            Assert.Equal("Status: BRALEVEX Desktop-App starten", _addIn.GetConnectionLabel(null));

            HostExplorer second = _app.OpenExplorer(Folder("Kontakte"));
            Assert.NotSame(pane, second.TaskPanes.Single());
            _app.CloseExplorer(second);
            Assert.Empty(second.TaskPanes);
            Assert.Same(pane, first.TaskPanes.Single());

            Stop();
            Assert.Empty(first.TaskPanes);
        }

        [Fact]
        public void J2_RibbonCallbacksExistAndToggleFollowsTheActiveWindowsSidebar()
        {
            foreach (string ribbonId in new[] { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Read", "Microsoft.Outlook.Contact" })
            {
                XElement root = XElement.Parse(new AddIn().GetCustomUI(ribbonId));
                foreach (XAttribute callback in root.DescendantsAndSelf().Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")))
                {
                    // Every attribute whose name starts with on or get is taken as a callback
                    // name. GetMethod(string) finds only public methods and throws
                    // AmbiguousMatchException for an overloaded name, so each callback needs
                    // exactly one public method on AddIn.
                    Assert.True(typeof(AddIn).GetMethod(callback.Value) != null, ribbonId + ": " + callback.Value);
                }
            }

            HostExplorer first = _app.OpenExplorer(Folder("Posteingang"));
            HostExplorer second = _app.OpenExplorer(Folder("Kontakte"));
            Start(true);
            var ribbon = new HostRibbon(_addIn, "Microsoft.Outlook.Explorer");
            HostRibbonControl toggle = ribbon.Toggles.Single();
            Assert.True(toggle.Pressed);

            // The toggle acts on second, the explorer opened last, and leaves first's pane
            // visible.
            ribbon.Toggle(toggle);
            Assert.False(second.TaskPanes.Single().Visible);
            Assert.True(first.TaskPanes.Single().Visible);
            Assert.False(toggle.Pressed);

            _app.Activate(first);
            // Once first is active, invalidating the control makes the toggle read first's pane,
            // which is still visible.
            ribbon.InvalidateControl(toggle.Id);
            Assert.True(toggle.Pressed);

            // The frame goes on a shown Form because PerformClick raises Click only when the
            // button can be selected, which needs it and its parents visible. After the sidebar's
            // own × button hides the pane, the toggle reads unpressed without another
            // InvalidateControl here.
            using (var window = new Form())
            {
                window.Controls.Add(first.Frame);
                window.Show();
                Button hide = Descendants((Control)first.TaskPanes.Single().ContentControl).OfType<Button>().Single(b => b.Text == "×");
                hide.PerformClick();
                Assert.False(first.TaskPanes.Single().Visible);
                Assert.False(toggle.Pressed);
            }
        }

        static IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        /// <summary>
        /// Returns the number on success and the error text otherwise, so one Assert.Equal checks
        /// either outcome.
        /// </summary>
        string Resolve()
        {
            string number;
            string error;
            return PhoneNumberResolver.TryResolve(_app, out number, out error) ? number : error;
        }

        [Fact]
        public void J3_NumberComesFromSelectedContactOrMailOrTheOpenMailsSelectedText()
        {
            HostExplorer explorer = _app.OpenExplorer(Folder("Kontakte"));
            Assert.Equal("Bitte genau einen Kontakt oder eine E-Mail markieren.", Resolve());
            explorer.SelectedItems.Add(Folder("Kontakte").ItemList[0]);
            // The first contact has a business and a mobile number, and the business one is
            // expected, reduced to a plus and digits: "+49 30 1234567" gives "+49301234567".
            Assert.Equal("+49301234567", Resolve());
            // Assigning to index 0 keeps exactly one item selected.
            explorer.SelectedItems[0] = Folder("Kontakte").ItemList[2];
            Assert.Equal("Der markierte Kontakt enthält keine verwendbare Telefonnummer.", Resolve());

            List<object> mails = Folder("Posteingang").ItemList;
            explorer.SelectedItems[0] = mails[0];
            Assert.Equal("+49301234567", Resolve());
            explorer.SelectedItems[0] = mails[1];
            Assert.StartsWith("Mehrere Telefonnummern gefunden.", Resolve());
            explorer.SelectedItems[0] = mails[2];
            // A date and a time alone yield no number.
            Assert.StartsWith("Keine eindeutige Telefonnummer gefunden.", Resolve());

            // While the inspector on the second mail is open, its selected text decides, even
            // though the explorer still selects the third mail; after it closes, the explorer's
            // selection counts again.
            HostInspector inspector = _app.OpenInspector(mails[1]);
            inspector.SelectedText = () => "0171 5558899";
            Assert.Equal("01715558899", Resolve());
            _app.CloseInspector(inspector);
            Assert.StartsWith("Keine eindeutige Telefonnummer gefunden.", Resolve());
        }

        [Fact]
        public void J6_IncomingCallWithoutSidebarShowsThePopupUntilTheCallEnds()
        {
            // Created after the constructor redirected XDG_DATA_HOME, so this process moves the
            // variable to its own folder, where its ipc.json lies, and the add-in started next
            // connects to it. Its Dispose runs after Stop and restores this test's folder.
            using (var desktop = new DesktopAppProcess())
            {
                _app.OpenExplorer(Folder("Posteingang"));
                Start(false);
                Pump(() => _addIn.GetConnectionLabel(null) == "Status: verbunden");
                desktop.Type("incoming 040556677");
                Func<IncomingCallForm> popup = () => Application.OpenForms.OfType<IncomingCallForm>().SingleOrDefault();
                // Application.OpenForms lists only open forms, so popup() returns null once the
                // window closes; SingleOrDefault throws if two popups are open.
                Pump(() => popup() != null && popup().Visible);

                // Skips output printed before the click, so only the answer sent by this click
                // counts.
                int mark = desktop.Mark;
                Descendants(popup()).OfType<Button>().Single(b => b.Text == "Annehmen").PerformClick();
                desktop.WaitForLine(mark, "<- answerCall");
                desktop.Type("hangup");
                Pump(() => popup() == null);
                Stop();
            }
        }

        [Fact]
        public void J9_ContactCollectorWalksNestedFoldersAndDeliversContactsWithNumbers()
        {
            IList<OutlookContactSnapshotEntry> delivered = null;
            using (var collector = new OutlookContactCollector(_app, (items, truncated) => delivered = items))
            {
                collector.RequestRefresh();
                Pump(() => delivered != null);
            }
            // Contacts without any number are left out, and an empty full name falls back to the
            // company name. Numbers keep a fixed field order: business before mobile, and business
            // 2 before fax. The nested folder's contact comes last.
            Assert.Equal(
                new[] { "Jonas Keller: +49 30 1234567, +49 171 2223344", "Stadtwerke Nord: 0800 1112233", "Lena Vogt: 089 4455660, 089 4455669" },
                delivered.Select(c => c.Name + ": " + string.Join(", ", c.Numbers)));
        }
    }
}
