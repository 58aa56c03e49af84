/*
 * Hosts a sidebar user interface inside a COM-visible WinForms control. It always holds a native
 * view and tries to lay a WebView2 page, served from a local folder, over it. Connect stores the
 * action callbacks and starts web setup once the window handle exists. Setup checks the files,
 * prepares a writable user data folder, loads the bundled loader DLL, gets a process-wide
 * environment, waits up to 15 seconds for the core, locks down the settings and navigates to a
 * virtual host. Snapshots from ApplySnapshot go to both views; messages from the page are checked
 * by type and size, then passed to the callbacks. Any setup, navigation or process failure hides
 * the web view and shows the native view with a notice.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using BRALEVEX.OutlookAddin.Ipc;
using Microsoft.Web.WebView2.Core;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    /// <summary>
    /// The fixed Guid and the ProgId constant let COM clients create this control by name.
    /// AutoDispatch exposes it only through a late-bound dispatch interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("B09F7A5D-4E7A-4CC0-8DD8-8E75FD9408EB")]
    [ProgId(ControlProgId)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class BralevexSidebarControl : UserControl
    {
        /// <summary>
        /// The ProgId attribute also reads this constant, so changing the value changes the COM
        /// registration name.
        /// </summary>
        public const string ControlProgId = "BRALEVEX.OutlookAddin.Sidebar";
        /// <summary>
        /// Maps to the local web folder in InitializeWebViewAsync. It is also the only host
        /// IsAllowedLocalUri accepts and the host of the navigation target, so all three stay in
        /// step through this one constant.
        /// </summary>
        private const string LocalHostName = "bralevex.localhost";

        /// <summary>
        /// Created in the constructor and never replaced. It is what the user sees before the web
        /// page loads and whenever ActivateNativeFallback runs.
        /// </summary>
        private readonly NativeSidebarView _nativeView;
        /// <summary>
        /// Stays null until InitializeWebViewAsync creates it and is set back to null in Dispose.
        /// Every user checks for null first.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// Holds the latest snapshot so it can be posted again once the page becomes visible or
        /// sends "ready".
        /// </summary>
        private SidebarSnapshot _snapshot;
        /// <summary>
        /// These callbacks stay null until Connect sets them. Each message branch checks its
        /// callback, and a message whose callback is null is dropped.
        /// </summary>
        private Action<string> _dial;
        private Action<string> _answer;
        private Action<string> _reject;
        private Action<SidebarCommand> _command;
        private Action _hangup;
        private Action _hide;
        /// <summary>
        /// Set before setup starts and never reset. Setup runs at most once per instance, even if
        /// it ended in the native fallback.
        /// </summary>
        private bool _webInitializationStarted;
        /// <summary>
        /// Makes sure only the first message from the page is logged.
        /// </summary>
        private bool _firstWebMessageLogged;
        /// <summary>
        /// Set by Dispose. Checked after each await and in the callbacks, because they can run
        /// after the control has been torn down.
        /// </summary>
        private bool _disposed;

        public BralevexSidebarControl()
        {
            Dock = DockStyle.Fill;
            // Uses the same two colors as WebBackground, so the control and the later web view
            // start on a matching background.
            BackColor = ThemeDetector.IsDarkForWindow(IntPtr.Zero)
                ? Color.FromArgb(31, 31, 31)
                : Color.FromArgb(250, 249, 248);
            // Added before any web view exists, so the control shows content even if the web view
            // never loads.
            _nativeView = new NativeSidebarView();
            Controls.Add(_nativeView);
        }

        /// <summary>
        /// The callbacks must be stored first, because BeginWebViewInitialization refuses to start
        /// while _dial is null. The native view gets all of them except the command callback, which
        /// only the web page uses.
        /// </summary>
        internal void Connect(Action<string> dial, Action hangup, Action<string> answer, Action<string> reject, Action<SidebarCommand> command, Action hide)
        {
            _dial = dial;
            _hangup = hangup;
            _answer = answer;
            _reject = reject;
            _command = command;
            _hide = hide;
            _nativeView.Connect(dial, hangup, answer, reject, hide);
            Infrastructure.AsyncLog.Info("Seitenleiste: Start der Web-Oberflaeche wird angefordert.");
            // Starts setup only if the handle already exists; otherwise OnHandleCreated starts it
            // later.
            BeginWebViewInitialization();
        }

        internal void ApplySnapshot(SidebarSnapshot snapshot)
        {
            // Null snapshots and calls after disposal are ignored.
            if (_disposed || snapshot == null)
            {
                return;
            }

            // Calls from other threads are queued onto the UI thread with BeginInvoke and then
            // rerun this method from the top.
            if (InvokeRequired)
            {
                BeginInvoke((Action<SidebarSnapshot>)ApplySnapshot, snapshot);
                return;
            }

            _snapshot = snapshot;
            _nativeView.ApplySnapshot(snapshot);
            // Does nothing until the web page is visible; _snapshot keeps the value for later.
            PostSnapshotToWebView();
        }

        protected override void OnHandleCreated(EventArgs eventArgs)
        {
            base.OnHandleCreated(eventArgs);
            // Together with the call in Connect, this means setup starts on whichever comes later:
            // the callbacks or the window handle.
            BeginWebViewInitialization();
        }

        private void BeginWebViewInitialization()
        {
            // All four conditions must hold: not disposed, not started yet, a window handle and
            // connected callbacks.
            if (_disposed || _webInitializationStarted || !IsHandleCreated || _dial == null)
            {
                return;
            }

            // The flag is set before the call so that a second trigger during the first await
            // cannot start setup twice.
            _webInitializationStarted = true;
            // The method is async void. Its exceptions are caught inside, and control returns here
            // at its first await.
            InitializeWebViewAsync();
        }

        /// <summary>
        /// The log texts in InitializeWebViewAsync state 15 seconds literally, so they must change
        /// together with this value.
        /// </summary>
        private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Started on the UI thread, so its awaits resume there. Every step that throws ends in one
        /// of the two catch blocks, which switch to the native view.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                // The folder lies next to the add-in assembly; for example, an assembly in
                // C:\Addin gives C:\Addin\Sidebar\Web.
                string webRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(BralevexSidebarControl).Assembly.Location), "Sidebar", "Web"));
                string indexPath = Path.Combine(webRoot, "index.html");
                if (!Directory.Exists(webRoot))
                {
                    throw new DirectoryNotFoundException("Der lokale Web-Ordner fehlt: " + webRoot);
                }

                if (!File.Exists(indexPath))
                {
                    throw new FileNotFoundException("Die lokale Seitenleistenoberfläche fehlt.", indexPath);
                }

                Infrastructure.AsyncLog.Info("Seitenleiste: Lokaler Web-Ordner geprüft: " + webRoot);

                // Throws if the folder cannot be created or written to; the general catch below
                // handles that.
                string userDataFolder = PrepareUserDataFolder();
                Infrastructure.AsyncLog.Info("Seitenleiste: WebView2-Benutzerdatenordner ist beschreibbar: " + userDataFolder);
                // The loader is loaded from the bundled folder before any WebView2 object needs
                // it.
                string nativeLoaderPath = EnsureNativeLoader();
                Infrastructure.AsyncLog.Info("Seitenleiste: WebView2Loader geladen: " + nativeLoaderPath);

                // Created hidden and only shown in CoreOnNavigationCompleted. The background uses
                // the snapshot's theme when a snapshot has already arrived, and the detected theme
                // otherwise.
                _webView = new Microsoft.Web.WebView2.WinForms.WebView2
                {
                    Dock = DockStyle.Fill,
                    Visible = false,
                    DefaultBackgroundColor = _snapshot != null ? WebBackground(_snapshot.DarkTheme) : WebBackground(ThemeDetector.IsDarkForWindow(IntPtr.Zero))
                };
                // Brought to the front while still invisible, so the native view stays in sight
                // until the page loads.
                Controls.Add(_webView);
                _webView.BringToFront();
                // Reading Handle forces the window of the web view to be created now, and the
                // value is used for the log line.
                IntPtr handle = _webView.Handle;
                Infrastructure.AsyncLog.Info("Seitenleiste: WinForms-WebView2-Steuerelement wurde erzeugt. HWND: 0x" + handle.ToInt64().ToString("X") + ".");

                Infrastructure.AsyncLog.Info("Seitenleiste: Web-Umgebung wird angefordert. Benutzerdatenordner: " + userDataFolder);
                // The control may be disposed while it waits, so _disposed is checked before it
                // goes on.
                CoreWebView2Environment environment = await GetSharedEnvironmentAsync(userDataFolder);
                if (_disposed)
                {
                    return;
                }

                Infrastructure.AsyncLog.Info("Seitenleiste: Web-Umgebung steht bereit.");
                Infrastructure.AsyncLog.Info("Seitenleiste: EnsureCoreWebView2Async gestartet (Zeitlimit: 15 Sekunden).");
                Task initialization = _webView.EnsureCoreWebView2Async(environment);
                // Races the setup task against a delay. The delay is not cancelled when setup
                // wins; it simply runs out.
                Task completed = await Task.WhenAny(initialization, Task.Delay(InitializationTimeout));
                if (!ReferenceEquals(completed, initialization))
                {
                    Infrastructure.AsyncLog.Warn("Seitenleiste: EnsureCoreWebView2Async hat das Zeitlimit von 15 Sekunden überschritten; native Ansicht wird verwendet.");
                    ActivateNativeFallback("Kompatibilitätsansicht aktiv. Die Web-Oberfläche hat nicht rechtzeitig geantwortet.");
                    // The late task keeps running. Observing it logs its eventual result, and its
                    // exception does not go unobserved.
                    ObserveLateInitialization(initialization);
                    return;
                }

                // The task has already finished; awaiting it rethrows a failure into the catch
                // blocks below.
                await initialization;
                if (_disposed)
                {
                    return;
                }

                if (_webView.CoreWebView2 == null)
                {
                    throw new InvalidOperationException("EnsureCoreWebView2Async wurde beendet, CoreWebView2 ist aber nicht verfügbar.");
                }

                Infrastructure.AsyncLog.Info("Seitenleiste: CoreWebView2 ist bereit.");

                CoreWebView2 core = _webView.CoreWebView2;
                // Turns off shortcuts, context menus, developer tools, host objects, error pages,
                // autofill and the status bar. Web messages stay on as the only channel between
                // the page and this code.
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsWebMessageEnabled = true;
                core.SetVirtualHostNameToFolderMapping(LocalHostName, webRoot, CoreWebView2HostResourceAccessKind.DenyCors);
                Infrastructure.AsyncLog.Info("Seitenleiste: Virtuelle Host-Zuordnung gesetzt. Host: " + LocalHostName + "; Ordner: " + webRoot);
                // The "*" filter over all contexts sends every request through
                // CoreOnWebResourceRequested, which blocks anything that is not local.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                // Handlers are attached before Navigate so the first navigation is seen, and they
                // are removed again in Dispose.
                core.WebResourceRequested += CoreOnWebResourceRequested;
                core.NavigationStarting += CoreOnNavigationStarting;
                core.NavigationCompleted += CoreOnNavigationCompleted;
                core.NewWindowRequested += CoreOnNewWindowRequested;
                core.WebMessageReceived += CoreOnWebMessageReceived;
                core.ProcessFailed += CoreOnProcessFailed;
                string navigationTarget = "https://" + LocalHostName + "/index.html";
                Infrastructure.AsyncLog.Info("Seitenleiste: Navigation gestartet. Zieladresse: " + navigationTarget);
                core.Navigate(navigationTarget);
            }
            catch (WebView2RuntimeNotFoundException exception)
            {
                Infrastructure.AsyncLog.Error("Seitenleiste: WebView2-Laufzeit wurde nicht gefunden; native Ansicht wird verwendet.", exception);
                ActivateNativeFallback("Kompatibilitätsansicht aktiv. Für die Desktop-Optik fehlt die Microsoft Edge WebView2 Evergreen Runtime.");
            }
            catch (Exception exception)
            {
                Infrastructure.AsyncLog.Error("Seitenleiste: WebView2-Initialisierung fehlgeschlagen; native Ansicht wird verwendet.", exception);
                ActivateNativeFallback("Kompatibilitätsansicht aktiv. Die lokale Web-Oberfläche konnte nicht geladen werden.");
            }
        }

        /// <summary>
        /// Only logs the late outcome. The web view stays hidden even if setup succeeds after all,
        /// and ConfigureAwait(false) lets the logging run off the UI thread.
        /// </summary>
        private async void ObserveLateInitialization(Task initialization)
        {
            try
            {
                await initialization.ConfigureAwait(false);
                Infrastructure.AsyncLog.Info("Seitenleiste: EnsureCoreWebView2Async wurde erst nach dem Zeitlimit beendet; native Ansicht bleibt aktiv.");
            }
            catch (Exception exception)
            {
                Infrastructure.AsyncLog.Error("Seitenleiste: EnsureCoreWebView2Async ist nach dem Zeitlimit noch fehlgeschlagen; native Ansicht bleibt aktiv.", exception);
            }
        }

        private void CoreOnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
        {
            // A failed load switches to the native view. ActivateNativeFallback checks for
            // disposal itself.
            if (!eventArgs.IsSuccess)
            {
                Infrastructure.AsyncLog.Warn("Seitenleiste: NavigationCompleted meldet einen Fehler. Fehlercode: " + eventArgs.WebErrorStatus.ToString() + ".");
                ActivateNativeFallback("Kompatibilitätsansicht aktiv. Die lokale Web-Oberfläche konnte nicht geladen werden.");
                return;
            }

            Infrastructure.AsyncLog.Info("Seitenleiste: NavigationCompleted erfolgreich.");
            if (_webView == null || _disposed)
            {
                return;
            }

            // The view must be made visible before PostSnapshotToWebView is called, because that
            // method returns early while the view is hidden.
            _webView.Visible = true;
            _webView.BringToFront();
            PostSnapshotToWebView();
            Infrastructure.AsyncLog.Info("Lokale WebView2-Seitenleistenoberfläche wurde geladen.");
        }

        private void CoreOnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // Allowed addresses are only logged; every other top-level navigation is cancelled.
            if (IsAllowedLocalUri(eventArgs.Uri))
            {
                Infrastructure.AsyncLog.Info("Seitenleiste: NavigationStarting empfangen. Zieladresse: " + eventArgs.Uri);
                return;
            }

            eventArgs.Cancel = true;
            Infrastructure.AsyncLog.Warn("Externe Navigation aus der Seitenleiste wurde blockiert: " + eventArgs.Uri);
        }

        private void CoreOnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Marking the request handled without giving a new window means no popup window is
            // opened.
            eventArgs.Handled = true;
        }

        private void CoreOnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs eventArgs)
        {
            // Local requests continue to the virtual host mapping untouched.
            if (IsAllowedLocalUri(eventArgs.Request.Uri))
            {
                return;
            }

            // Every other request gets an empty 403 response. The blocked address is not logged.
            eventArgs.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(new byte[0]), 403, "Blocked", "Content-Type: text/plain");
            Infrastructure.AsyncLog.Warn("Externer Ressourcenabruf aus der Seitenleiste wurde blockiert.");
        }

        private void CoreOnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            try
            {
                // Only the first message is logged, so later messages do not fill the log.
                if (!_firstWebMessageLogged)
                {
                    _firstWebMessageLogged = true;
                    Infrastructure.AsyncLog.Info("Seitenleiste: Erste Nachricht aus der lokalen Seite empfangen.");
                }
                // Throws if the page posted something that is not a string; the catch at the end
                // drops such a message.
                string json = eventArgs.TryGetWebMessageAsString();
                // Nested JSON objects come back as dictionaries. A JSON null gives a null message,
                // which makes type null below.
                System.Collections.Generic.Dictionary<string, object> message = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                object rawType;
                // A missing or non-string "type" gives null, which matches none of the branches,
                // so the message is ignored.
                string type = message != null && message.TryGetValue("type", out rawType) ? rawType as string : null;
                if (string.Equals(type, "ready", StringComparison.Ordinal))
                {
                    // The page sends "ready" when it can receive data, and gets the current
                    // snapshot in reply.
                    PostSnapshotToWebView();
                }
                else if (string.Equals(type, "hide", StringComparison.Ordinal))
                {
                    if (_hide != null)
                    {
                        _hide();
                    }
                }
                else if (string.Equals(type, "hangup", StringComparison.Ordinal))
                {
                    if (_hangup != null)
                    {
                        _hangup();
                    }
                }
                else if (string.Equals(type, "answerCall", StringComparison.Ordinal) || string.Equals(type, "rejectCall", StringComparison.Ordinal))
                {
                    // A non-string value or one longer than 128 characters reads as null and is
                    // ignored. Accepted IDs are trimmed before use.
                    string callId = ReadWebString(message, "callId", 128);
                    if (!string.IsNullOrWhiteSpace(callId))
                    {
                        if (type == "answerCall" && _answer != null)
                        {
                            _answer(callId.Trim());
                        }
                        else if (type == "rejectCall" && _reject != null)
                        {
                            _reject(callId.Trim());
                        }
                    }
                }
                else if (string.Equals(type, "dial", StringComparison.Ordinal))
                {
                    object rawNumber;
                    // The length is checked inline instead of through ReadWebString: more than 64
                    // characters, or a blank number, is dropped.
                    string number = message.TryGetValue("number", out rawNumber) ? rawNumber as string : null;
                    if (!string.IsNullOrWhiteSpace(number) && number.Length <= 64 && _dial != null)
                    {
                        _dial(number.Trim());
                    }
                }
                else if (_command != null)
                {
                    if (string.Equals(type, "requestCallHistory", StringComparison.Ordinal) || string.Equals(type, "requestChatConversations", StringComparison.Ordinal))
                    {
                        _command(SidebarCommand.Request(type));
                    }
                    else if (string.Equals(type, "openChat", StringComparison.Ordinal))
                    {
                        // The peer extension may have at most 32 characters and must not be blank.
                        string peerExtension = ReadWebString(message, "peerExtension", 32);
                        if (!string.IsNullOrWhiteSpace(peerExtension))
                        {
                            _command(SidebarCommand.Chat(type, peerExtension.Trim(), null));
                        }
                    }
                    else if (string.Equals(type, "sendChat", StringComparison.Ordinal))
                    {
                        string peerExtension = ReadWebString(message, "peerExtension", 32);
                        // The body may have at most 4000 characters and must not be blank. Only
                        // the extension is trimmed; the body is passed on as it came.
                        string body = ReadWebString(message, "body", 4000);
                        if (!string.IsNullOrWhiteSpace(peerExtension) && !string.IsNullOrWhiteSpace(body))
                        {
                            _command(SidebarCommand.Chat(type, peerExtension.Trim(), body));
                        }
                    }
                    else if (string.Equals(type, "requestContacts", StringComparison.Ordinal))
                    {
                        string query = ReadWebString(message, "query", 256);
                        // An empty query passes. Any other query needs at least two non-space
                        // characters: " ab" is sent as "ab", while " " or "a" is dropped. A
                        // missing query reads as null and is dropped.
                        if (query != null && (query.Length == 0 || query.Trim().Length >= 2))
                        {
                            _command(SidebarCommand.Contacts(query.Trim()));
                        }
                    }
                    else if (string.Equals(type, "requestContactsMeta", StringComparison.Ordinal))
                    {
                        _command(SidebarCommand.Request(type));
                    }
                    else if (string.Equals(type, "createContact", StringComparison.Ordinal) || string.Equals(type, "updateContact", StringComparison.Ordinal))
                    {
                        // Both create and update need a non-blank token of at most 64 characters
                        // and a valid contact. Because of short-circuiting, a create never reads
                        // "id" and sends 0, while an update also needs a valid "id".
                        string token = ReadWebString(message, "requestToken", 64);
                        ContactInput contact;
                        long id = 0L;
                        if (!string.IsNullOrWhiteSpace(token) && TryReadWebContact(message, out contact) && (type == "createContact" || TryReadWebLong(message, "id", out id)))
                        {
                            _command(SidebarCommand.ContactWrite(type, id, contact, token));
                        }
                    }
                    else if (string.Equals(type, "deleteContact", StringComparison.Ordinal))
                    {
                        // A delete sends only the ID and the token; the contact is null.
                        string token = ReadWebString(message, "requestToken", 64);
                        long id;
                        if (!string.IsNullOrWhiteSpace(token) && TryReadWebLong(message, "id", out id))
                        {
                            _command(SidebarCommand.ContactWrite(type, id, null, token));
                        }
                    }
                    else if (string.Equals(type, "setMute", StringComparison.Ordinal) || string.Equals(type, "setHold", StringComparison.Ordinal))
                    {
                        bool enabled;
                        // setMute reads "muted" and setHold reads "held". The value must be a JSON
                        // boolean; the string "true" is rejected.
                        string field = type == "setMute" ? "muted" : "held";
                        if (TryReadWebBoolean(message, field, out enabled))
                        {
                            _command(SidebarCommand.Toggle(type, enabled));
                        }
                    }
                    else if (string.Equals(type, "sendDtmf", StringComparison.Ordinal))
                    {
                        // The limit of 1 makes any longer string null, so only one character from
                        // 0 to 9, * or # gets through.
                        string digit = ReadWebString(message, "digit", 1);
                        if (!string.IsNullOrEmpty(digit) && "0123456789*#".IndexOf(digit[0]) >= 0)
                        {
                            _command(SidebarCommand.Dtmf(digit));
                        }
                    }
                    else if (string.Equals(type, "focusApp", StringComparison.Ordinal))
                    {
                        _command(SidebarCommand.Request(type));
                    }
                }
            }
            catch (Exception exception)
            {
                Infrastructure.AsyncLog.Warn("Ungültige Nachricht aus der lokalen Seitenleistenoberfläche wurde verworfen (" + exception.GetType().Name + ").");
            }
        }

        private void CoreOnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs eventArgs)
        {
            Infrastructure.AsyncLog.Warn("Seitenleiste: WebView2-Prozessfehler: " + eventArgs.ProcessFailedKind.ToString() + "; native Ansicht wird verwendet.");
            // Every kind of process failure switches to the native view; the page is not loaded
            // again.
            ActivateNativeFallback("Kompatibilitätsansicht aktiv. Der WebView2-Prozess wurde unerwartet beendet.");
        }

        private void PostSnapshotToWebView()
        {
            // Does nothing until the page is loaded and visible. Snapshots that arrive earlier
            // wait in _snapshot until NavigationCompleted or "ready" sends them.
            if (_disposed || _snapshot == null || _webView == null || _webView.CoreWebView2 == null || !_webView.Visible)
            {
                return;
            }

            try
            {
                // The background is updated on every post, so it follows theme changes carried in
                // the snapshot.
                _webView.DefaultBackgroundColor = WebBackground(_snapshot.DarkTheme);
                // An exception here, such as one from a null snapshot collection while the payload
                // is built, is only logged.
                _webView.CoreWebView2.PostWebMessageAsJson(_serializer.Serialize(CreateWebPayload(_snapshot)));
            }
            catch (Exception exception)
            {
                Infrastructure.AsyncLog.Warn("Seitenleistenstatus konnte nicht an WebView2 übertragen werden: " + exception.Message);
            }
        }

        /// <summary>
        /// Turns the snapshot into nested dictionaries, lists and plain values that the serializer
        /// writes as JSON. The key names are what the page script reads.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, object> CreateWebPayload(SidebarSnapshot snapshot)
        {
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> presence =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (PresenceSnapshotEntry entry in snapshot.Presence)
            {
                presence.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "id", entry.Id },
                    { "extension", entry.Extension },
                    { "displayName", entry.DisplayName },
                    { "status", entry.Status }
                });
            }

            // Stays null when there is no active call, so the page receives "activeCall": null.
            System.Collections.Generic.IDictionary<string, object> activeCall = null;
            if (snapshot.ActiveCall != null)
            {
                activeCall = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "callId", snapshot.ActiveCall.CallId },
                    { "state", snapshot.ActiveCall.State },
                    { "number", snapshot.ActiveCall.Number },
                    { "name", snapshot.ActiveCall.Name },
                    { "incoming", snapshot.ActiveCall.Incoming }
                };
            }

            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> callHistory =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (CallHistorySnapshotEntry entry in snapshot.CallHistory)
            {
                callHistory.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "id", entry.Id },
                    { "direction", entry.Direction },
                    { "state", entry.State },
                    { "number", entry.Number },
                    { "name", entry.Name },
                    { "extension", entry.Extension },
                    { "startedAt", entry.StartedAt },
                    { "durationSeconds", entry.DurationSeconds },
                    { "isGroupCall", entry.IsGroupCall },
                    { "answeredByName", entry.AnsweredByName }
                });
            }

            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> chatConversations =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (ChatConversationSnapshotEntry entry in snapshot.ChatConversations)
            {
                chatConversations.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "peerId", entry.PeerId },
                    { "peerExtension", entry.PeerExtension },
                    { "peerName", entry.PeerName },
                    { "peerOnline", entry.PeerOnline },
                    { "lastBody", entry.LastBody },
                    { "lastAt", entry.LastAt },
                    { "unread", entry.Unread }
                });
            }

            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> chatMessages =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (ChatMessageSnapshotEntry entry in snapshot.ChatMessages)
            {
                chatMessages.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "id", entry.Id },
                    { "fromMe", entry.FromMe },
                    { "body", entry.Body },
                    { "sentAt", entry.SentAt },
                    { "deliveredAt", entry.DeliveredAt },
                    { "readAt", entry.ReadAt }
                });
            }

            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> contacts =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (ContactSnapshotEntry entry in snapshot.Contacts)
            {
                // The company is sent twice, as "company" and as "firma". The German-named keys
                // match the ones TryReadWebContact reads back.
                contacts.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "id", entry.Id },
                    { "name", entry.Name },
                    { "company", entry.Company },
                    { "numbers", CreateContactNumbersPayload(entry.Numbers) },
                    { "initials", entry.Initials },
                    { "sortLastName", entry.SortLastName },
                    { "sortFirstName", entry.SortFirstName },
                    { "sortCompany", entry.SortCompany },
                    { "letter", entry.Letter },
                    { "callableNumbers", CreateContactNumbersPayload(entry.CallableNumbers) },
                    { "anrede", entry.Salutation },
                    { "vorname", entry.FirstName },
                    { "nachname", entry.LastName },
                    { "firma", entry.Company },
                    { "email", entry.Email },
                    { "strasse", entry.Street },
                    { "plz", entry.PostalCode },
                    { "ort", entry.City },
                    { "notizen", entry.Notes }
                });
            }

            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> contactOptions =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (ContactOptionSnapshotEntry entry in snapshot.ContactSalutations)
            {
                contactOptions.Add(new System.Collections.Generic.Dictionary<string, object> { { "key", entry.Key }, { "label", entry.Label } });
            }
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> contactNumberOptions =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            foreach (ContactOptionSnapshotEntry entry in snapshot.ContactNumberTypes)
            {
                contactNumberOptions.Add(new System.Collections.Generic.Dictionary<string, object> { { "key", entry.Key }, { "label", entry.Label } });
            }

            // The "type" key is set to "snapshot" for every payload posted from this method.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "type", "snapshot" },
                { "theme", snapshot.DarkTheme ? "dark" : "light" },
                { "ownName", snapshot.OwnName },
                { "connectionCode", snapshot.ConnectionCode },
                { "connectionLabel", snapshot.ConnectionLabel },
                { "sessionRevision", snapshot.SessionRevision },
                { "capabilitiesLoaded", snapshot.CapabilitiesLoaded },
                { "capabilities", snapshot.Capabilities },
                { "presenceLoaded", snapshot.PresenceLoaded },
                { "presence", presence },
                { "activeCall", activeCall },
                { "callHistoryLoaded", snapshot.CallHistoryLoaded },
                { "callHistory", callHistory },
                { "chatConversationsLoaded", snapshot.ChatConversationsLoaded },
                { "chatConversations", chatConversations },
                { "chatMessagesPeerExtension", snapshot.ChatMessagesPeerExtension },
                { "chatMessagesLoaded", snapshot.ChatMessagesLoaded },
                { "chatMessages", chatMessages },
                { "contactsQuery", snapshot.ContactsQuery },
                { "contactsLoaded", snapshot.ContactsLoaded },
                { "contactsLoading", snapshot.ContactsLoading },
                { "contactsTotal", snapshot.ContactsTotal },
                { "contactsTruncated", snapshot.ContactsTruncated },
                { "contacts", contacts },
                { "contactsMetaLoaded", snapshot.ContactsMetaLoaded },
                { "contactsMetaLoading", snapshot.ContactsMetaLoading },
                { "contactSalutations", contactOptions },
                { "contactNumberTypes", contactNumberOptions },
                { "contactNotesMaxLength", snapshot.ContactNotesMaxLength },
                { "contactWriteToken", snapshot.ContactWriteToken },
                { "contactWriteState", snapshot.ContactWriteState },
                { "contactWriteErrorCode", snapshot.ContactWriteErrorCode }
            };
        }

        private static System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>> CreateContactNumbersPayload(System.Collections.Generic.IList<ContactNumberSnapshotEntry> source)
        {
            System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> result =
                new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
            // A null list gives an empty array, not null, in the JSON.
            if (source == null)
            {
                return result;
            }
            foreach (ContactNumberSnapshotEntry number in source)
            {
                result.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "typ", number.Type },
                    { "label", number.Label },
                    { "number", number.Number }
                });
            }
            return result;
        }

        /// <summary>
        /// Returns false unless all nine text fields are strings within their limits; empty strings
        /// are allowed. "numbers" must also hold between 1 and 50 entries. All values are trimmed,
        /// and contact stays null on failure.
        /// </summary>
        private static bool TryReadWebContact(System.Collections.Generic.IDictionary<string, object> message, out ContactInput contact)
        {
            contact = null;
            object rawContact;
            System.Collections.Generic.IDictionary<string, object> record = message != null && message.TryGetValue("contact", out rawContact)
                ? rawContact as System.Collections.Generic.IDictionary<string, object>
                : null;
            if (record == null)
            {
                return false;
            }

            string salutation = ReadWebString(record, "anrede", 64);
            string firstName = ReadWebString(record, "vorname", 128);
            string lastName = ReadWebString(record, "nachname", 128);
            string company = ReadWebString(record, "firma", 256);
            string email = ReadWebString(record, "email", 254);
            string street = ReadWebString(record, "strasse", 256);
            string postalCode = ReadWebString(record, "plz", 20);
            string city = ReadWebString(record, "ort", 128);
            string notes = ReadWebString(record, "notizen", 10000);
            if (salutation == null || firstName == null || lastName == null || company == null || email == null || street == null || postalCode == null || city == null || notes == null)
            {
                return false;
            }

            object rawNumbers;
            System.Collections.IEnumerable rawNumberList;
            // A string is excluded explicitly because strings are enumerable (as characters) and
            // would otherwise pass as a list.
            if (!record.TryGetValue("numbers", out rawNumbers) || rawNumbers is string || (rawNumberList = rawNumbers as System.Collections.IEnumerable) == null)
            {
                return false;
            }

            System.Collections.Generic.List<ContactNumberInput> numbers = new System.Collections.Generic.List<ContactNumberInput>();
            foreach (object item in rawNumberList)
            {
                // The check runs before each entry is added, so a 51st entry fails the whole
                // contact.
                if (numbers.Count >= 50)
                {
                    return false;
                }
                // An entry that is not an object becomes null; ReadWebString then returns null and
                // the contact is rejected.
                System.Collections.Generic.IDictionary<string, object> number = item as System.Collections.Generic.IDictionary<string, object>;
                string type = ReadWebString(number, "typ", 64);
                string value = ReadWebString(number, "nummer", 64);
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }
                numbers.Add(new ContactNumberInput(type.Trim(), value.Trim()));
            }
            if (numbers.Count == 0)
            {
                return false;
            }

            contact = new ContactInput(salutation.Trim(), firstName.Trim(), lastName.Trim(), company.Trim(), email.Trim(), street.Trim(), postalCode.Trim(), city.Trim(), notes.Trim(), numbers);
            return true;
        }

        /// <summary>
        /// Returns the value only if it exists, is a string and is at most maximumLength characters
        /// long; otherwise it returns null. An empty string is a valid result, so callers must
        /// check for blanks themselves.
        /// </summary>
        private static string ReadWebString(System.Collections.Generic.IDictionary<string, object> message, string key, int maximumLength)
        {
            object rawValue;
            string value = message != null && message.TryGetValue(key, out rawValue) ? rawValue as string : null;
            return value != null && value.Length <= maximumLength ? value : null;
        }

        private static bool TryReadWebBoolean(System.Collections.Generic.IDictionary<string, object> message, string key, out bool value)
        {
            value = false;
            object raw;
            // Only a real boolean is accepted; numbers and strings fail.
            if (message == null || !message.TryGetValue(key, out raw) || !(raw is bool))
            {
                return false;
            }
            value = (bool)raw;
            return true;
        }

        /// <summary>
        /// Accepts any value convertible to a whole decimal from 0 to 9007199254740991 (2^53−1, the
        /// largest integer JavaScript holds exactly). For example, 42, 42.0 and "42" give 42, while
        /// 3.5, -1 and "x" give false.
        /// </summary>
        private static bool TryReadWebLong(System.Collections.Generic.IDictionary<string, object> message, string key, out long value)
        {
            value = 0L;
            object raw;
            if (message == null || !message.TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }
            try
            {
                decimal number = Convert.ToDecimal(raw, System.Globalization.CultureInfo.InvariantCulture);
                // Whole but negative or too-large values are rejected here; conversion errors fall
                // to the catch below.
                if (decimal.Truncate(number) != number || number < 0L || number > 9007199254740991L)
                {
                    return false;
                }
                value = decimal.ToInt64(number);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Color WebBackground(bool dark)
        {
            // The same colors as the constructor's background, so the control and the web view
            // match.
            return dark ? Color.FromArgb(31, 31, 31) : Color.FromArgb(250, 249, 248);
        }

        private static System.Web.Script.Serialization.JavaScriptSerializer CreateSerializer()
        {
            // The limit is 96 × 1024 × 1024 = 100,663,296 characters. It applies both to posted
            // snapshots and to parsed messages.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 96 * 1024 * 1024 };
        }

        /// <summary>
        /// Each instance has its own serializer, created when the field is initialized.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer = CreateSerializer();

        private static bool IsAllowedLocalUri(string value)
        {
            // about:blank is allowed in any letter case.
            if (string.Equals(value, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, LocalHostName, StringComparison.OrdinalIgnoreCase);
        }

        private void ActivateNativeFallback(string message)
        {
            if (_disposed)
            {
                return;
            }
            // Can be reached from WebView2 events or background continuations, so it moves itself
            // onto the UI thread first.
            if (InvokeRequired)
            {
                BeginInvoke((Action<string>)ActivateNativeFallback, message);
                return;
            }
            if (_webView != null)
            {
                // The web view is only hidden, not disposed. Because it stays hidden, later
                // snapshots skip posting to it.
                _webView.Visible = false;
            }
            _nativeView.ShowCompatibilityNotice(message);
            _nativeView.BringToFront();
        }

        protected override void Dispose(bool disposing)
        {
            // A repeated call only passes on to the base class.
            if (_disposed)
            {
                base.Dispose(disposing);
                return;
            }
            _disposed = true;
            // Handlers are removed before the web view is disposed, so no event reaches this
            // control during or after teardown.
            if (disposing && _webView != null)
            {
                CoreWebView2 core = _webView.CoreWebView2;
                if (core != null)
                {
                    core.WebResourceRequested -= CoreOnWebResourceRequested;
                    core.NavigationStarting -= CoreOnNavigationStarting;
                    core.NavigationCompleted -= CoreOnNavigationCompleted;
                    core.NewWindowRequested -= CoreOnNewWindowRequested;
                    core.WebMessageReceived -= CoreOnWebMessageReceived;
                    core.ProcessFailed -= CoreOnProcessFailed;
                }
                _webView.Dispose();
                _webView = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses %LOCALAPPDATA%\BRALEVEX\OutlookAddin\WebView2 and proves it is writable before
        /// WebView2 uses it. Any IO error passes to the caller.
        /// </summary>
        private static string PrepareUserDataFolder()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.GetFullPath(Path.Combine(localAppData, "BRALEVEX", "OutlookAddin", "WebView2"));
            Directory.CreateDirectory(folder);
            string accessTest = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew with a random file name avoids clashes. DeleteOnClose removes the test
            // file when the stream closes.
            using (var stream = new FileStream(accessTest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                stream.WriteByte(0);
                // Flush(true) pushes the byte to disk, so a write failure shows up here.
                stream.Flush(true);
            }
            return folder;
        }

        /// <summary>
        /// Shared by all instances in the process. It is loaded once and never freed; LoaderGate
        /// serializes access to it.
        /// </summary>
        private static IntPtr _loaderHandle;
        private static readonly object LoaderGate = new object();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        private static string EnsureNativeLoader()
        {
            lock (LoaderGate)
            {
                // Picks the loader that matches the bitness of the running process.
                string architecture = Environment.Is64BitProcess ? "x64" : "x86";
                string loaderPath = Path.Combine(
                    Path.GetDirectoryName(typeof(BralevexSidebarControl).Assembly.Location),
                    "WebView2",
                    architecture,
                    "WebView2Loader.dll");
                // The file must exist on every call, even after the DLL is loaded.
                if (!File.Exists(loaderPath))
                {
                    throw new FileNotFoundException("Der lokale WebView2Loader fehlt.", loaderPath);
                }
                if (_loaderHandle != IntPtr.Zero)
                {
                    return loaderPath;
                }
                _loaderHandle = LoadLibrary(loaderPath);
                if (_loaderHandle == IntPtr.Zero)
                {
                    // The error code from LoadLibrary is kept in the exception.
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Der lokale WebView2Loader konnte nicht geladen werden.");
                }
                return loaderPath;
            }
        }

        /// <summary>
        /// All controls in the process share one environment task, so it is created only once. The
        /// userDataFolder argument matters only when a new task is started.
        /// </summary>
        private static readonly object SharedEnvironmentGate = new object();
        private static Task<CoreWebView2Environment> _sharedEnvironment;

        private static Task<CoreWebView2Environment> GetSharedEnvironmentAsync(string userDataFolder)
        {
            lock (SharedEnvironmentGate)
            {
                // A task that is still running or has succeeded is reused; a failed or cancelled
                // one is replaced.
                if (_sharedEnvironment != null && !_sharedEnvironment.IsFaulted && !_sharedEnvironment.IsCanceled)
                {
                    return _sharedEnvironment;
                }
                // Passes browser switches that turn off background networking, component updates,
                // reliability reporting and sync. Language and target version are left null, and
                // single sign-on with the OS account is off.
                var options = new CoreWebView2EnvironmentOptions(
                    "--disable-background-networking --disable-component-update --disable-domain-reliability --disable-sync",
                    null, null, false);
                // A null browser folder means the installed WebView2 runtime is used.
                Task<CoreWebView2Environment> task = CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                _sharedEnvironment = task;
                // The continuation runs only on a fault or cancellation and clears the cache so
                // the next caller tries again. ReferenceEquals keeps it from clearing a newer
                // task.
                task.ContinueWith(
                    completed =>
                    {
                        lock (SharedEnvironmentGate)
                        {
                            if (ReferenceEquals(_sharedEnvironment, completed))
                            {
                                _sharedEnvironment = null;
                            }
                        }
                    },
                    TaskContinuationOptions.NotOnRanToCompletion);
                // Callers awaiting the returned task see its failure directly, even after the
                // cache has been cleared.
                return task;
            }
        }
    }
}
