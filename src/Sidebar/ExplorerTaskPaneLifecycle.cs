/*
 * Creates and tears down one sidebar task pane per Outlook explorer window. Start runs
 * VerifyUiThread, takes the Explorers collection and subscribes to NewExplorer. It then builds a
 * pane for each window already open and calls UpdateVisibleWindows. The manager's Dispose unhooks
 * that event, disposes every pane and releases the COM references. ExplorerPaneHost binds one pane
 * to its explorer by hooking pane and window events. Its Dispose saves the width first, then
 * unhooks those events and deletes the pane.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using BRALEVEX.OutlookAddin.Infrastructure;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    internal sealed partial class ExplorerTaskPaneManager
    {
        internal void Start()
        {
            VerifyUiThread();
            // A non-null _explorers marks a started manager, so calling Start again does not
            // subscribe NewExplorer a second time.
            if (_disposed || _explorers != null) return;
            _explorers = _application.Explorers;
            _explorerEvents = (ExplorersEvents_Event)_explorers;
            _explorerEvents.NewExplorer += ExplorersOnNewExplorer;
            // Outlook collections are 1-based, so the loop runs from 1 up to and including Count.
            int count = _explorers.Count;
            for (int index = 1; index <= count; index++)
            {
                // A failure for one window is only logged, so the panes for the remaining windows
                // are still created.
                try { CreatePane(_explorers[index]); }
                catch (Exception exception) { AsyncLog.Warn("Seitenleiste für ein offenes Outlook-Fenster konnte nicht erzeugt werden: " + exception.Message); }
            }
            UpdateVisibleWindows();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // This is set before teardown, so a second Dispose returns at once and a later Start
            // stops at its early check.
            _disposed = true;
            if (_explorerEvents != null)
            {
                try { _explorerEvents.NewExplorer -= ExplorersOnNewExplorer; }
                catch (Exception exception) { AsyncLog.Warn("Outlook-Fensterereignisse konnten nicht abgemeldet werden: " + exception.Message); }
            }
            // The loop runs over a copy, so changes to _panes during a pane's Dispose cannot break
            // the enumeration.
            foreach (ExplorerPaneHost pane in _panes.ToArray())
            {
                try { pane.Dispose(); }
                catch (Exception exception) { AsyncLog.Warn("Seitenleiste konnte nicht freigegeben werden: " + exception.Message); }
            }
            _panes.Clear();
            ReleaseComObject(_explorers);
            _explorers = null;
            _explorerEvents = null;
            ReleaseComObject(_factory);
            // The empty set is swapped in under VisibleWindowsGate, so code holding that lock sees
            // either the old set or the new one.
            lock (VisibleWindowsGate) { _visibleWindows = new HashSet<IntPtr>(); }
        }
    }

    internal sealed partial class ExplorerPaneHost
    {
        internal ExplorerPaneHost(
            Explorer explorer,
            CustomTaskPane taskPane,
            BralevexSidebarControl control,
            SidebarWidthSettings widthSettings,
            Action<string> dial,
            Action hangup,
            Action<string> answer,
            Action<string> reject,
            Action<SidebarCommand> command,
            Action visibilityChanged,
            Action<ExplorerPaneHost> closed)
        {
            _explorer = explorer;
            _taskPane = taskPane;
            _control = control;
            _widthSettings = widthSettings;
            _visibilityChanged = visibilityChanged;
            _closed = closed;
            Hwnd = TryGetHwnd(explorer);
            _taskPane.VisibleStateChange += TaskPaneOnVisibleStateChange;
            _taskPane.DockPositionStateChange += TaskPaneOnDockPositionStateChange;
            _explorerEvents = explorer as ExplorerEvents_10_Event;
            // The as cast yields null when the explorer lacks this event interface, and then no
            // Close handler is attached.
            if (_explorerEvents != null) _explorerEvents.Close += ExplorerOnClose;
            _control.Connect(dial, hangup, answer, reject, command, Hide);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The width is saved while the host is still live, and a failure is only logged so
            // teardown continues.
            try { CaptureWidth(); }
            catch (Exception exception) { AsyncLog.Warn("Breite der Seitenleiste konnte nicht gespeichert werden: " + exception.Message); }
            _disposed = true;
            try
            {
                _taskPane.VisibleStateChange -= TaskPaneOnVisibleStateChange;
                _taskPane.DockPositionStateChange -= TaskPaneOnDockPositionStateChange;
                if (_explorerEvents != null) _explorerEvents.Close -= ExplorerOnClose;
                _taskPane.Delete();
            }
            catch (Exception exception) { AsyncLog.Warn("Seitenleiste konnte nicht entfernt werden: " + exception.Message); }
            // Both releases sit outside the try, so they run even when unhooking or Delete threw.
            ExplorerTaskPaneManager.ReleaseComObject(_taskPane);
            ExplorerTaskPaneManager.ReleaseComObject(_explorer);
        }
    }
}
