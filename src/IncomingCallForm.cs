/*
 * Supports an Outlook add-in with a small call popup, a contact collector, a phone-number picker
 * and ribbon icon loading. The popup shows incoming-call data without taking focus and passes the
 * stored call id to the answer or reject callback. The collector walks every Outlook folder
 * breadth-first in small timer-driven steps, gathers named contacts with phone numbers up to a
 * cap, and hands the list plus a truncation flag to a completion callback. The resolver pulls
 * exactly one normalized number from the active contact, the selected or whole mail text, or a
 * single explorer selection. Ribbon icons are loaded from embedded PNGs once and cached by name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using BRALEVEX.OutlookAddin.Infrastructure;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace BRALEVEX.OutlookAddin
{
    // Nicht-modales Anruffenster. Es übernimmt beim Einblenden keinen Fokus;
    // Annehmen und Ablehnen laufen ausschließlich über die übergebenen Rückrufe.
    internal sealed class IncomingCallForm : Form
    {
        readonly Label _title;
        readonly Label _name;
        readonly Label _number;
        readonly Label _state;
        readonly Button _answerButton;
        readonly Button _rejectButton;
        /// <summary>
        /// Callbacks receive the current _callId; either may be null, in which case the matching
        /// button only disables both buttons.
        /// </summary>
        readonly Action<string> _answer;
        readonly Action<string> _reject;
        /// <summary>
        /// Set only by ShowCall and stays null until the first call is shown, so an early click
        /// passes null to the callback.
        /// </summary>
        string _callId;
        string _callNumber;

        /// <summary>
        /// Builds a fixed layout; nothing is visible until ShowCall runs, which also decides the
        /// position.
        /// </summary>
        internal IncomingCallForm(Action<string> answer, Action<string> reject)
        {
            _answer = answer;
            _reject = reject;
            Text = "BRALEVEX – Eingehender Anruf";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // Manual placement is required so the Location computed in ShowCall is used instead of
            // a default position.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // Kept above other windows and out of the taskbar so the popup works like a
            // notification.
            TopMost = true;
            ClientSize = new Size(360, 184);
            MaximizeBox = false;
            MinimizeBox = false;
            _title = new Label { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold), Location = new Point(18, 16), Text = "Eingehender Anruf" };
            _name = new Label { AutoEllipsis = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11), Location = new Point(18, 46), Size = new Size(324, 24) };
            _number = new Label { AutoEllipsis = true, Location = new Point(18, 74), Size = new Size(324, 20) };
            _state = new Label { ForeColor = SystemColors.GrayText, Location = new Point(18, 98), Size = new Size(324, 20), Text = "Klingelt" };
            _answerButton = new Button { Location = new Point(18, 132), Size = new Size(190, 32), Text = "Annehmen" };
            _rejectButton = new Button { Location = new Point(218, 132), Size = new Size(124, 32), Text = "Ablehnen" };
            _answerButton.Click += AnswerButtonOnClick;
            _rejectButton.Click += RejectButtonOnClick;
            Controls.AddRange(new Control[] { _title, _name, _number, _state, _answerButton, _rejectButton });
        }

        /// <summary>
        /// WinForms reads this when the window is shown, so Show() in ShowCall displays the popup
        /// without activating it.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        // Nur unter dem UI-Thread aufrufen.
        internal string CallId { get { return _callId; } }

        // Nur unter dem UI-Thread aufrufen.
        internal void ShowCall(string callId, string number, string name)
        {
            _callId = callId;
            // A null number becomes empty, so the number label is blank rather than holding a
            // stale value.
            _callNumber = number ?? string.Empty;
            _name.Text = string.IsNullOrWhiteSpace(name) ? "Unbekannter Anrufer" : name;
            _number.Text = _callNumber;
            _state.Text = "Klingelt";
            _answerButton.Enabled = true;
            _rejectButton.Enabled = true;
            var bounds = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(bounds.Right - Width - 16, bounds.Bottom - Height - 16);
            // A popup that is already visible is only repainted, so a second call replaces the
            // content in place without a second Show.
            if (!Visible) Show();
            else Invalidate();
        }

        // Nur unter dem UI-Thread aufrufen.
        internal void UpdateCall(string state, string number, string name)
        {
            if (!string.IsNullOrWhiteSpace(number))
            {
                _callNumber = number;
                _number.Text = number;
            }
            if (!string.IsNullOrWhiteSpace(name)) _name.Text = name;
            _state.Text = StateLabel(state);
            var active = state != "ended" && state != "failed";
            _answerButton.Enabled = active && state == "ringing";
            _rejectButton.Enabled = active && state == "ringing";
        }

        /// <summary>
        /// Both buttons are disabled before the callback runs so a second click cannot send the
        /// command twice. If the callback throws, they are re-enabled so the user can retry, and
        /// the exception is logged instead of reaching the message loop.
        /// </summary>
        void AnswerButtonOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                _answerButton.Enabled = false;
                _rejectButton.Enabled = false;
                if (_answer != null) _answer(_callId);
            }
            catch (Exception exception)
            {
                _answerButton.Enabled = true;
                _rejectButton.Enabled = true;
                AsyncLog.Warn("Annehmen aus der Anrufanzeige ist fehlgeschlagen: " + exception.Message);
            }
        }

        /// <summary>
        /// Same protection as the answer handler: disable first, run the reject callback with the
        /// current call id, restore the buttons and log on failure.
        /// </summary>
        void RejectButtonOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                _answerButton.Enabled = false;
                _rejectButton.Enabled = false;
                if (_reject != null) _reject(_callId);
            }
            catch (Exception exception)
            {
                _answerButton.Enabled = true;
                _rejectButton.Enabled = true;
                AsyncLog.Warn("Ablehnen aus der Anrufanzeige ist fehlgeschlagen: " + exception.Message);
            }
        }

        /// <summary>
        /// Comparison is exact and case-sensitive; null or any unlisted code falls to the default.
        /// Example: "connected" gives "Verbunden", but "Connected" gives "Anruf aktiv".
        /// </summary>
        static string StateLabel(string state)
        {
            switch (state)
            {
                case "dialing": return "Wird gewählt";
                case "ringing": return "Klingelt";
                case "connected": return "Verbunden";
                case "held": return "Gehalten";
                case "failed": return "Anruf fehlgeschlagen";
                case "ended": return "Anruf beendet";
                default: return "Anruf aktiv";
            }
        }
    }

    /// <summary>
    /// The runtime is started on connection only when the connect mode equals
    /// ConnectModeAfterStartup (0); every other value returns false.
    /// </summary>
    internal static class AddInStartRule
    {
        internal const int ConnectModeAfterStartup = 0;
        internal static bool StartsRuntimeOnConnection(int connectMode) { return connectMode == ConnectModeAfterStartup; }
    }

    /// <summary>
    /// Work runs on Windows Forms timer ticks, so every COM call happens on the thread that owns
    /// the message loop. Each work unit is one small COM step: enqueue one root folder, read one
    /// child, or read one item. A tick stops after MaximumWorkUnits units or
    /// MaximumWorkMilliseconds, whichever comes first, so Outlook stays responsive during large
    /// walks.
    /// </summary>
    internal sealed class OutlookContactCollector : IDisposable
    {
        /// <summary>
        /// Cap on collected entries; the first valid contact beyond it sets _truncated, which ends
        /// the whole walk.
        /// </summary>
        const int MaximumContacts = 5000;
        const int MaximumWorkMilliseconds = 8;
        const int MaximumWorkUnits = 8;
        readonly Application _application;
        readonly Action<System.Collections.Generic.IList<BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry>, bool> _completed;
        readonly Timer _timer;
        /// <summary>
        /// Folders found but not yet visited. Each entry is a COM reference owned here until it
        /// moves into a FolderCursor or StopCollection releases it.
        /// </summary>
        readonly System.Collections.Generic.Queue<MAPIFolder> _pendingFolders = new System.Collections.Generic.Queue<MAPIFolder>();
        Folders _rootFolders;
        /// <summary>
        /// Outlook collections are 1-based, so walking starts at 1 and continues while the index is
        /// &lt;= _rootFolderCount.
        /// </summary>
        int _rootFolderIndex;
        int _rootFolderCount;
        /// <summary>
        /// Folder currently being worked on, with its per-stage progress; null between folders.
        /// </summary>
        FolderCursor _currentFolder;
        System.Collections.Generic.List<BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry> _contacts;
        bool _truncated;
        /// <summary>
        /// True from BeginCollection until StopCollection; RequestRefresh uses it to ignore
        /// requests while a walk is running.
        /// </summary>
        bool _running;
        bool _disposed;

        internal OutlookContactCollector(Application application, Action<System.Collections.Generic.IList<BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry>, bool> completed)
        {
            _application = application;
            _completed = completed;
            _timer = new Timer { Interval = 25 };
            _timer.Tick += TimerOnTick;
        }

        /// <summary>
        /// Does nothing after Dispose, without an application, or while a walk is running, so
        /// repeated requests never restart a walk in progress.
        /// </summary>
        internal void RequestRefresh()
        {
            if (_disposed || _application == null || _running) return;
            BeginCollection();
        }

        /// <summary>
        /// Drops partial results and releases COM references without calling the completion
        /// callback.
        /// </summary>
        internal void Cancel()
        {
            StopCollection();
        }

        /// <summary>
        /// Can be called more than once. After it runs, the completion callback is no longer
        /// invoked.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StopCollection();
            _timer.Tick -= TimerOnTick;
            _timer.Dispose();
        }

        /// <summary>
        /// Clears earlier state first so no COM references from a previous walk remain. If Session
        /// or its Folders fail, the count stays 0 and the first tick finishes at once: root index 1
        /// &gt; 0, no root collection, no cursor, empty queue, so the callback gets an empty list.
        /// </summary>
        void BeginCollection()
        {
            StopCollection();
            _contacts = new System.Collections.Generic.List<BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry>();
            _truncated = false;
            _rootFolderIndex = 1;
            NameSpace nameSpace = null;
            try
            {
                nameSpace = _application.Session;
                _rootFolders = nameSpace.Folders;
                _rootFolderCount = _rootFolders.Count;
            }
            catch
            {
                ReleaseComObject(_rootFolders);
                _rootFolders = null;
                _rootFolderCount = 0;
            }
            finally
            {
                // The NameSpace is released at once; only its Folders collection is kept for the
                // root phase.
                ReleaseComObject(nameSpace);
            }
            _running = true;
            _timer.Start();
        }

        /// <summary>
        /// The time budget is checked before each unit, so a single slow COM call can push a tick
        /// past 8 ms. An exception escaping a unit ends the walk and reports whatever was gathered
        /// so far.
        /// </summary>
        void TimerOnTick(object sender, EventArgs eventArgs)
        {
            if (!_running || _disposed) return;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                for (var index = 0; index < MaximumWorkUnits && stopwatch.ElapsedMilliseconds < MaximumWorkMilliseconds; index++)
                {
                    if (ProcessOneWorkUnit())
                    {
                        CompleteCollection();
                        return;
                    }
                }
            }
            catch
            {
                CompleteCollection();
            }
        }

        /// <summary>
        /// Phases run in order: one root folder enqueued per call, then one call that only releases
        /// the root collection, then queued folders processed through a cursor. Returns true when
        /// no folder remains or the cap was exceeded. Example with two stores: calls 1 and 2
        /// enqueue, call 3 releases the root collection, and call 4 opens the first cursor and runs
        /// its stage 0.
        /// </summary>
        bool ProcessOneWorkUnit()
        {
            if (_rootFolderIndex <= _rootFolderCount)
            {
                try
                {
                    // A root folder that cannot be read is skipped; the index still advances so
                    // the walk never stalls.
                    MAPIFolder folder = _rootFolders[_rootFolderIndex];
                    if (folder != null) _pendingFolders.Enqueue(folder);
                }
                catch
                {
                }
                _rootFolderIndex++;
                return false;
            }
            if (_rootFolders != null)
            {
                ReleaseComObject(_rootFolders);
                _rootFolders = null;
                return false;
            }
            if (_currentFolder == null)
            {
                // No cursor and no queued folder means the walk is complete.
                if (_pendingFolders.Count == 0) return true;
                _currentFolder = new FolderCursor(_pendingFolders.Dequeue());
            }

            bool completed;
            try
            {
                completed = ProcessCurrentFolder();
            }
            catch
            {
                // A failure inside a folder abandons only that folder; its cursor is disposed and
                // the next queued folder follows.
                completed = true;
            }
            if (completed)
            {
                _currentFolder.Dispose();
                _currentFolder = null;
            }
            // Returning _truncated stops the walk as soon as the cap is exceeded, even in the
            // middle of a folder.
            return _truncated;
        }

        /// <summary>
        /// Advances the current folder by one step. Stage 0 fetches the child collection, stage 1
        /// enqueues one child per call, stage 2 opens items only for contact folders, and stage 3
        /// reads one item per call. Returns true once all items are read. Children go to the back
        /// of the queue, which makes the walk breadth-first.
        /// </summary>
        bool ProcessCurrentFolder()
        {
            if (_currentFolder.Stage == 0)
            {
                try
                {
                    _currentFolder.Children = _currentFolder.Folder.Folders;
                    _currentFolder.ChildCount = _currentFolder.Children.Count;
                }
                catch
                {
                    ReleaseComObject(_currentFolder.Children);
                    _currentFolder.Children = null;
                    _currentFolder.ChildCount = 0;
                }
                _currentFolder.ChildIndex = 1;
                _currentFolder.Stage = 1;
                return false;
            }
            if (_currentFolder.Stage == 1)
            {
                // Children are added to the queue one per call so large folder lists are spread
                // across ticks.
                if (_currentFolder.ChildIndex <= _currentFolder.ChildCount)
                {
                    try
                    {
                        MAPIFolder folder = _currentFolder.Children[_currentFolder.ChildIndex];
                        if (folder != null) _pendingFolders.Enqueue(folder);
                    }
                    catch
                    {
                    }
                    _currentFolder.ChildIndex++;
                    return false;
                }
                // The child collection is released once every child is queued, before any items
                // are read.
                ReleaseComObject(_currentFolder.Children);
                _currentFolder.Children = null;
                _currentFolder.Stage = 2;
                return false;
            }
            if (_currentFolder.Stage == 2)
            {
                try
                {
                    // Items are opened only for contact folders; elsewhere ItemCount stays 0, so
                    // stage 3 ends immediately.
                    if (_currentFolder.Folder.DefaultItemType == OlItemType.olContactItem)
                    {
                        _currentFolder.Items = _currentFolder.Folder.Items;
                        _currentFolder.ItemCount = _currentFolder.Items.Count;
                    }
                }
                catch
                {
                    ReleaseComObject(_currentFolder.Items);
                    _currentFolder.Items = null;
                    _currentFolder.ItemCount = 0;
                }
                _currentFolder.ItemIndex = 1;
                _currentFolder.Stage = 3;
                return false;
            }

            // Stage 3: finished when the 1-based item index passes ItemCount.
            if (_currentFolder.ItemIndex > _currentFolder.ItemCount) return true;
            object item = null;
            try
            {
                item = _currentFolder.Items[_currentFolder.ItemIndex];
                var contact = item as ContactItem;
                if (contact != null)
                {
                    var entry = ReadContact(contact);
                    if (entry != null)
                    {
                        // The list never exceeds 5000 entries. The 5001st valid contact is not
                        // added; it only sets the flag.
                        if (_contacts.Count >= MaximumContacts) _truncated = true;
                        else _contacts.Add(entry);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Every item is released and the index advanced even when reading fails, so one
                // bad item cannot stall the folder.
                ReleaseComObject(item);
                _currentFolder.ItemIndex++;
            }
            return false;
        }

        /// <summary>
        /// Captures the list and flag before StopCollection clears _contacts, then hands them over.
        /// After Dispose the callback is skipped.
        /// </summary>
        void CompleteCollection()
        {
            var contacts = _contacts ?? new System.Collections.Generic.List<BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry>();
            var truncated = _truncated;
            StopCollection();
            if (!_disposed && _completed != null) _completed(contacts, truncated);
        }

        /// <summary>
        /// Releases every held COM reference: the root collection, the current cursor and all
        /// queued folders. Each step copes with null, so it also runs when nothing is active.
        /// </summary>
        void StopCollection()
        {
            _timer.Stop();
            _running = false;
            _contacts = null;
            ReleaseComObject(_rootFolders);
            _rootFolders = null;
            if (_currentFolder != null)
            {
                _currentFolder.Dispose();
                _currentFolder = null;
            }
            while (_pendingFolders.Count > 0) ReleaseComObject(_pendingFolders.Dequeue());
            _rootFolderIndex = 1;
            _rootFolderCount = 0;
        }

        /// <summary>
        /// The name is FullName, or CompanyName when FullName is blank. Nineteen number fields are
        /// read in fixed order, dropping blanks and exact text duplicates ignoring case. Numbers
        /// are not normalized, so "+1 555 0100" and "001 555 0100" are both kept. A contact with no
        /// name or no number yields null.
        /// </summary>
        static BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry ReadContact(ContactItem contact)
        {
            var name = ReadBoundedString(() => contact.FullName, 256);
            if (string.IsNullOrWhiteSpace(name)) name = ReadBoundedString(() => contact.CompanyName, 256);
            var numbers = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddNumber(numbers, seen, () => contact.AssistantTelephoneNumber);
            AddNumber(numbers, seen, () => contact.BusinessTelephoneNumber);
            AddNumber(numbers, seen, () => contact.Business2TelephoneNumber);
            AddNumber(numbers, seen, () => contact.BusinessFaxNumber);
            AddNumber(numbers, seen, () => contact.CallbackTelephoneNumber);
            AddNumber(numbers, seen, () => contact.CarTelephoneNumber);
            AddNumber(numbers, seen, () => contact.CompanyMainTelephoneNumber);
            AddNumber(numbers, seen, () => contact.HomeTelephoneNumber);
            AddNumber(numbers, seen, () => contact.Home2TelephoneNumber);
            AddNumber(numbers, seen, () => contact.HomeFaxNumber);
            AddNumber(numbers, seen, () => contact.ISDNNumber);
            AddNumber(numbers, seen, () => contact.MobileTelephoneNumber);
            AddNumber(numbers, seen, () => contact.OtherTelephoneNumber);
            AddNumber(numbers, seen, () => contact.OtherFaxNumber);
            AddNumber(numbers, seen, () => contact.PagerNumber);
            AddNumber(numbers, seen, () => contact.PrimaryTelephoneNumber);
            AddNumber(numbers, seen, () => contact.RadioTelephoneNumber);
            AddNumber(numbers, seen, () => contact.TelexNumber);
            AddNumber(numbers, seen, () => contact.TTYTDDTelephoneNumber);
            return string.IsNullOrWhiteSpace(name) || numbers.Count == 0
                ? null
                : new BRALEVEX.OutlookAddin.Ipc.OutlookContactSnapshotEntry(name, numbers);
        }

        /// <summary>
        /// Each number is capped at 64 characters; the HashSet keeps only the first occurrence of
        /// each value.
        /// </summary>
        static void AddNumber(System.Collections.Generic.ICollection<string> numbers, System.Collections.Generic.ISet<string> seen, Func<string> read)
        {
            var value = ReadBoundedString(read, 64);
            if (!string.IsNullOrWhiteSpace(value) && seen.Add(value)) numbers.Add(value);
        }

        /// <summary>
        /// Trims, cuts to the limit, then trims again so a cut cannot leave trailing spaces. A
        /// throwing property gives an empty string. Example: a 300-character name becomes its first
        /// 256 characters without trailing blanks.
        /// </summary>
        static string ReadBoundedString(Func<string> read, int maximumLength)
        {
            try
            {
                var value = (read() ?? string.Empty).Trim();
                return value.Length <= maximumLength ? value : value.Substring(0, maximumLength).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Errors during release are swallowed so cleanup paths cannot throw.
        /// </summary>
        static void ReleaseComObject(object value)
        {
            if (value == null) return;
            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holds the COM references of one folder plus its progress through the stages; Dispose
        /// releases items, children and the folder itself.
        /// </summary>
        sealed class FolderCursor : IDisposable
        {
            internal FolderCursor(MAPIFolder folder)
            {
                Folder = folder;
            }

            internal MAPIFolder Folder { get; private set; }
            internal Folders Children { get; set; }
            internal Items Items { get; set; }
            internal int ChildIndex { get; set; }
            internal int ChildCount { get; set; }
            internal int ItemIndex { get; set; }
            internal int ItemCount { get; set; }
            /// <summary>
            /// 0 reads children, 1 enqueues children, 2 opens items, and 3 reads items.
            /// </summary>
            internal int Stage { get; set; }

            public void Dispose()
            {
                ReleaseComObject(Items);
                Items = null;
                ReleaseComObject(Children);
                Children = null;
                ReleaseComObject(Folder);
                Folder = null;
            }
        }
    }

    internal static class PhoneNumberResolver
    {
        /// <summary>
        /// Matches an optional "+" or "00", a digit, 1 to 24 digits or separators (space,
        /// parentheses, dot, slash, hyphen), and a final digit, with no letter or digit directly
        /// before or after.
        /// </summary>
        const string CandidatePatternText = @"(?<![\p{L}\p{N}])(?:\+|00)?\d[\d\s()./\-]{1,24}\d(?![\p{L}\p{N}])";
        /// <summary>
        /// Rejects candidates shaped like day-month-year values, one or two digits twice and then
        /// two to four digits, optionally followed by a short number.
        /// </summary>
        const string DatePatternText = @"^\s*\d{1,2}[./-]\d{1,2}[./-]\d{2,4}(\s+\d{1,2})?\s*$";
        /// <summary>
        /// Created on first use through GetRegex and then shared by all callers.
        /// </summary>
        static System.Lazy<System.Text.RegularExpressions.Regex> _candidatePattern;
        static System.Lazy<System.Text.RegularExpressions.Regex> _datePattern;

        /// <summary>
        /// An open inspector is checked first: a contact uses its phone fields, and a mail uses the
        /// selected editor text, else its subject and body. Any other inspector item falls through
        /// to the explorer, which needs exactly one selected contact or mail. Failures return false
        /// with a German message and a null number. Exceptions from Outlook properties are not
        /// caught here.
        /// </summary>
        internal static bool TryResolve(Application application, out string number, out string error)
        {
            number = null;
            error = null;
            if (application == null) { error = "Outlook ist noch nicht vollständig initialisiert."; return false; }
            Inspector inspector = null;
            object item = null;
            try
            {
                inspector = application.ActiveInspector();
                if (inspector != null)
                {
                    item = inspector.CurrentItem;
                    var contact = item as ContactItem;
                    if (contact != null) { return TryFromContact(contact, out number, out error); }
                    var mail = item as MailItem;
                    if (mail != null)
                    {
                        var selectedEditorText = GetSelectedEditorText(inspector);
                        if (!string.IsNullOrWhiteSpace(selectedEditorText)) return TryFromText(selectedEditorText, true, out number, out error);
                        return TryFromMail(mail, out number, out error);
                    }
                }
            }
            finally
            {
                // Both references are released before the explorer is used, even when a result was
                // already returned.
                ReleaseComObject(item);
                ReleaseComObject(inspector);
            }
            Explorer explorer = null;
            Selection selection = null;
            object selected = null;
            try
            {
                explorer = application.ActiveExplorer();
                if (explorer == null) { error = "Kein Outlook-Fenster ist aktiv."; return false; }
                selection = explorer.Selection;
                if (selection == null || selection.Count != 1) { error = "Bitte genau einen Kontakt oder eine E-Mail markieren."; return false; }
                selected = selection[1];
                var contact = selected as ContactItem;
                if (contact != null) return TryFromContact(contact, out number, out error);
                var mail = selected as MailItem;
                if (mail != null) return TryFromMail(mail, out number, out error);
                error = "Das markierte Outlook-Element ist kein Kontakt und keine E-Mail.";
                return false;
            }
            finally
            {
                ReleaseComObject(selected);
                ReleaseComObject(selection);
                ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// The first of ten fields, in fixed order from business to callback, that normalizes with
        /// at least 3 digits wins. All ten values are read before checking.
        /// </summary>
        static bool TryFromContact(ContactItem contact, out string number, out string error)
        {
            var candidates = new[] { contact.BusinessTelephoneNumber, contact.MobileTelephoneNumber, contact.HomeTelephoneNumber,
                contact.PrimaryTelephoneNumber, contact.Business2TelephoneNumber, contact.Home2TelephoneNumber,
                contact.CompanyMainTelephoneNumber, contact.OtherTelephoneNumber, contact.AssistantTelephoneNumber,
                contact.CallbackTelephoneNumber };
            foreach (var candidate in candidates)
            {
                string normalized;
                if (TryNormalize(candidate, 3, out normalized)) { number = normalized; error = null; return true; }
            }
            number = null;
            error = "Der markierte Kontakt enthält keine verwendbare Telefonnummer.";
            return false;
        }

        /// <summary>
        /// Subject and body are joined with a newline and checked under the stricter rule for
        /// unselected text.
        /// </summary>
        static bool TryFromMail(MailItem mail, out string number, out string error)
        {
            return TryFromText((mail.Subject ?? string.Empty) + Environment.NewLine + (mail.Body ?? string.Empty), false, out number, out error);
        }

        /// <summary>
        /// Succeeds only when exactly one distinct normalized number remains. Selected text needs 3
        /// digits, whole mails 6, so short figures in a body are ignored. Example: "+1 (555)
        /// 010-0199" and "001 555 010 0199" both become "+15550100199", leaving one value and a
        /// success.
        /// </summary>
        static bool TryFromText(string text, bool explicitSelection, out string number, out string error)
        {
            var values = new System.Collections.Generic.List<string>();
            System.Text.RegularExpressions.Regex candidatePattern;
            System.Text.RegularExpressions.Regex datePattern;
            try
            {
                candidatePattern = GetRegex(ref _candidatePattern, CandidatePatternText);
                datePattern = GetRegex(ref _datePattern, DatePatternText);
            }
            catch (Exception exception)
            {
                // A pattern that cannot be built is logged and reported as unavailable instead of
                // being thrown.
                Infrastructure.AsyncLog.Error("Rufnummernerkennung konnte nicht initialisiert werden.", exception);
                number = null;
                error = "Die Rufnummernerkennung ist nicht verfügbar.";
                return false;
            }
            // Each match is checked against the date pattern, then normalized, then de-duplicated
            // by its normalized text.
            foreach (System.Text.RegularExpressions.Match match in candidatePattern.Matches(text ?? string.Empty))
            {
                if (datePattern.IsMatch(match.Value)) continue;
                string normalized;
                var minimum = explicitSelection ? 3 : 6;
                if (!TryNormalize(match.Value, minimum, out normalized)) continue;
                if (!values.Contains(normalized)) values.Add(normalized);
            }
            if (values.Count == 1) { number = values[0]; error = null; return true; }
            number = null;
            error = values.Count == 0 ? "Keine eindeutige Telefonnummer gefunden. Bitte die Nummer in einer geöffneten E-Mail markieren." : "Mehrere Telefonnummern gefunden. Bitte die gewünschte Nummer in einer geöffneten E-Mail markieren.";
            return false;
        }

        /// <summary>
        /// Several threads may race here; CompareExchange publishes only the first Lazy, and the
        /// others use it and discard their own. ExecutionAndPublication builds the Regex once; a
        /// constructor exception is cached by Lazy and rethrown on later calls.
        /// </summary>
        static System.Text.RegularExpressions.Regex GetRegex(ref System.Lazy<System.Text.RegularExpressions.Regex> field, string pattern)
        {
            var current = field;
            if (current == null)
            {
                var created = new System.Lazy<System.Text.RegularExpressions.Regex>(() => new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
                current = System.Threading.Interlocked.CompareExchange(ref field, created, null) ?? created;
            }
            return current.Value;
        }

        /// <summary>
        /// Removes every non-digit. A leading "+" or "00" marks an international number, which is
        /// returned as "+" plus the digits without the "00". The result must hold minimumDigits to
        /// 15 digits. Example: "001 555 0100" gives "+15550100"; "030 1234" gives "0301234".
        /// </summary>
        static bool TryNormalize(string value, int minimumDigits, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            var hasInternationalPrefix = trimmed.StartsWith("+", StringComparison.Ordinal) || trimmed.StartsWith("00", StringComparison.Ordinal);
            var digits = System.Text.RegularExpressions.Regex.Replace(trimmed, "\\D", string.Empty);
            if (hasInternationalPrefix && trimmed.StartsWith("00", StringComparison.Ordinal) && digits.StartsWith("00", StringComparison.Ordinal)) digits = digits.Substring(2);
            if (digits.Length < minimumDigits || digits.Length > 15) return false;
            normalized = hasInternationalPrefix ? "+" + digits : digits;
            return true;
        }

        /// <summary>
        /// Only Word-based mail editors are read, through late-bound Application.Selection.Text.
        /// Any failure returns null, so the caller falls back to the whole mail.
        /// </summary>
        static string GetSelectedEditorText(Inspector inspector)
        {
            object editor = null;
            object application = null;
            object selection = null;
            try
            {
                if (!inspector.IsWordMail()) return null;
                editor = inspector.WordEditor;
                application = GetProperty(editor, "Application");
                selection = GetProperty(application, "Selection");
                return Convert.ToString(GetProperty(selection, "Text"));
            }
            catch
            {
                return null;
            }
            finally
            {
                ReleaseComObject(selection);
                ReleaseComObject(application);
                ReleaseComObject(editor);
            }
        }

        /// <summary>
        /// A null instance gives null, so a failed step in the property chain ends in null instead
        /// of throwing here.
        /// </summary>
        static object GetProperty(object instance, string name)
        {
            if (instance == null) return null;
            return instance.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, instance, null);
        }

        /// <summary>
        /// Unlike the collector's helper, exceptions from the release are not swallowed.
        /// </summary>
        static void ReleaseComObject(object value)
        {
            if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
        }
    }

    /// <summary>
    /// Only "bralevex-16" and "bralevex-32" are served; blank or other tags fall back to
    /// "bralevex-32". Results are cached by name under a lock, including null for a missing
    /// resource, so the warning is logged once per name.
    /// </summary>
    internal static class RibbonImages
    {
        const string DefaultTag = "bralevex-32";
        static readonly object Gate = new object();
        static readonly System.Collections.Generic.Dictionary<string, object> Cache = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal static object GetPicture(string tag)
        {
            var name = string.IsNullOrWhiteSpace(tag) ? DefaultTag : tag.Trim();
            if (!string.Equals(name, "bralevex-16", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, DefaultTag, StringComparison.OrdinalIgnoreCase)) name = DefaultTag;
            lock (Gate)
            {
                object cached;
                if (Cache.TryGetValue(name, out cached)) return cached;
                var loaded = Load(name);
                Cache[name] = loaded;
                return loaded;
            }
        }

        /// <summary>
        /// Builds the embedded-resource name from a fixed prefix. A missing resource logs a warning
        /// and returns null; otherwise the PNG is turned into a COM picture object.
        /// </summary>
        static object Load(string name)
        {
            var assembly = typeof(RibbonImages).Assembly;
            var resourceName = "BRALEVEX.OutlookAddin.Resources." + name + ".png";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) { Infrastructure.AsyncLog.Warn("Menueband-Symbol wurde nicht gefunden: " + resourceName); return null; }
                return PictureConverter.ToPictureDisp(new System.Drawing.Bitmap(stream));
            }
        }

        /// <summary>
        /// Subclassing AxHost exposes its protected static GetIPictureDispFromPicture; the class
        /// only forwards to that helper.
        /// </summary>
        sealed class PictureConverter : System.Windows.Forms.AxHost
        {
            PictureConverter() : base(string.Empty) { }
            internal static object ToPictureDisp(System.Drawing.Image image) { return GetIPictureDispFromPicture(image); }
        }
    }
}
