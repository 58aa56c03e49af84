/*
 * Hosts the Outlook COM add-in: Outlook calls the IDTExtensibility2 lifecycle methods, asks for
 * ribbon XML and a task-pane factory, and calls the ribbon callbacks on this object. Runtime
 * startup is deferred to a one-shot 250 ms WinForms timer, which creates the IPC client, the
 * Outlook contact collector, a recurring status timer and the sidebar manager. IPC client events
 * only put UiEvent records into a concurrent queue. The status timer drains that queue, polls
 * connection state and revisions, and refreshes the ribbon and sidebars when any of them changed.
 * Ribbon buttons, sidebar commands and the incoming-call form all call into the IPC client, and
 * Shutdown tears everything down once, guarded by _shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BRALEVEX.OutlookAddin.Infrastructure;
using BRALEVEX.OutlookAddin.Ipc;
using BRALEVEX.OutlookAddin.Sidebar;
using BRALEVEX.OutlookAddin.Com;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BRALEVEX.OutlookAddin
{
    /// <summary>
    /// COM-visible add-in class with an AutoDual class interface, so Outlook can call the ribbon
    /// callbacks named in the ribbon XML on it through late binding; the Guid and ProgId attributes
    /// give the COM identity of the class.
    /// </summary>
    [Guid("4DCB4C5E-72A1-4511-A48E-F99D392C23D9")]
    [ProgId(AddIn.ProgId)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public sealed class AddIn : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer, IAddInRibbonCallbacks
    {
        /// <summary>
        /// Used by the ProgId attribute on this class, so the COM ProgId and this constant are
        /// always the same string.
        /// </summary>
        public const string ProgId = "BRALEVEX.OutlookAddin";

        /// <summary>
        /// The try/catch matters here: an exception escaping a static constructor would turn into a
        /// TypeInitializationException and leave the type unusable for the rest of the process.
        /// </summary>
        static AddIn()
        {
            // Nur Diagnose: bestätigt, dass die .NET-Laufzeit diese Add-in-Klasse tatsächlich lädt.
            try { AsyncLog.Info("Typ AddIn wurde von der Laufzeit geladen."); }
            catch { }
        }

        /// <summary>
        /// Holds each IRibbonUI handed to OnRibbonLoad so the toggle can be invalidated later; it
        /// is created lazily, entries that throw on invalidation are dropped, and all are released
        /// in Shutdown.
        /// </summary>
        private List<IRibbonUI> _ribbons;
        private Outlook.Application _application;
        /// <summary>
        /// Null until the deferred start succeeds and again after DisposeIpcClient; nearly every
        /// method checks for null or copies it to a local first.
        /// </summary>
        private IBralevexIpcClient _ipcClient;
        /// <summary>
        /// Non-null only while a deferred start is pending, which is one of the conditions
        /// ScheduleRuntimeStartup uses to avoid a second start.
        /// </summary>
        private Timer _startupTimer;
        private Timer _statusTimer;
        private OutlookContactCollector _outlookContactCollector;
        /// <summary>
        /// DateTime.MaxValue means no periodic contact refresh is due;
        /// RequestOutlookContactsRefresh moves it to one hour after the current time.
        /// </summary>
        private DateTime _nextOutlookContactsRefreshUtc = DateTime.MaxValue;
        /// <summary>
        /// Written by the IPC event handlers and read only by DrainUiEvents, so all UI work happens
        /// on the status timer tick.
        /// </summary>
        private readonly ConcurrentQueue<UiEvent> _uiEvents = new ConcurrentQueue<UiEvent>();
        /// <summary>
        /// Values seen on the last status tick; any difference from the client's current values
        /// causes a full UI refresh.
        /// </summary>
        private IpcConnectionState _lastConnectionState;
        private bool _lastCallActive;
        /// <summary>
        /// The start values -2 and -1 equal the fallbacks StatusTimerOnTick uses while no client
        /// exists, so ticks before startup see no change and do not refresh.
        /// </summary>
        private long _lastPresenceRevision = -2;
        private long _lastDataRevision = -1;
        /// <summary>
        /// Reused across calls while it is not disposed; it is closed and set to null when its call
        /// ends or the connection drops.
        /// </summary>
        private IncomingCallForm _incomingCallForm;
        /// <summary>
        /// Kept only until EnsureTaskPaneManager passes it to the sidebar manager, which then owns
        /// it; it is released here only if no manager ever takes it.
        /// </summary>
        private ICTPFactory _taskPaneFactory;
        private ExplorerTaskPaneManager _taskPanes;
        /// <summary>
        /// The call shown in the sidebar, or null when no call is tracked; updated from
        /// incoming-call and call-state events.
        /// </summary>
        private SidebarCallSnapshot _activeCall;
        private string _ownName;
        /// <summary>
        /// True between a successful deferred start and Shutdown; EnsureTaskPaneManager builds
        /// sidebars only while it is set.
        /// </summary>
        private bool _runtimeStarted;
        /// <summary>
        /// Once set, it blocks startup scheduling, event queuing, factory acceptance and contact
        /// publishing; only OnConnection clears it again.
        /// </summary>
        private bool _shutdown;

        public AddIn()
        {
            // Nur Diagnose: bestätigt, dass der COM-Servercode instanziiert wird.
            try { AsyncLog.Info("Instanz wurde erzeugt."); }
            catch { }
        }

        /// <summary>
        /// Returns the explorer ribbon for the main window and the item ribbon for mail read, mail
        /// compose and contact windows. Other ribbon IDs get null, meaning no custom UI, and
        /// exceptions are logged and also turned into null so none crosses the COM boundary.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            try
            {
                AsyncLog.Info("GetCustomUI angefragt fuer " + (ribbonId ?? "<null>") + ".");
                if (string.Equals(ribbonId, "Microsoft.Outlook.Explorer", StringComparison.Ordinal))
                {
                    return RibbonXml.Explorer;
                }

                if (string.Equals(ribbonId, "Microsoft.Outlook.Mail.Read", StringComparison.Ordinal) ||
                    string.Equals(ribbonId, "Microsoft.Outlook.Mail.Compose", StringComparison.Ordinal) ||
                    string.Equals(ribbonId, "Microsoft.Outlook.Contact", StringComparison.Ordinal))
                {
                    return RibbonXml.Item;
                }

                return null;
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg GetCustomUI ist fehlgeschlagen.", ex);
                return null;
            }
        }

        /// <summary>
        /// Called once per loaded ribbon; every instance is kept because the toggle must be
        /// invalidated in each window. The immediate invalidation makes the toggle ask
        /// GetSidebarPressed for its real state.
        /// </summary>
        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            try
            {
                if (ribbonUi == null)
                {
                    return;
                }

                if (_ribbons == null)
                {
                    _ribbons = new List<IRibbonUI>();
                }

                _ribbons.Add(ribbonUi);
                ribbonUi.InvalidateControl("BralevexSidebarToggle");
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnRibbonLoad ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// Ribbon button and context-menu entry (below) share DialSelection; the control argument
        /// is not used.
        /// </summary>
        public void OnDial(IRibbonControl control)
        {
            try
            {
                DialSelection();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnDial ist fehlgeschlagen.", ex);
            }
        }

        public void OnContextDial(IRibbonControl control)
        {
            try
            {
                DialSelection();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnContextDial ist fehlgeschlagen.", ex);
            }
        }

        public void OnHangup(IRibbonControl control)
        {
            try
            {
                HangupActiveCall();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnHangup ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// Enables the hang-up button only when a client exists, is connected and reports an active
        /// call; all other cases, errors included, return false.
        /// </summary>
        public bool GetHangupEnabled(IRibbonControl control)
        {
            try
            {
                return _ipcClient != null && _ipcClient.IsConnected && _ipcClient.HasActiveCall;
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg GetHangupEnabled ist fehlgeschlagen.", ex);
                return false;
            }
        }

        /// <summary>
        /// The pressed value applies only to the active explorer's pane. The invalidation afterward
        /// makes the toggle call GetSidebarPressed again, so the button shows actual visibility:
        /// with no sidebar manager it falls back to unpressed.
        /// </summary>
        public void OnToggleSidebar(IRibbonControl control, bool pressed)
        {
            try
            {
                if (_taskPanes != null)
                {
                    _taskPanes.SetActivePaneVisible(pressed);
                }
                InvalidateRibbonControls();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnToggleSidebar ist fehlgeschlagen.", ex);
            }
        }

        public bool GetSidebarPressed(IRibbonControl control)
        {
            try
            {
                return _taskPanes != null && _taskPanes.IsActivePaneVisible();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg GetSidebarPressed ist fehlgeschlagen.", ex);
                return false;
            }
        }

        /// <summary>
        /// The control's Tag picks the picture; a null control passes a null tag to RibbonImages.
        /// </summary>
        public object GetRibbonImage(IRibbonControl control)
        {
            try
            {
                return RibbonImages.GetPicture(control != null ? control.Tag : null);
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg GetRibbonImage ist fehlgeschlagen.", ex);
                return null;
            }
        }

        /// <summary>
        /// Checks run in order: no client or Starting gives the initializing text, Unavailable asks
        /// the user to start the desktop app, and any other state depends on IsConnected. A client
        /// in Unavailable therefore never shows "nicht verbunden".
        /// </summary>
        public string GetConnectionLabel(IRibbonControl control)
        {
            try
            {
                if (_ipcClient == null || _ipcClient.ConnectionState == IpcConnectionState.Starting)
                {
                    return "Status: wird initialisiert";
                }
                if (_ipcClient.ConnectionState == IpcConnectionState.Unavailable)
                {
                    return "Status: BRALEVEX Desktop-App starten";
                }
                return _ipcClient.IsConnected ? "Status: verbunden" : "Status: nicht verbunden";
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg GetConnectionLabel ist fehlgeschlagen.", ex);
                return "Status: nicht verbunden";
            }
        }

        /// <summary>
        /// Accepts the factory only before shutdown and while no sidebar manager exists; in those
        /// other cases it is released at once. A different factory held from an earlier call is
        /// released before the new one replaces it.
        /// </summary>
        public void CTPFactoryAvailable(ICTPFactory ctpFactory)
        {
            try
            {
                if (ctpFactory == null)
                {
                    return;
                }
                if (_shutdown)
                {
                    ExplorerTaskPaneManager.ReleaseComObject(ctpFactory);
                    return;
                }
                if (_taskPanes != null)
                {
                    ExplorerTaskPaneManager.ReleaseComObject(ctpFactory);
                    return;
                }
                if (_taskPaneFactory != null && !ReferenceEquals(_taskPaneFactory, ctpFactory))
                {
                    ExplorerTaskPaneManager.ReleaseComObject(_taskPaneFactory);
                }
                _taskPaneFactory = ctpFactory;
                AsyncLog.Info("Custom-Task-Pane-Factory wurde von Outlook bereitgestellt.");
                // If the runtime is already up, sidebars are built now; otherwise the deferred
                // start calls EnsureTaskPaneManager, so whichever of the two happens last creates
                // the manager.
                if (_runtimeStarted)
                {
                    EnsureTaskPaneManager();
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg CTPFactoryAvailable ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// Resets per-connection state so a reconnect after an earlier Shutdown starts clean;
        /// _lastDataRevision is left as it is.
        /// </summary>
        public void OnConnection(object application, ExtConnectMode connectMode, object addInInstance, ref Array custom)
        {
            try
            {
                AsyncLog.Info("OnConnection wurde erreicht, Modus: " + connectMode + ".");
                _shutdown = false;
                _lastConnectionState = IpcConnectionState.Starting;
                _lastCallActive = false;
                _lastPresenceRevision = -2;
                _activeCall = null;
                _ownName = null;
                _runtimeStarted = false;
                // The as-cast yields null for any host object that is not an Outlook Application,
                // which blocks the early start below and later keeps EnsureTaskPaneManager from
                // building sidebars.
                _application = application as Outlook.Application;
                AsyncLog.Info("Add-in-Verbindung wurde initialisiert.");
                // Für Outlook-Sitzungen, die bereits laufen, gibt es kein
                // nachfolgendes OnStartupComplete.
                if (AddInStartRule.StartsRuntimeOnConnection((int)connectMode) && _application != null)
                {
                    AsyncLog.Start();
                    AsyncLog.Info("Add-in bei laufendem Outlook eingeschaltet, Laufzeit startet ohne OnStartupComplete.");
                    ScheduleRuntimeStartup();
                }
            }
            catch (Exception ex)
            {
                // Dropping the application after a failure keeps sidebars from being built and
                // makes ResolveOwnDisplayName fall back to the Windows user name.
                AsyncLog.Error("COM-Einstieg OnConnection ist fehlgeschlagen.", ex);
                _application = null;
            }
        }

        /// <summary>
        /// OnBeginShutdown also calls Shutdown; whichever comes second returns at once because
        /// _shutdown is already set.
        /// </summary>
        public void OnDisconnection(ExtDisconnectMode removeMode, ref Array custom)
        {
            try
            {
                Shutdown("Add-in getrennt, Modus: " + removeMode + ".");
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnDisconnection ist fehlgeschlagen.", ex);
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
            try
            {
                AsyncLog.Info("OnAddInsUpdate wurde erreicht.");
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnAddInsUpdate ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// If OnConnection already scheduled the start, ScheduleRuntimeStartup returns without
        /// creating a second timer.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                AsyncLog.Start();
                AsyncLog.Info("Outlook-Start abgeschlossen.");
                ScheduleRuntimeStartup();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnStartupComplete ist fehlgeschlagen.", ex);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            try
            {
                Shutdown("Outlook wird beendet.");
            }
            catch (Exception ex)
            {
                AsyncLog.Error("COM-Einstieg OnBeginShutdown ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// Does nothing after shutdown, while a start is pending or once a client exists, so
        /// repeated calls create at most one client. A WinForms Timer raises Tick through the
        /// message loop of the thread that created it.
        /// </summary>
        private void ScheduleRuntimeStartup()
        {
            if (_shutdown || _startupTimer != null || _ipcClient != null)
            {
                return;
            }

            _startupTimer = new Timer();
            _startupTimer.Interval = 250;
            _startupTimer.Tick += StartupTimerOnTick;
            _startupTimer.Start();
            AsyncLog.Info("IPC-Start wurde auf den Outlook-UI-Thread verschoben.");
        }

        /// <summary>
        /// Disposes its own timer first, so the start runs once even if it fails. On failure the
        /// partial objects are disposed and no retry is scheduled; the add-in stays loaded without
        /// IPC.
        /// </summary>
        private void StartupTimerOnTick(object sender, EventArgs eventArgs)
        {
            try
            {
                StopAndDisposeTimer(ref _startupTimer, StartupTimerOnTick);
                if (_shutdown)
                {
                    return;
                }
                AsyncLog.Info("Verzögerter IPC-Start beginnt; ApartmentState=" + System.Threading.Thread.CurrentThread.GetApartmentState() + ".");
                var ipcClient = new BralevexIpcClient();
                // Handlers are attached before Start, so events raised while the client starts are
                // already queued.
                ipcClient.ConnectionStateChanged += IpcClientOnConnectionStateChanged;
                ipcClient.IncomingCallReceived += IpcClientOnIncomingCallReceived;
                ipcClient.CallStateChanged += IpcClientOnCallStateChanged;
                ipcClient.Notice += IpcClientOnNotice;
                ipcClient.OutlookContactsRequested += IpcClientOnOutlookContactsRequested;
                // The client reads this value through the delegate each time it needs it, not as a
                // copy taken at startup.
                ipcClient.WindowsWithVisibleSidebar = delegate { return ExplorerTaskPaneManager.WindowsWithVisibleSidebar; };
                _ipcClient = ipcClient;
                _outlookContactCollector = new OutlookContactCollector(
                    _application,
                    PublishOutlookContacts);
                ipcClient.Start();
                _statusTimer = new Timer();
                _statusTimer.Interval = 250;
                _statusTimer.Tick += StatusTimerOnTick;
                _statusTimer.Start();
                _ownName = ResolveOwnDisplayName();
                // Must be set before EnsureTaskPaneManager, which returns early while
                // _runtimeStarted is false.
                _runtimeStarted = true;
                EnsureTaskPaneManager();
                RefreshAllUi();
                AsyncLog.Info("Verzögerter IPC-Start wurde abgeschlossen.");
            }
            catch (Exception ex)
            {
                AsyncLog.Error("Verzögerter IPC-Start ist fehlgeschlagen; das Add-in bleibt geladen.", ex);
                DisposeOutlookContactCollector();
                DisposeIpcClient();
                StopAndDisposeTimer(ref _statusTimer, StatusTimerOnTick);
            }
        }

        /// <summary>
        /// Asks PhoneNumberResolver for a number using the Outlook application; when it fails, its
        /// error text is shown as an information message and nothing is dialed.
        /// </summary>
        private void DialSelection()
        {
            try
            {
                string number;
                string error;
                if (!PhoneNumberResolver.TryResolve(_application, out number, out error))
                {
                    ShowMessageSafe(error, MessageBoxIcon.Information);
                    return;
                }

                AsyncLog.Info("Wählaktion aus Outlook angefordert.");
                SubmitDialNumber(number);
            }
            catch (Exception ex)
            {
                AsyncLog.Error("Wählaktion ist fehlgeschlagen.", ex);
                ShowMessageSafe("Die Rufnummer konnte nicht an BRALEVEX übergeben werden. Details stehen im Add-in-Protokoll.", MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs every 250 ms. Draining comes first so queued connection events can update state and
        /// the UI before the poll. The hourly contact refresh fires only while connected and once
        /// the due time has passed.
        /// </summary>
        private void StatusTimerOnTick(object sender, EventArgs eventArgs)
        {
            try
            {
                DrainUiEvents();
                if (_ipcClient != null && _ipcClient.IsConnected &&
                    DateTime.UtcNow >= _nextOutlookContactsRefreshUtc)
                {
                    RequestOutlookContactsRefresh();
                }
                if (_taskPanes != null)
                {
                    _taskPanes.PollWindowState();
                }
                // With no client the fallbacks Starting, false, -2 and -1 match the field start
                // values, so nothing refreshes until a client reports something.
                IpcConnectionState state = _ipcClient == null ? IpcConnectionState.Starting : _ipcClient.ConnectionState;
                bool callActive = _ipcClient != null && _ipcClient.HasActiveCall;
                long presenceRevision = _ipcClient == null ? -2 : _ipcClient.PresenceRevision;
                long dataRevision = _ipcClient == null ? -1 : _ipcClient.DataRevision;
                // A change in any one of the four values, for example the presence revision going
                // from 4 to 5, updates all four stored values and refreshes ribbon and sidebars
                // once.
                if (state != _lastConnectionState || callActive != _lastCallActive ||
                    presenceRevision != _lastPresenceRevision || dataRevision != _lastDataRevision)
                {
                    _lastConnectionState = state;
                    _lastCallActive = callActive;
                    _lastPresenceRevision = presenceRevision;
                    _lastDataRevision = dataRevision;
                    RefreshAllUi();
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Error("Statusaktualisierung ist fehlgeschlagen.", ex);
            }
        }

        /// <summary>
        /// Like the four handlers below it, this only queues the event and leaves all UI work to
        /// the status timer; events that arrive after shutdown are dropped.
        /// </summary>
        private void IpcClientOnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs eventArgs)
        {
            try
            {
                if (!_shutdown)
                {
                    _uiEvents.Enqueue(UiEvent.FromConnectionState(eventArgs));
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Verbindungsstatus konnte nicht für die UI vorgemerkt werden: " + ex.Message);
            }
        }

        private void IpcClientOnIncomingCallReceived(object sender, IncomingCallEventArgs eventArgs)
        {
            try
            {
                if (!_shutdown)
                {
                    _uiEvents.Enqueue(UiEvent.Incoming(eventArgs));
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Eingehender Anruf konnte nicht für die UI vorgemerkt werden: " + ex.Message);
            }
        }

        private void IpcClientOnCallStateChanged(object sender, CallStateEventArgs eventArgs)
        {
            try
            {
                if (!_shutdown)
                {
                    _uiEvents.Enqueue(UiEvent.FromCallState(eventArgs));
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Anrufstatus konnte nicht für die UI vorgemerkt werden: " + ex.Message);
            }
        }

        private void IpcClientOnNotice(object sender, IpcNoticeEventArgs eventArgs)
        {
            try
            {
                if (!_shutdown)
                {
                    _uiEvents.Enqueue(UiEvent.FromNotice(eventArgs));
                }
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("IPC-Hinweis konnte nicht für die UI vorgemerkt werden: " + ex.Message);
            }
        }

        private void IpcClientOnOutlookContactsRequested(object sender, EventArgs eventArgs)
        {
            try
            {
                if (!_shutdown)
                {
                    _uiEvents.Enqueue(UiEvent.OutlookContactsRefresh());
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged here, not its message.
                AsyncLog.Warn("Outlook-Kontaktanforderung konnte nicht vorgemerkt werden (" +
                    ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Handles every queued event in arrival order within one tick.
        /// </summary>
        private void DrainUiEvents()
        {
            UiEvent item;
            while (_uiEvents.TryDequeue(out item))
            {
                if (item.Kind == UiEventKind.IncomingCall)
                {
                    ShowIncomingCall(item.IncomingCall);
                }
                else if (item.Kind == UiEventKind.CallState)
                {
                    UpdateIncomingCall(item.CallState);
                }
                else if (item.Kind == UiEventKind.Notice)
                {
                    ShowMessageSafe(item.Notice.Message,
                        item.Notice.IsError ? MessageBoxIcon.Error : MessageBoxIcon.Information);
                }
                else if (item.Kind == UiEventKind.ConnectionState)
                {
                    // Connected triggers an immediate contact refresh, which also sets the next
                    // hourly due time. Any other state cancels the collector, clears the schedule
                    // and removes call UI, since a call can no longer be controlled.
                    _lastConnectionState = item.ConnectionState.State;
                    if (item.ConnectionState.State == IpcConnectionState.Connected)
                    {
                        RequestOutlookContactsRefresh();
                    }
                    else
                    {
                        _nextOutlookContactsRefreshUtc = DateTime.MaxValue;
                        if (_outlookContactCollector != null)
                        {
                            _outlookContactCollector.Cancel();
                        }
                        ClearCallUiAfterDisconnect();
                    }
                    RefreshAllUi();
                }
                else if (item.Kind == UiEventKind.OutlookContactsRequested)
                {
                    RequestOutlookContactsRefresh();
                }
            }
        }

        /// <summary>
        /// Requires a connected client that lists the "outlookContacts" capability and a collector.
        /// The next due time is set before the request, so a refresh requested now is followed by
        /// the next automatic one an hour later.
        /// </summary>
        private void RequestOutlookContactsRefresh()
        {
            if (_shutdown || _ipcClient == null || !_ipcClient.IsConnected ||
                !_ipcClient.HasCapability("outlookContacts") ||
                _outlookContactCollector == null)
            {
                return;
            }

            _nextOutlookContactsRefreshUtc = DateTime.UtcNow.AddHours(1);
            _outlookContactCollector.RequestRefresh();
        }

        /// <summary>
        /// Callback given to the collector. The client is copied to a local so the checks and the
        /// publish use the same instance even if the field is cleared meanwhile, and connection and
        /// capability are checked again because they may have changed since the request.
        /// </summary>
        private void PublishOutlookContacts(IList<OutlookContactSnapshotEntry> items, bool truncated)
        {
            IBralevexIpcClient ipcClient = _ipcClient;
            if (_shutdown || ipcClient == null || !ipcClient.IsConnected ||
                !ipcClient.HasCapability("outlookContacts"))
            {
                return;
            }

            ipcClient.PublishOutlookContacts(items, truncated);
        }

        /// <summary>
        /// Records the call as ringing and incoming before refreshing. If the sidebar manager
        /// reports it showed the call, no popup appears; otherwise the form is created or reused.
        /// </summary>
        private void ShowIncomingCall(IncomingCallEventArgs eventArgs)
        {
            _activeCall = new SidebarCallSnapshot(eventArgs.CallId, "ringing", eventArgs.Number, eventArgs.Name, true);
            RefreshAllUi();
            if (_taskPanes != null && _taskPanes.ShowForIncomingCall())
            {
                return;
            }
            if (_incomingCallForm == null || _incomingCallForm.IsDisposed)
            {
                _incomingCallForm = new IncomingCallForm(AnswerIncomingCall, RejectIncomingCall);
            }
            _incomingCallForm.ShowCall(eventArgs.CallId, eventArgs.Number, eventArgs.Name);
        }

        /// <summary>
        /// Blank number or name in the event is filled from the tracked call with the same ID.
        /// Example: call "a" arrives ringing with a number, then "connected" comes with an empty
        /// number; the snapshot keeps the number and stays marked incoming.
        /// </summary>
        private void UpdateIncomingCall(CallStateEventArgs eventArgs)
        {
            bool wasIncomingCall = _activeCall != null &&
                string.Equals(_activeCall.CallId, eventArgs.CallId, StringComparison.Ordinal) &&
                _activeCall.Incoming;
            string number = eventArgs.Number;
            string name = eventArgs.Name;
            if (_activeCall != null && string.Equals(_activeCall.CallId, eventArgs.CallId, StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(number)) number = _activeCall.Number;
                if (string.IsNullOrWhiteSpace(name)) name = _activeCall.Name;
            }
            // An ended or failed event clears the tracked call only when it is the same call or
            // none is tracked, so ending an unrelated call ID leaves the current call shown.
            if (eventArgs.State == "ended" || eventArgs.State == "failed")
            {
                if (_activeCall == null || string.Equals(_activeCall.CallId, eventArgs.CallId, StringComparison.Ordinal))
                {
                    _activeCall = null;
                }
            }
            else
            {
                _activeCall = new SidebarCallSnapshot(eventArgs.CallId, eventArgs.State, number, name, wasIncomingCall);
            }
            RefreshAllUi();
            // The form only follows events for the call it shows, and it is closed and disposed
            // when that call ends or fails.
            var form = _incomingCallForm;
            if (form == null || form.IsDisposed ||
                !string.Equals(form.CallId, eventArgs.CallId, StringComparison.Ordinal))
            {
                return;
            }
            form.UpdateCall(eventArgs.State, eventArgs.Number, eventArgs.Name);
            if (eventArgs.State == "ended" || eventArgs.State == "failed")
            {
                form.Close();
                form.Dispose();
                _incomingCallForm = null;
            }
        }

        /// <summary>
        /// Shared by the popup form and the sidebar manager; a missing client and a false result
        /// from the client both produce the same warning.
        /// </summary>
        private void AnswerIncomingCall(string callId)
        {
            IBralevexIpcClient client = _ipcClient;
            if (client == null || !client.AnswerCall(callId))
            {
                ShowMessageSafe("Der eingehende Anruf konnte nicht angenommen werden.", MessageBoxIcon.Warning);
            }
        }

        private void RejectIncomingCall(string callId)
        {
            IBralevexIpcClient client = _ipcClient;
            if (client == null || !client.RejectCall(callId))
            {
                ShowMessageSafe("Der eingehende Anruf konnte nicht abgelehnt werden.", MessageBoxIcon.Warning);
            }
        }

        private void FocusDesktopApp()
        {
            IBralevexIpcClient client = _ipcClient;
            if (client == null || !client.FocusDesktopApp())
            {
                ShowMessageSafe("BRALEVEX konnte nicht in den Vordergrund geholt werden.", MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Close or Dispose errors are swallowed because this runs during disconnect handling,
        /// where the form may already be gone.
        /// </summary>
        private void ClearCallUiAfterDisconnect()
        {
            _activeCall = null;
            var form = _incomingCallForm;
            if (form == null)
            {
                return;
            }
            try
            {
                form.Close();
                form.Dispose();
            }
            catch
            {
            }
            _incomingCallForm = null;
        }

        /// <summary>
        /// A missing client and a false result from Hangup both lead to the "no active call"
        /// message.
        /// </summary>
        private void HangupActiveCall()
        {
            IBralevexIpcClient client = _ipcClient;
            if (client == null || !client.Hangup())
            {
                ShowMessageSafe("BRALEVEX meldet keinen aktiven Anruf.", MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The number is trimmed first and must then be 1 to 64 characters; for example " 123 "
        /// becomes "123" and is submitted, while whitespace only is rejected.
        /// </summary>
        private void SubmitDialNumber(string number)
        {
            number = (number ?? string.Empty).Trim();
            if (number.Length == 0 || number.Length > 64)
            {
                ShowMessageSafe("Bitte gib eine gültige Rufnummer ein.", MessageBoxIcon.Information);
                return;
            }
            IBralevexIpcClient client = _ipcClient;
            if (client == null)
            {
                ShowMessageSafe("Die Verbindung zu BRALEVEX wird noch initialisiert. Bitte den Wählversuch kurz wiederholen.", MessageBoxIcon.Information);
                return;
            }

            // Only these four results show a message; any other result shows nothing.
            switch (client.Dial(number))
            {
                case DialSubmissionResult.ProtocolPrefilled:
                    ShowMessageSafe("BRALEVEX wurde geöffnet und die Rufnummer wurde übernommen. Es wurde noch nicht gewählt; bitte starte den Anruf in BRALEVEX.", MessageBoxIcon.Information);
                    break;
                case DialSubmissionResult.IntegrationUnavailable:
                    ShowMessageSafe("BRALEVEX ist nicht erreichbar. Bitte starte die BRALEVEX Desktop-App und versuch es dann erneut.", MessageBoxIcon.Warning);
                    break;
                case DialSubmissionResult.Initializing:
                    ShowMessageSafe("Die sichere BRALEVEX-Integration wird noch geprüft. Bitte versuch es gleich erneut.", MessageBoxIcon.Information);
                    break;
                case DialSubmissionResult.ProtocolLaunchFailed:
                    ShowMessageSafe("BRALEVEX konnte nicht geöffnet werden. Es wurde kein Anruf gestartet.", MessageBoxIcon.Error);
                    break;
            }
        }

        /// <summary>
        /// Ownership of the factory moves before construction: the field is cleared first, so
        /// Shutdown never releases a factory the manager may already hold.
        /// </summary>
        private void EnsureTaskPaneManager()
        {
            if (_shutdown || !_runtimeStarted || _taskPanes != null || _taskPaneFactory == null || _application == null)
            {
                return;
            }
            var factory = _taskPaneFactory;
            _taskPaneFactory = null;
            try
            {
                _taskPanes = new ExplorerTaskPaneManager(_application, factory, CreateSidebarSnapshot,
                    SubmitDialNumber,
                    HangupActiveCall,
                    AnswerIncomingCall,
                    RejectIncomingCall,
                    HandleSidebarCommand,
                    InvalidateRibbonControls);
                _taskPanes.Start();
            }
            catch (Exception ex)
            {
                AsyncLog.Error("Outlook-Seitenleisten konnten nicht initialisiert werden.", ex);
                var partial = _taskPanes;
                _taskPanes = null;
                if (partial != null)
                {
                    partial.Dispose();
                }
                else
                {
                    ExplorerTaskPaneManager.ReleaseComObject(factory);
                }
            }
        }

        /// <summary>
        /// Builds everything a sidebar shows from the client's current getters, with empty lists,
        /// zero, 2000, "idle" and empty strings as defaults when no client exists.
        /// </summary>
        private SidebarSnapshot CreateSidebarSnapshot(bool darkTheme)
        {
            IBralevexIpcClient client = _ipcClient;
            IpcConnectionState state = client == null ? IpcConnectionState.Starting : client.ConnectionState;
            IList<PresenceSnapshotEntry> presence = client == null ? new List<PresenceSnapshotEntry>() : client.GetPresenceSnapshot();
            // The tracked call is shown only while connected. If the client reports an active call
            // that is not tracked, a placeholder with an empty ID and state "connected" is shown
            // instead.
            SidebarCallSnapshot call = state == IpcConnectionState.Connected ? _activeCall : null;
            if (call == null && state == IpcConnectionState.Connected && client != null && client.HasActiveCall)
            {
                call = new SidebarCallSnapshot(string.Empty, "connected", string.Empty, string.Empty, false);
            }
            return new SidebarSnapshot(
                _ownName,
                state,
                presence,
                call,
                darkTheme,
                client == null ? 0 : client.SessionRevision,
                client != null && client.CapabilitiesLoaded,
                client == null ? new List<string>() : client.GetCapabilitiesSnapshot(),
                client != null && client.PresenceRevision >= 0,
                client != null && client.CallHistoryLoaded,
                client == null ? new List<CallHistorySnapshotEntry>() : client.GetCallHistorySnapshot(),
                client != null && client.ChatConversationsLoaded,
                client == null ? new List<ChatConversationSnapshotEntry>() : client.GetChatConversationsSnapshot(),
                client == null ? string.Empty : client.ChatMessagesPeerExtension,
                client != null && client.ChatMessagesLoaded,
                client == null ? new List<ChatMessageSnapshotEntry>() : client.GetChatMessagesSnapshot(),
                client == null ? string.Empty : client.ContactsQuery,
                client != null && client.ContactsLoaded,
                client != null && client.ContactsLoading,
                client == null ? 0 : client.ContactsTotal,
                client != null && client.ContactsTruncated,
                client == null ? new List<ContactSnapshotEntry>() : client.GetContactsSnapshot(),
                client != null && client.ContactsMetaLoaded,
                client != null && client.ContactsMetaLoading,
                client == null ? new List<ContactOptionSnapshotEntry>() : client.GetContactSalutationsSnapshot(),
                client == null ? new List<ContactOptionSnapshotEntry>() : client.GetContactNumberTypesSnapshot(),
                client == null ? 2000 : client.ContactNotesMaxLength,
                client == null ? string.Empty : client.ContactWriteToken,
                client == null ? "idle" : client.ContactWriteState,
                client == null ? string.Empty : client.ContactWriteErrorCode);
        }

        /// <summary>
        /// Unknown command types and a missing client are ignored. Only the request-style commands
        /// refresh right away, and only when the client returns true; call-control commands reach
        /// the UI later through IPC events or revision changes.
        /// </summary>
        private void HandleSidebarCommand(SidebarCommand command)
        {
            if (command == null || _ipcClient == null)
            {
                return;
            }
            bool refresh = false;
            switch (command.Type)
            {
                case "requestCallHistory":
                    refresh = _ipcClient.RequestCallHistory();
                    break;
                case "requestChatConversations":
                    refresh = _ipcClient.RequestChatConversations();
                    break;
                case "openChat":
                    refresh = _ipcClient.OpenChat(command.PeerExtension);
                    break;
                case "sendChat":
                    _ipcClient.SendChat(command.PeerExtension, command.Body);
                    break;
                case "requestContacts":
                    refresh = _ipcClient.RequestContacts(command.Query);
                    break;
                case "requestContactsMeta":
                    refresh = _ipcClient.RequestContactsMeta();
                    break;
                case "createContact":
                    refresh = _ipcClient.CreateContact(command.Contact, command.RequestToken);
                    break;
                case "updateContact":
                    refresh = _ipcClient.UpdateContact(command.ContactId, command.Contact, command.RequestToken);
                    break;
                case "deleteContact":
                    refresh = _ipcClient.DeleteContact(command.ContactId, command.RequestToken);
                    break;
                case "answerCall":
                    _ipcClient.AnswerCall(command.CallId);
                    break;
                case "rejectCall":
                    _ipcClient.RejectCall(command.CallId);
                    break;
                case "setMute":
                    _ipcClient.SetMute(command.Enabled);
                    break;
                case "setHold":
                    _ipcClient.SetHold(command.Enabled);
                    break;
                case "sendDtmf":
                    _ipcClient.SendDtmf(command.Digit);
                    break;
                case "focusApp":
                    FocusDesktopApp();
                    break;
            }
            if (refresh)
            {
                RefreshAllUi();
            }
        }

        /// <summary>
        /// Invalidates the ribbon toggle and rebuilds the sidebars; the ribbon invalidation happens
        /// even when no sidebar manager exists.
        /// </summary>
        private void RefreshAllUi()
        {
            InvalidateRibbonControls();
            if (_taskPanes != null)
            {
                _taskPanes.Refresh();
            }
        }

        /// <summary>
        /// Falls back to the Windows user name when there is no application, no current user, a
        /// blank name or an exception. Both COM objects are released in finally on every path,
        /// including the early return.
        /// </summary>
        private string ResolveOwnDisplayName()
        {
            Outlook.NameSpace session = null;
            Outlook.Recipient currentUser = null;
            try
            {
                if (_application == null)
                {
                    return Environment.UserName;
                }
                session = _application.Session;
                currentUser = session.CurrentUser;
                return currentUser == null || string.IsNullOrWhiteSpace(currentUser.Name)
                    ? Environment.UserName
                    : currentUser.Name;
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Eigener Outlook-Anzeigename konnte nicht ermittelt werden: " + ex.Message);
                return Environment.UserName;
            }
            finally
            {
                ExplorerTaskPaneManager.ReleaseComObject(currentUser);
                ExplorerTaskPaneManager.ReleaseComObject(session);
            }
        }

        /// <summary>
        /// Walks the list backward so RemoveAt does not shift unvisited entries; a ribbon whose
        /// invalidation throws is dropped for good.
        /// </summary>
        private void InvalidateRibbonControls()
        {
            if (_ribbons == null)
            {
                return;
            }
            for (int i = _ribbons.Count - 1; i >= 0; i--)
            {
                try
                {
                    _ribbons[i].InvalidateControl("BralevexSidebarToggle");
                }
                catch
                {
                    _ribbons.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs once. Timers stop first so no tick runs during teardown, then the UI, the factory,
        /// the collector and the client are released. Logging stops last so warnings from teardown
        /// are still written.
        /// </summary>
        private void Shutdown(string message)
        {
            if (_shutdown)
            {
                return;
            }
            _shutdown = true;
            _runtimeStarted = false;
            StopAndDisposeTimer(ref _startupTimer, StartupTimerOnTick);
            StopAndDisposeTimer(ref _statusTimer, StatusTimerOnTick);
            CloseIncomingCallForm();
            var taskPanes = _taskPanes;
            _taskPanes = null;
            if (taskPanes != null)
            {
                try
                {
                    taskPanes.Dispose();
                }
                catch (Exception ex)
                {
                    AsyncLog.Warn("Outlook-Seitenleisten konnten nicht vollständig beendet werden: " + ex.Message);
                }
            }
            // Non-null only if no manager ever took the factory, since EnsureTaskPaneManager
            // clears the field on handoff.
            var taskPaneFactory = _taskPaneFactory;
            _taskPaneFactory = null;
            ExplorerTaskPaneManager.ReleaseComObject(taskPaneFactory);
            DisposeOutlookContactCollector();
            DisposeIpcClient();
            if (_ribbons != null)
            {
                foreach (IRibbonUI ribbon in _ribbons)
                {
                    try
                    {
                        if (ribbon != null && Marshal.IsComObject(ribbon))
                        {
                            Marshal.ReleaseComObject(ribbon);
                        }
                    }
                    catch (Exception ex)
                    {
                        AsyncLog.Warn("Ribbon-COM-Objekt konnte nicht freigegeben werden: " + ex.Message);
                    }
                }
                _ribbons.Clear();
            }
            _application = null;
            AsyncLog.Info(message);
            AsyncLog.Stop();
        }

        /// <summary>
        /// The field is cleared before disposal so any code that runs during it sees no client;
        /// handlers are detached before Dispose so no further events reach the queue.
        /// </summary>
        private void DisposeIpcClient()
        {
            IBralevexIpcClient client = _ipcClient;
            _ipcClient = null;
            if (client == null)
            {
                return;
            }
            try
            {
                client.ConnectionStateChanged -= IpcClientOnConnectionStateChanged;
                client.IncomingCallReceived -= IpcClientOnIncomingCallReceived;
                client.CallStateChanged -= IpcClientOnCallStateChanged;
                client.Notice -= IpcClientOnNotice;
                client.OutlookContactsRequested -= IpcClientOnOutlookContactsRequested;
                client.Dispose();
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("IPC-Client konnte nicht vollständig beendet werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Also clears the hourly schedule, so a later status tick cannot try to refresh contacts
        /// without a collector.
        /// </summary>
        private void DisposeOutlookContactCollector()
        {
            OutlookContactCollector collector = _outlookContactCollector;
            _outlookContactCollector = null;
            _nextOutlookContactsRefreshUtc = DateTime.MaxValue;
            if (collector == null)
            {
                return;
            }

            try
            {
                // Any exception here is logged as a fixed message without its details.
                collector.Dispose();
            }
            catch
            {
                // Sensitive Ausnahmepfade geben keine COM-Objekt- oder Live-Daten aus.
                AsyncLog.Warn("Outlook-Kontaktsammlung konnte nicht vollständig beendet werden.");
            }
        }

        private void CloseIncomingCallForm()
        {
            IncomingCallForm form = _incomingCallForm;
            _incomingCallForm = null;
            if (form == null)
            {
                return;
            }
            try
            {
                form.Close();
                form.Dispose();
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Anrufanzeige konnte nicht vollständig geschlossen werden: " + ex.Message);
            }
        }

        /// <summary>
        /// The caller's field is set to null before stopping, so a second call, or a call from the
        /// timer's own Tick handler, finds null and returns.
        /// </summary>
        private static void StopAndDisposeTimer(ref Timer timer, EventHandler handler)
        {
            Timer local = timer;
            timer = null;
            if (local == null)
            {
                return;
            }
            try
            {
                local.Stop();
                local.Tick -= handler;
                local.Dispose();
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("UI-Timer konnte nicht vollständig beendet werden: " + ex.Message);
            }
        }

        /// <summary>
        /// MessageBox.Show is modal and holds the caller until the user dismisses it; any exception
        /// is logged instead of reaching Outlook.
        /// </summary>
        private static void ShowMessageSafe(string message, MessageBoxIcon icon)
        {
            try
            {
                MessageBox.Show(message, "BRALEVEX", MessageBoxButtons.OK, icon);
            }
            catch (Exception ex)
            {
                AsyncLog.Warn("Hinweisdialog konnte nicht angezeigt werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Tells DrainUiEvents which UiEvent payload property is set.
        /// </summary>
        private enum UiEventKind
        {
            ConnectionState,
            IncomingCall,
            CallState,
            Notice,
            OutlookContactsRequested
        }

        /// <summary>
        /// Each instance has exactly one payload set, chosen by its factory method to match Kind;
        /// OutlookContactsRequested has none. The private setters keep the payload fixed after
        /// creation.
        /// </summary>
        private sealed class UiEvent
        {
            private UiEvent(UiEventKind kind)
            {
                Kind = kind;
            }

            internal UiEventKind Kind { get; private set; }
            internal IncomingCallEventArgs IncomingCall { get; private set; }
            internal CallStateEventArgs CallState { get; private set; }
            internal IpcNoticeEventArgs Notice { get; private set; }
            internal ConnectionStateChangedEventArgs ConnectionState { get; private set; }

            internal static UiEvent FromConnectionState(ConnectionStateChangedEventArgs eventArgs)
            {
                return new UiEvent(UiEventKind.ConnectionState) { ConnectionState = eventArgs };
            }

            internal static UiEvent Incoming(IncomingCallEventArgs eventArgs)
            {
                return new UiEvent(UiEventKind.IncomingCall) { IncomingCall = eventArgs };
            }

            internal static UiEvent FromCallState(CallStateEventArgs eventArgs)
            {
                return new UiEvent(UiEventKind.CallState) { CallState = eventArgs };
            }

            internal static UiEvent FromNotice(IpcNoticeEventArgs eventArgs)
            {
                return new UiEvent(UiEventKind.Notice) { Notice = eventArgs };
            }

            internal static UiEvent OutlookContactsRefresh()
            {
                return new UiEvent(UiEventKind.OutlookContactsRequested);
            }
        }
    }
}
