/*
 * Keeps one Office custom task pane per Outlook explorer window: it creates each pane through the
 * task pane factory, keeps the hosts in a list and pushes freshly built snapshots to their
 * controls. The internal operations check that they run on the thread that constructed the
 * manager. Callers refresh content with Refresh and poll with PollWindowState to pick up width and
 * theme changes. Pane events come back through PaneOnVisibilityChanged and PaneOnExplorerClosed,
 * which rebuild the static set of window handles whose sidebar is visible. One
 * SidebarWidthSettings instance is shared by all panes, so a width remembered in one window is the
 * starting width for panes created later.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using BRALEVEX.OutlookAddin.Infrastructure;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    /// <summary>
    /// Verwaltet genau eine CustomTaskPane pro Outlook-Fenster.
    /// </summary>
    internal sealed partial class ExplorerTaskPaneManager : IDisposable
    {
        /// <summary>
        /// Guards the reference to _visibleWindows, which is read from outside; writers replace the
        /// whole set instead of editing it, so the lock only has to cover the read and the swap of
        /// that reference.
        /// </summary>
        private static readonly object VisibleWindowsGate = new object();
        private static HashSet<IntPtr> _visibleWindows = new HashSet<IntPtr>();

        /// <summary>
        /// Returns the set that was current at the moment of the call; a later UpdateVisibleWindows
        /// installs a new set and leaves the returned one unchanged.
        /// </summary>
        internal static ICollection<IntPtr> WindowsWithVisibleSidebar
        {
            get { lock (VisibleWindowsGate) { return _visibleWindows; } }
        }

        private readonly Application _application;
        private readonly ICTPFactory _factory;
        private readonly Func<bool, SidebarSnapshot> _snapshotFactory;
        /// <summary>
        /// Loaded from disk once when the manager is constructed and then shared by every pane it
        /// creates.
        /// </summary>
        private readonly SidebarWidthSettings _widthSettings =
            new SidebarWidthSettings();
        private readonly List<ExplorerPaneHost> _panes =
            new List<ExplorerPaneHost>();
        private readonly Action<string> _dial;
        private readonly Action _hangup;
        private readonly Action<string> _answer;
        private readonly Action<string> _reject;
        private readonly Action<SidebarCommand> _command;
        private readonly Action _visibilityChanged;
        private readonly int _uiThreadId;
        private Explorers _explorers;
        private ExplorersEvents_Event _explorerEvents;
        private bool _disposed;

        internal ExplorerTaskPaneManager(
            Application application,
            ICTPFactory factory,
            Func<bool, SidebarSnapshot> snapshotFactory,
            Action<string> dial,
            Action hangup,
            Action<string> answer,
            Action<string> reject,
            Action<SidebarCommand> command,
            Action visibilityChanged)
        {
            if (application == null) throw new ArgumentNullException("application");
            if (factory == null) throw new ArgumentNullException("factory");
            if (snapshotFactory == null) throw new ArgumentNullException("snapshotFactory");
            if (dial == null) throw new ArgumentNullException("dial");
            if (hangup == null) throw new ArgumentNullException("hangup");
            if (answer == null) throw new ArgumentNullException("answer");
            if (reject == null) throw new ArgumentNullException("reject");
            if (command == null) throw new ArgumentNullException("command");
            if (visibilityChanged == null) throw new ArgumentNullException("visibilityChanged");
            _application = application;
            _factory = factory;
            _snapshotFactory = snapshotFactory;
            _dial = dial;
            _hangup = hangup;
            _answer = answer;
            _reject = reject;
            _command = command;
            _visibilityChanged = visibilityChanged;
            // Records the constructing thread as the UI thread; VerifyUiThread compares against
            // it, so the manager has to be built on Outlook's UI thread.
            _uiThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        internal int Count { get { return _panes.Count; } }

        internal void Refresh()
        {
            VerifyUiThread();
            if (_disposed) return;
            // Iterates a copy so a pane removed during a callback cannot break the enumeration;
            // each pane gets its own snapshot because the theme is detected per window, and a
            // failure in one pane is logged without stopping the others.
            foreach (ExplorerPaneHost pane in _panes.ToArray())
            {
                try { pane.Refresh(_snapshotFactory(pane.IsDarkTheme)); }
                catch (Exception exception) { AsyncLog.Warn("Seitenleisteninhalt konnte nicht aktualisiert werden: " + exception.Message); }
            }
        }

        internal void PollWindowState()
        {
            VerifyUiThread();
            if (_disposed) return;
            // Rebuilds the visible-window set on every poll, independently of the visibility
            // events.
            UpdateVisibleWindows();
            foreach (ExplorerPaneHost pane in _panes.ToArray())
            {
                try
                {
                    // Only updates the in-memory width here; the file is written when CaptureWidth
                    // runs in a visibility or dock event and calls Save.
                    pane.CaptureCurrentWidth();
                    // Re-renders only when the theme detected now differs from the one in the last
                    // applied snapshot, so unchanged windows are not redrawn on each poll.
                    if (pane.ThemeChanged) pane.Refresh(_snapshotFactory(pane.IsDarkTheme));
                }
                catch (Exception exception) { AsyncLog.Warn("Fensterzustand der Seitenleiste konnte nicht gelesen werden: " + exception.Message); }
            }
        }

        internal bool IsActivePaneVisible()
        {
            VerifyUiThread();
            ExplorerPaneHost pane = FindActivePane();
            return pane != null && pane.Visible;
        }

        internal void SetActivePaneVisible(bool visible)
        {
            VerifyUiThread();
            ExplorerPaneHost pane = FindActivePane();
            // Falls back to the first created pane when the active window has none or cannot be
            // determined; with no panes the call does nothing.
            if (pane == null && _panes.Count > 0) pane = _panes[0];
            if (pane != null) pane.Visible = visible;
        }

        internal bool ShowForIncomingCall()
        {
            VerifyUiThread();
            ExplorerPaneHost pane = FindActivePane();
            if (pane == null && _panes.Count > 0) pane = _panes[0];
            // False only when no pane exists at all.
            if (pane == null) return false;
            pane.Visible = true;
            // Builds a new snapshot after showing the pane so it displays current content.
            pane.Refresh(_snapshotFactory(pane.IsDarkTheme));
            return true;
        }

        private void ExplorersOnNewExplorer(Explorer explorer)
        {
            // Errors are logged and not rethrown, so a failed creation only leaves that window
            // without a sidebar.
            try
            {
                VerifyUiThread();
                if (!_disposed) CreatePane(explorer);
            }
            catch (Exception exception)
            {
                AsyncLog.Warn("Seitenleiste für neues Outlook-Fenster konnte nicht erzeugt werden: " + exception.Message);
            }
        }

        private void CreatePane(Explorer explorer)
        {
            // A second call for an explorer that already has a pane does nothing, because FindPane
            // matches by window handle or COM identity.
            if (explorer == null || FindPane(explorer) != null) return;
            CustomTaskPane taskPane = null;
            ExplorerPaneHost pane = null;
            try
            {
                // Arguments are the ProgID of the control Office instantiates inside the pane, the
                // pane title, and the parent window.
                taskPane = _factory.CreateCTP(
                    "BRALEVEX.OutlookAddin.Sidebar",
                    "BRALEVEX",
                    explorer);
                BralevexSidebarControl control = taskPane.ContentControl as BralevexSidebarControl;
                if (control == null)
                    throw new InvalidOperationException("Office konnte das BRALEVEX-Seitenleisten-Control nicht laden.");
                pane = new ExplorerPaneHost(
                    explorer,
                    taskPane,
                    control,
                    _widthSettings,
                    _dial,
                    _hangup,
                    _answer,
                    _reject,
                    _command,
                    PaneOnVisibilityChanged,
                    PaneOnExplorerClosed);
                // Added before Initialize so the list already holds the host while Initialize
                // runs; if Initialize throws, the catch removes it again.
                _panes.Add(pane);
                pane.Initialize(_snapshotFactory(pane.IsDarkTheme));
                // Clearing the local hands the task pane to the host; if Initialize threw before
                // this line, taskPane is still set and the catch deletes and releases it.
                taskPane = null;
            }
            catch
            {
                // Rollback removes the partly built host, deletes the Office pane while ignoring
                // delete errors, then rethrows so the caller can log the failure.
                if (pane != null) _panes.Remove(pane);
                if (taskPane != null)
                {
                    try { taskPane.Delete(); } catch { }
                    ReleaseComObject(taskPane);
                }
                throw;
            }
        }

        private void PaneOnVisibilityChanged()
        {
            // After disposal, pane callbacks no longer touch the shared set or the outer callback.
            if (_disposed) return;
            UpdateVisibleWindows();
            _visibilityChanged();
        }

        private void PaneOnExplorerClosed(ExplorerPaneHost pane)
        {
            if (_disposed) return;
            // Remove returns false for a pane already removed, so a repeated close does not
            // dispose it twice or raise the callback again.
            if (_panes.Remove(pane))
            {
                pane.Dispose();
                UpdateVisibleWindows();
                _visibilityChanged();
            }
        }

        private void UpdateVisibleWindows()
        {
            // Builds a fresh set and publishes it with one assignment under the lock; after
            // disposal the published set is empty. Example: pane A visible with handle H, pane B
            // hidden, gives {H}; a visible pane whose handle is zero is left out.
            HashSet<IntPtr> visible = new HashSet<IntPtr>();
            if (!_disposed)
            {
                foreach (ExplorerPaneHost pane in _panes)
                {
                    try { if (pane.Hwnd != IntPtr.Zero && pane.Visible) visible.Add(pane.Hwnd); }
                    catch (Exception exception) { AsyncLog.Warn("Sichtbarkeit der Seitenleiste konnte nicht gelesen werden: " + exception.Message); }
                }
            }
            lock (VisibleWindowsGate) { _visibleWindows = visible; }
        }

        /// <summary>
        /// The explorer reference obtained here is released in finally whether or not a pane was
        /// found; null is returned when no explorer is active or the call throws.
        /// </summary>
        private ExplorerPaneHost FindActivePane()
        {
            Explorer active = null;
            try
            {
                active = _application.ActiveExplorer();
                return active == null ? null : FindPane(active);
            }
            catch (Exception exception) { AsyncLog.Warn("Aktives Outlook-Fenster konnte nicht bestimmt werden: " + exception.Message); return null; }
            finally { ReleaseComObject(active); }
        }

        private ExplorerPaneHost FindPane(Explorer explorer)
        {
            // Handle is read once per lookup and passed to every Matches call.
            IntPtr hwnd = ExplorerPaneHost.TryGetHwnd(explorer);
            foreach (ExplorerPaneHost pane in _panes)
            {
                if (pane.Matches(explorer, hwnd)) return pane;
            }
            return null;
        }

        private void VerifyUiThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _uiThreadId)
                throw new InvalidOperationException("Task-Pane-Zugriff außerhalb des Outlook-UI-Threads wurde blockiert.");
        }

        /// <summary>
        /// Null and non-COM values are ignored, and release errors are logged instead of thrown, so
        /// this can run inside catch and finally blocks.
        /// </summary>
        internal static void ReleaseComObject(object value)
        {
            if (value == null || !System.Runtime.InteropServices.Marshal.IsComObject(value)) return;
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(value); }
            catch (Exception exception) { AsyncLog.Warn("COM-Objekt konnte nicht freigegeben werden: " + exception.Message); }
        }
    }

    internal sealed partial class ExplorerPaneHost : IDisposable
    {
        private readonly Explorer _explorer;
        private readonly ExplorerEvents_10_Event _explorerEvents;
        private readonly CustomTaskPane _taskPane;
        private readonly BralevexSidebarControl _control;
        private readonly SidebarWidthSettings _widthSettings;
        private readonly Action _visibilityChanged;
        private readonly Action<ExplorerPaneHost> _closed;
        /// <summary>
        /// Dark flag of the last snapshot applied; ThemeChanged compares the live detection against
        /// it.
        /// </summary>
        private bool _lastDarkTheme;
        private bool _disposed;

        /// <summary>
        /// Explorer window handle, zero when unknown; used as the key in the visible-window set and
        /// for theme detection.
        /// </summary>
        internal IntPtr Hwnd { get; private set; }

        internal bool Visible
        {
            // After disposal the getter reports false and the setter is ignored, so the task pane
            // is not accessed.
            get { return !_disposed && _taskPane.Visible; }
            set { if (!_disposed) _taskPane.Visible = value; }
        }

        internal bool IsDarkTheme
        {
            // Detects afresh on every read; the handle is used only by the fallback in
            // ThemeDetector.
            get { return Sidebar.ThemeDetector.IsDarkForWindow(Hwnd); }
        }

        internal void Initialize(SidebarSnapshot snapshot)
        {
            // Docks the pane on the right and locks it there, restores the shared width, applies
            // content, and only then shows it.
            _taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
            _taskPane.DockPositionRestrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoChange;
            _taskPane.Width = _widthSettings.Width;
            _lastDarkTheme = snapshot.DarkTheme;
            _control.ApplySnapshot(snapshot);
            _taskPane.Visible = true;
        }

        internal void Refresh(SidebarSnapshot snapshot)
        {
            if (_disposed) return;
            _lastDarkTheme = snapshot.DarkTheme;
            _control.ApplySnapshot(snapshot);
        }

        internal bool ThemeChanged { get { return !_disposed && IsDarkTheme != _lastDarkTheme; } }

        internal bool Matches(Explorer explorer, IntPtr hwnd)
        {
            if (explorer == null) return false;
            // Matching order: equal non-zero handles, then the same wrapper object, then the same
            // IUnknown pointer, which is COM's identity rule, so two wrappers of one explorer
            // still match.
            if (hwnd != IntPtr.Zero && Hwnd == hwnd) return true;
            if (ReferenceEquals(_explorer, explorer)) return true;
            IntPtr leftUnknown = IntPtr.Zero;
            IntPtr rightUnknown = IntPtr.Zero;
            try
            {
                // Each GetIUnknownForObject adds a reference that the finally block releases; any
                // exception counts as no match.
                leftUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(_explorer);
                rightUnknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(explorer);
                return leftUnknown == rightUnknown;
            }
            catch { return false; }
            finally
            {
                if (leftUnknown != IntPtr.Zero) System.Runtime.InteropServices.Marshal.Release(leftUnknown);
                if (rightUnknown != IntPtr.Zero) System.Runtime.InteropServices.Marshal.Release(rightUnknown);
            }
        }

        internal void CaptureCurrentWidth()
        {
            // Keeps the width in memory only, without saving.
            if (!_disposed) _widthSettings.Remember(_taskPane.Width);
        }

        private void Hide()
        {
            if (!_disposed) _taskPane.Visible = false;
        }

        private void TaskPaneOnVisibleStateChange(CustomTaskPane customTaskPane)
        {
            // Saves the width on every visibility change before notifying the manager; errors are
            // logged, not thrown.
            try { CaptureWidth(); _visibilityChanged(); }
            catch (Exception exception) { AsyncLog.Warn("Sichtbarkeitsänderung der Seitenleiste ist fehlgeschlagen: " + exception.Message); }
        }

        private void TaskPaneOnDockPositionStateChange(CustomTaskPane customTaskPane)
        {
            try { CaptureWidth(); }
            catch (Exception exception) { AsyncLog.Warn("Breite der Seitenleiste konnte nicht gespeichert werden: " + exception.Message); }
        }

        private void ExplorerOnClose()
        {
            // _closed is the manager's PaneOnExplorerClosed, which removes and disposes this host.
            try { _closed(this); }
            catch (Exception exception) { AsyncLog.Warn("Seitenleiste des geschlossenen Outlook-Fensters konnte nicht freigegeben werden: " + exception.Message); }
        }

        private void CaptureWidth()
        {
            if (_disposed) return;
            // Remember marks the settings dirty only when the clamped width differs, so Save
            // writes the file only after a real change.
            _widthSettings.Remember(_taskPane.Width);
            _widthSettings.Save();
        }

        internal static IntPtr TryGetHwnd(Explorer explorer)
        {
            try
            {
                IOleWindow window = explorer as IOleWindow;
                if (window == null) return IntPtr.Zero;
                IntPtr hwnd;
                // GetWindow returns an HRESULT; only 0 yields the handle, and any other result or
                // exception gives zero.
                return window.GetWindow(out hwnd) == 0 ? hwnd : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }
    }

    /// <summary>
    /// Stores the sidebar width as an invariant-culture integer in a text file under local
    /// application data, clamped to 260–720 with 360 as default.
    /// </summary>
    internal sealed class SidebarWidthSettings
    {
        private const int DefaultWidth = 360;
        private const int MinimumWidth = 260;
        private const int MaximumWidth = 720;

        private readonly string _path;
        private int _width;
        private bool _dirty;

        internal SidebarWidthSettings()
        {
            _path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRALEVEX", "OutlookAddin", "sidebar-width.txt");
            _width = Load();
        }

        internal int Width { get { return _width; } }

        internal void Remember(int width)
        {
            // Clamp example: 900 becomes 720, 100 becomes 260, 400 stays 400; an unchanged value
            // leaves the dirty flag alone.
            int value = Math.Max(MinimumWidth, Math.Min(MaximumWidth, width));
            if (value == _width) return;
            _width = value;
            _dirty = true;
        }

        internal void Save()
        {
            if (!_dirty) return;
            try
            {
                // Creates the folder chain first; if writing fails the dirty flag stays set, so a
                // later Save tries again.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                System.IO.File.WriteAllText(_path, _width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _dirty = false;
            }
            catch (Exception exception)
            {
                AsyncLog.Warn("Seitenleistenbreite konnte nicht gespeichert werden: " + exception.Message);
            }
        }

        private int Load()
        {
            try
            {
                int value;
                // A missing, unreadable or non-integer file falls through to 360; a stored value
                // is clamped, so a file holding 1000 gives 720.
                if (System.IO.File.Exists(_path) &&
                    int.TryParse(
                        System.IO.File.ReadAllText(_path),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out value))
                    return Math.Max(MinimumWidth, Math.Min(MaximumWidth, value));
            }
            catch (Exception exception)
            {
                AsyncLog.Warn("Gespeicherte Seitenleistenbreite konnte nicht gelesen werden: " + exception.Message);
            }
            return DefaultWidth;
        }
    }
}
