/*
 * Builds a WinForms sidebar with a header, a hidden notice strip and a scrolling column of cards
 * for dialing, the current call, colleague presence and a call-list placeholder. The host supplies
 * action callbacks through Connect and pushes state through ApplySnapshot. ApplySnapshot re-themes
 * the view, updates the header and call card, and rebuilds presence rows only when their content
 * signature changes. User actions go out only through the stored callbacks: Enter or the dial
 * button, accept or hang-up, clicking a colleague row, and the close button. PresenceRowControl
 * draws one colleague and dials that colleague's extension on click, Enter or Space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BRALEVEX.OutlookAddin.Ipc;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    /// <summary>
    /// Pure WinForms fallback used when WebView2 is not available. It exposes
    /// dialing, call control and colleague presence.
    /// </summary>
    internal sealed class NativeSidebarView : UserControl
    {
        private readonly Panel _header;
        private readonly Label _logo;
        private readonly Label _ownName;
        private readonly Label _connection;
        private readonly Label _connectionDot;
        private readonly Button _hideButton;
        private readonly Label _compatibilityNotice;
        private readonly FlowLayoutPanel _content;
        private readonly TextBox _dialInput;
        private readonly Button _dialButton;
        private readonly FlowLayoutPanel _presenceList;
        private readonly Panel _callCard;
        private readonly Label _callTitle;
        private readonly Label _callName;
        private readonly Label _callNumber;
        private readonly Label _callState;
        private readonly Button _acceptButton;
        private readonly Button _hangupButton;
        private readonly Label _historyInfo;
        /// <summary>
        /// Every panel made by CreateCard is recorded here, so ResizeCards and SetTheme can size
        /// and colour all cards together, including the call card while it is hidden.
        /// </summary>
        private readonly List<Control> _cards = new List<Control>();
        /// <summary>
        /// These five callbacks stay null until Connect runs, and every place that invokes one
        /// checks for null first, so actions before Connect do nothing.
        /// </summary>
        private Action<string> _dial;
        private Action<string> _answer;
        private Action<string> _reject;
        private Action _hangup;
        private Action _hide;
        /// <summary>
        /// Starts null, so the first UpdatePresence call rebuilds the list even for an empty list:
        /// its signature is "", and "" is not ordinally equal to null.
        /// </summary>
        private string _presenceSignature;
        private bool _dark;
        /// <summary>
        /// Without this flag, a first SetTheme(false) would match the default _dark value of false
        /// and return before any colours were set.
        /// </summary>
        private bool _themeInitialized;
        private string _activeCallNumber;
        /// <summary>
        /// The call id and incoming flag are captured from the last snapshot. The accept and
        /// hang-up handlers read these fields, so a click acts on the call currently shown.
        /// </summary>
        private string _activeCallId;
        private bool _activeCallIncoming;

        internal NativeSidebarView()
        {
            Dock = DockStyle.Fill;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            MinimumSize = new Size(240, 360);

            _header = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(20, 8, 12, 8) };
            _logo = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(16, 12),
                Text = "[ BRALEVEX ]"
            };
            _ownName = new Label
            {
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Location = new Point(20, 7),
                Size = new Size(190, 20),
                Text = Environment.UserName
            };
            _connectionDot = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Symbol", 9F),
                Location = new Point(20, 28),
                Text = "●"
            };
            _connection = new Label
            {
                AutoEllipsis = true,
                Location = new Point(35, 29),
                Size = new Size(230, 18),
                Text = "Wird initialisiert"
            };
            // The x position of 310 is only a starting value; the header's Resize handler moves
            // the button to sit 12 pixels from the right edge.
            _hideButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 10F),
                Location = new Point(310, 11),
                Size = new Size(34, 28),
                Text = "×",
                TabStop = false,
                AccessibleName = "BRALEVEX-Seitenleiste ausblenden"
            };
            _hideButton.FlatAppearance.BorderSize = 0;
            // The view does not hide itself; hiding is left entirely to the host's callback.
            _hideButton.Click += delegate { if (_hide != null) _hide(); };
            _header.Controls.AddRange(new Control[] { _ownName, _connectionDot, _connection, _hideButton });
            // For a header 320 pixels wide, the button's left edge becomes 320 - 34 - 12 = 274.
            _header.Resize += delegate { _hideButton.Left = _header.ClientSize.Width - _hideButton.Width - 12; };

            // Starts hidden; only ShowCompatibilityNotice makes it visible.
            _compatibilityNotice = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 48,
                Padding = new Padding(14, 8, 14, 8),
                Text = "Kompatibilitätsansicht aktiv. Die WebView2-Laufzeit ist nicht verfügbar.",
                Visible = false
            };

            // Top-down flow with WrapContents off stacks the cards in one scrolling column.
            // FlowLayoutPanel does not stretch its children, so card widths are set explicitly by
            // ResizeCards.
            _content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 10, 12, 16)
            };
            _content.SizeChanged += delegate { ResizeCards(); };

            Panel dialCard = CreateCard(124);
            Label dialTitle = CreateSectionTitle("WÄHLEN", 14, 12);
            _dialInput = new TextBox
            {
                Location = new Point(14, 38),
                Height = 30,
                Font = new Font("Consolas", 10.5F),
                MaxLength = 64,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _dialInput.KeyDown += DialInputOnKeyDown;
            _dialButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Height = 32,
                Text = "Anrufen"
            };
            _dialButton.FlatAppearance.BorderSize = 0;
            _dialButton.Click += delegate { SubmitDial(); };
            dialCard.Controls.AddRange(new Control[] { dialTitle, _dialInput, _dialButton });
            // For a card client width of 300, the input becomes 182 wide (x 14 to 196) and the
            // 78-wide button starts at x 208. The input never shrinks below 100.
            dialCard.Resize += delegate
            {
                _dialInput.Width = Math.Max(100, dialCard.ClientSize.Width - 118);
                _dialButton.Location = new Point(dialCard.ClientSize.Width - 92, 37);
                _dialButton.Width = 78;
            };

            _callCard = CreateCard(154);
            _callTitle = CreateSectionTitle("LAUFENDER ANRUF", 14, 12);
            _callName = new Label
            {
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                Location = new Point(14, 39),
                Size = new Size(260, 23)
            };
            _callNumber = new Label
            {
                AutoEllipsis = true,
                Font = new Font("Consolas", 9.5F),
                Location = new Point(14, 64),
                Size = new Size(260, 20)
            };
            _callState = new Label { Location = new Point(14, 87), Size = new Size(150, 20) };
            _acceptButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(14, 108),
                Size = new Size(150, 32),
                Text = "Annehmen",
                Visible = false
            };
            _acceptButton.FlatAppearance.BorderSize = 0;
            // Passes the id of the displayed call, or an empty string if none has been captured.
            _acceptButton.Click += delegate { if (_answer != null) _answer(_activeCallId ?? string.Empty); };
            _hangupButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(180, 108),
                Size = new Size(100, 32),
                Text = "Auflegen"
            };
            _hangupButton.FlatAppearance.BorderSize = 0;
            // One button does two jobs. While the shown call is incoming and ringing, it rejects
            // that call by id. Otherwise it invokes the argument-less hang-up.
            _hangupButton.Click += delegate
            {
                if (_activeCallIncoming)
                {
                    if (_reject != null) _reject(_activeCallId ?? string.Empty);
                }
                else if (_hangup != null)
                {
                    _hangup();
                }
            };
            _callCard.Controls.AddRange(new Control[]
            {
                _callTitle, _callName, _callNumber, _callState, _acceptButton, _hangupButton
            });
            _callCard.Resize += delegate
            {
                // Subtracts 14 pixels of margin on each side, with a floor of 100, then re-places
                // the action buttons for the new width.
                int cardWidth = Math.Max(100, _callCard.ClientSize.Width - 28);
                _callName.Width = cardWidth;
                _callNumber.Width = cardWidth;
                LayoutCallActions();
            };
            // Stays hidden until ApplySnapshot receives an active call.
            _callCard.Visible = false;

            Panel presenceCard = CreateCard(280);
            Label presenceTitle = CreateSectionTitle("KOLLEGEN", 14, 12);
            _presenceList = new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                Location = new Point(8, 36),
                Padding = new Padding(0),
                WrapContents = false
            };
            presenceCard.Controls.AddRange(new Control[] { presenceTitle, _presenceList });
            // The list fills the card minus 8 pixels on each side, 36 at the top for the title and
            // 8 at the bottom. A 298x278 client area gives a 282x234 list, which scrolls inside
            // the fixed-height card.
            presenceCard.Resize += delegate
            {
                _presenceList.Size = new Size(
                    Math.Max(80, presenceCard.ClientSize.Width - 16),
                    Math.Max(80, presenceCard.ClientSize.Height - 44));
                ResizePresenceRows();
            };

            Panel historyCard = CreateCard(104);
            Label historyTitle = CreateSectionTitle("ANRUFLISTE", 14, 12);
            // Holds static placeholder text; nothing in this class changes it after construction.
            _historyInfo = new Label
            {
                AutoEllipsis = true,
                Location = new Point(14, 39),
                Size = new Size(260, 50),
                Text = "◷  Noch keine Anrufe in dieser Sitzung."
            };
            historyCard.Controls.AddRange(new Control[] { historyTitle, _historyInfo });
            historyCard.Resize += delegate { _historyInfo.Width = Math.Max(100, historyCard.ClientSize.Width - 28); };

            // The order of adding sets the top-to-bottom order of the cards.
            _content.Controls.Add(dialCard);
            _content.Controls.Add(_callCard);
            _content.Controls.Add(presenceCard);
            _content.Controls.Add(historyCard);
            // WinForms docks controls from the back of the collection forward. Adding the header
            // last lets it claim the top edge first, the notice docks beneath it, and the content
            // fills what remains.
            Controls.Add(_content);
            Controls.Add(_compatibilityNotice);
            Controls.Add(_header);
            // Applies the dark palette up front, so every control has colours before the first
            // snapshot arrives.
            SetTheme(true);
        }

        /// <summary>
        /// Replaces all five callbacks at once. Passing null for one disables that action, because
        /// each call site checks for null.
        /// </summary>
        internal void Connect(
            Action<string> dial,
            Action hangup,
            Action<string> answer,
            Action<string> reject,
            Action hide)
        {
            _dial = dial;
            _hangup = hangup;
            _answer = answer;
            _reject = reject;
            _hide = hide;
        }

        internal void ShowCompatibilityNotice(string message)
        {
            // A null or whitespace message falls back to the default text. Once shown, no method
            // in this class hides the notice again.
            _compatibilityNotice.Text = string.IsNullOrWhiteSpace(message)
                ? "Kompatibilitätsansicht aktiv. WebView2 ist nicht verfügbar."
                : message;
            _compatibilityNotice.Visible = true;
        }

        internal void ApplySnapshot(SidebarSnapshot snapshot)
        {
            // A null snapshot leaves the previous state on screen.
            if (snapshot == null)
            {
                return;
            }

            // Must run before StatusColor on the next lines, because StatusColor reads _dark to
            // pick the colour for the current theme.
            SetTheme(snapshot.DarkTheme);
            _ownName.Text = snapshot.OwnName;
            _connection.Text = snapshot.ConnectionLabel;
            _connectionDot.ForeColor = StatusColor(snapshot.ConnectionCode);
            _dialButton.Enabled = snapshot.ConnectionState != IpcConnectionState.Unavailable;

            SidebarCallSnapshot call = snapshot.ActiveCall;
            _callCard.Visible = call != null;
            if (call != null)
            {
                // An incoming call that has moved past "ringing" is shown as a running call with a
                // hang-up button, not as an incoming one.
                _callTitle.Text = call.Incoming && call.State == "ringing" ? "EINGEHENDER ANRUF" : "LAUFENDER ANRUF";
                _callName.Text = string.IsNullOrWhiteSpace(call.Name) ? "Unbekannter Teilnehmer" : call.Name;
                _callNumber.Text = call.Number;
                _activeCallNumber = call.Number;
                _activeCallId = call.CallId;
                _callState.Text = CallStateLabel(call.State);
                bool incoming = call.Incoming && call.State == "ringing";
                _activeCallIncoming = incoming;
                _acceptButton.Visible = incoming;
                _hangupButton.Text = incoming ? "Ablehnen" : "Auflegen";
                // Ended and failed calls stay visible with the hang-up action disabled, until a
                // snapshot arrives with no active call.
                _hangupButton.Enabled = call.State != "ended" && call.State != "failed";
                // Re-places the buttons, because the accept button's visibility may just have
                // changed.
                LayoutCallActions();
            }
            else
            {
                // Clearing these fields makes a stray click after the card hides act on no call
                // id, and routes the shared button back to hang-up.
                _activeCallNumber = string.Empty;
                _activeCallId = string.Empty;
                _activeCallIncoming = false;
                _acceptButton.Visible = false;
                _hangupButton.Text = "Auflegen";
            }

            // Called for every snapshot; UpdatePresence itself decides whether anything needs
            // rebuilding.
            UpdatePresence(snapshot.Presence);
        }

        /// <summary>
        /// For a client width of 300, right is 286. With the accept button shown, each button is
        /// (300 - 36) / 2 = 132 wide: accept spans 14 to 146 and the second button spans 154 to
        /// 286. Alone, the hang-up button is 100 wide, starting at 186.
        /// </summary>
        private void LayoutCallActions()
        {
            int right = _callCard.ClientSize.Width - 14;
            if (_acceptButton.Visible)
            {
                int halfWidth = Math.Max(72, (_callCard.ClientSize.Width - 36) / 2);
                _acceptButton.Left = 14;
                _acceptButton.Width = halfWidth;
                _hangupButton.Width = halfWidth;
                _hangupButton.Left = right - halfWidth;
            }
            else
            {
                _hangupButton.Width = 100;
                _hangupButton.Left = right - _hangupButton.Width;
            }
        }

        /// <summary>
        /// The height is fixed per card, and ResizeCards assigns the width. The 10-pixel bottom
        /// margin spaces the cards in the flow column.
        /// </summary>
        private Panel CreateCard(int height)
        {
            Panel card = new Panel
            {
                Height = height,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle
            };
            _cards.Add(card);
            return card;
        }

        private static Label CreateSectionTitle(string text, int left, int top)
        {
            return new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Location = new Point(left, top),
                Text = text
            };
        }

        private void DialInputOnKeyDown(object sender, KeyEventArgs eventArgs)
        {
            // Only Enter submits; every other key reaches the text box as usual.
            if (eventArgs.KeyCode != Keys.Return)
            {
                return;
            }

            // Suppressing the key press keeps the Enter keystroke from also being processed by the
            // text box.
            eventArgs.SuppressKeyPress = true;
            SubmitDial();
        }

        /// <summary>
        /// Trims the input and ignores blank input. The text is left in the box after dialing.
        /// </summary>
        private void SubmitDial()
        {
            string number = (_dialInput.Text ?? string.Empty).Trim();
            if (number.Length == 0)
            {
                return;
            }

            if (_dial != null)
            {
                _dial(number);
            }
        }

        private void UpdatePresence(IList<PresenceSnapshotEntry> entries)
        {
            // A null list is treated as empty. Entries sort by display name, case-insensitive in
            // the current culture, with ties broken by extension using ordinal comparison.
            List<PresenceSnapshotEntry> ordered = (entries ?? new List<PresenceSnapshotEntry>())
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Extension, StringComparer.OrdinalIgnoreCase)
                .ToList();
            StringBuilder signatureBuilder = new StringBuilder();
            foreach (PresenceSnapshotEntry item in ordered)
            {
                // Only id, display name, extension, status and order feed the signature. An entry
                // with id 7, name X, extension 201 and status busy contributes "7|X|201|busy;". A
                // change to any other entry field does not trigger a rebuild.
                signatureBuilder.Append(item.Id).Append('|')
                    .Append(item.DisplayName).Append('|')
                    .Append(item.Extension).Append('|')
                    .Append(item.Status).Append(';');
            }
            string signature = signatureBuilder.ToString();
            // Skipping an unchanged list keeps the existing rows, and their hover state, instead
            // of recreating them on every snapshot.
            if (string.Equals(signature, _presenceSignature, StringComparison.Ordinal))
            {
                return;
            }

            _presenceSignature = signature;
            // Suspending layout avoids a relayout for each removed or added row. The finally block
            // resumes layout even if building a row throws.
            _presenceList.SuspendLayout();
            try
            {
                // Each row is removed and then disposed explicitly, so the fonts released in
                // PresenceRowControl.Dispose are freed when the list is rebuilt.
                while (_presenceList.Controls.Count > 0)
                {
                    Control control = _presenceList.Controls[0];
                    _presenceList.Controls.RemoveAt(0);
                    control.Dispose();
                }

                // An empty or null presence list shows the loading placeholder rather than an
                // empty card.
                if (ordered.Count == 0)
                {
                    _presenceList.Controls.Add(new Label
                    {
                        AutoSize = false,
                        Height = 48,
                        Text = "Präsenzdaten werden geladen …",
                        TextAlign = ContentAlignment.MiddleLeft
                    });
                }
                else
                {
                    foreach (PresenceSnapshotEntry entry in ordered)
                    {
                        // Each row gets its own closure over its entry and dials that entry's
                        // extension. New rows take the current theme from _dark.
                        _presenceList.Controls.Add(new PresenceRowControl(
                            entry,
                            _dark,
                            delegate
                            {
                                if (_dial != null)
                                {
                                    _dial(entry.Extension);
                                }
                            }));
                    }
                }
                // Sets row widths before layout resumes, so new rows first appear at full width.
                ResizePresenceRows();
            }
            finally
            {
                _presenceList.ResumeLayout();
            }
        }

        private void ResizeCards()
        {
            // Reserves the scrollbar width plus 2 pixels, so card width stays the same when the
            // scrollbar appears. With a client width of 320, padding of 24 and a 17-pixel
            // scrollbar, cards are 277 wide; the floor is 200.
            int width = Math.Max(200, _content.ClientSize.Width - _content.Padding.Horizontal - (SystemInformation.VerticalScrollBarWidth + 2));
            foreach (Control card in _cards)
            {
                card.Width = width;
            }
        }

        private void ResizePresenceRows()
        {
            // Uses the same scrollbar reserve as ResizeCards, with a floor of 120. The loop also
            // widens the loading placeholder label, since it treats every child as a Control.
            int width = Math.Max(
                120,
                _presenceList.ClientSize.Width - (SystemInformation.VerticalScrollBarWidth + 2));
            foreach (object item in _presenceList.Controls)
            {
                Control control = item as Control;
                if (control != null)
                {
                    control.Width = width;
                }
            }
        }

        private void SetTheme(bool dark)
        {
            // ApplySnapshot calls this for every snapshot, so an unchanged theme returns here
            // without touching any control colours.
            if (_themeInitialized && _dark == dark)
            {
                return;
            }

            _dark = dark;
            _themeInitialized = true;
            Color background = dark ? Color.FromArgb(11, 20, 32) : Color.FromArgb(243, 246, 250);
            Color card = dark ? Color.FromArgb(15, 28, 44) : Color.White;
            Color text = dark ? Color.FromArgb(220, 227, 235) : Color.FromArgb(22, 39, 58);
            Color muted = dark ? Color.FromArgb(138, 154, 173) : Color.FromArgb(92, 112, 133);
            Color input = dark ? Color.FromArgb(8, 16, 25) : Color.White;
            Color accent = dark ? Color.FromArgb(79, 209, 197) : Color.FromArgb(10, 107, 98);
            Color accentText = dark ? Color.FromArgb(7, 13, 22) : Color.White;
            Color danger = dark ? Color.FromArgb(228, 106, 106) : Color.FromArgb(207, 68, 68);

            BackColor = background;
            ForeColor = text;
            _header.BackColor = dark ? Color.FromArgb(7, 13, 22) : Color.FromArgb(231, 237, 244);
            _header.ForeColor = text;
            _logo.ForeColor = dark ? Color.FromArgb(79, 209, 197) : Color.FromArgb(15, 23, 42);
            _content.BackColor = background;
            _compatibilityNotice.BackColor = card;
            _compatibilityNotice.ForeColor = dark ? Color.FromArgb(232, 168, 92) : Color.FromArgb(126, 82, 5);
            _hideButton.BackColor = Color.Transparent;
            _hideButton.ForeColor = muted;
            // Colours every registered card, including the call card while it is hidden, so it
            // appears in the right theme when shown.
            foreach (Control item in _cards)
            {
                item.BackColor = card;
                item.ForeColor = text;
            }
            _dialInput.BackColor = input;
            _dialInput.ForeColor = text;
            _dialInput.BorderStyle = BorderStyle.FixedSingle;
            _dialButton.BackColor = accent;
            _dialButton.ForeColor = accentText;
            _acceptButton.BackColor = accent;
            _acceptButton.ForeColor = accentText;
            _hangupButton.BackColor = danger;
            _hangupButton.ForeColor = Color.White;
            _callState.ForeColor = muted;
            _historyInfo.ForeColor = dark ? Color.FromArgb(90, 107, 128) : Color.FromArgb(95, 114, 134);
            _presenceList.BackColor = card;
            _presenceList.ForeColor = text;
            // Re-themes rows that already exist. Rows created later receive the theme through
            // their constructor instead.
            foreach (PresenceRowControl row in _presenceList.Controls.OfType<PresenceRowControl>())
            {
                row.ApplyTheme(dark);
            }
        }

        /// <summary>
        /// "connected" maps to the accent colour, "connecting" and "starting" to blue, and anything
        /// else, including null, to the danger red.
        /// </summary>
        private Color StatusColor(string status)
        {
            switch (status)
            {
                case "connected":
                    return _dark ? Color.FromArgb(79, 209, 197) : Color.FromArgb(10, 107, 98);
                case "connecting":
                case "starting":
                    return _dark ? Color.FromArgb(122, 184, 219) : Color.FromArgb(46, 127, 171);
                default:
                    return _dark ? Color.FromArgb(228, 106, 106) : Color.FromArgb(207, 68, 68);
            }
        }

        /// <summary>
        /// Any unlisted or null state falls back to a generic active-call label.
        /// </summary>
        private static string CallStateLabel(string state)
        {
            switch (state)
            {
                case "dialing":
                    return "Wird gewählt";
                case "ringing":
                    return "Klingelt";
                case "connected":
                    return "Verbunden";
                case "held":
                    return "Gehalten";
                case "failed":
                    return "Anruf fehlgeschlagen";
                case "ended":
                    return "Anruf beendet";
                default:
                    return "Anruf aktiv";
            }
        }
    }

    /// <summary>
    /// One clickable colleague row showing an initials avatar, a name, the extension with a status
    /// label, and a phone glyph. It acts as a push button for both mouse and keyboard.
    /// </summary>
    internal sealed class PresenceRowControl : UserControl
    {
        private readonly PresenceSnapshotEntry _entry;
        private readonly Action _dial;
        private readonly InitialsAvatarControl _avatar;
        private readonly Label _name;
        private readonly Label _detail;
        private readonly Label _callIcon;
        private bool _dark;
        private bool _hovered;

        internal PresenceRowControl(PresenceSnapshotEntry entry, bool dark, Action dial)
        {
            _entry = entry;
            _dial = dial;
            Height = 46;
            Margin = new Padding(0, 0, 0, 1);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            // Falls back to the extension when the display name is blank, matching the visible
            // name label.
            AccessibleName = (string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Extension : entry.DisplayName) + " anrufen";

            _avatar = new InitialsAvatarControl(
                Initials(entry.DisplayName, entry.Extension),
                entry.Status)
            {
                Location = new Point(8, 7),
                Size = new Size(32, 32)
            };
            _name = new Label
            {
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(48, 4),
                Size = new Size(160, 19),
                Text = string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.Extension : entry.DisplayName
            };
            _detail = new Label
            {
                AutoEllipsis = true,
                Location = new Point(48, 23),
                Size = new Size(160, 18),
                Text = entry.Extension + " · " + PresenceLabel(entry.Status)
            };
            _callIcon = new Label
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Font = new Font("Segoe UI Symbol", 11F),
                Location = new Point(244, 12),
                Size = new Size(24, 22),
                Text = "☎",
                TextAlign = ContentAlignment.MiddleCenter
            };
            // For a row 282 pixels wide, the phone glyph moves to x 250, and the name and detail
            // labels become 250 - 48 - 6 = 196 wide, never below 70.
            Resize += delegate
            {
                _callIcon.Left = ClientSize.Width - _callIcon.Width - 8;
                _name.Width = Math.Max(70, _callIcon.Left - _name.Left - 6);
                _detail.Width = _name.Width;
            };
            Controls.AddRange(new Control[] { _avatar, _name, _detail, _callIcon });
            Click += RowOnClick;
            KeyDown += RowOnKeyDown;
            MouseEnter += RowOnMouseEnter;
            MouseLeave += RowOnMouseLeave;
            // Every child forwards clicks and hover events to the row handlers, so the whole row
            // behaves as one target. Key presses are only handled by the row itself.
            foreach (Control control in Controls)
            {
                control.Cursor = Cursors.Hand;
                control.Click += RowOnClick;
                control.MouseEnter += RowOnMouseEnter;
                control.MouseLeave += RowOnMouseLeave;
            }
            ApplyTheme(dark);
        }

        /// <summary>
        /// Releases the Font objects held by the avatar, name label and phone glyph before the base
        /// disposal. UpdatePresence triggers this when it rebuilds the list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _avatar.Font.Dispose();
                _name.Font.Dispose();
                _callIcon.Font.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Stores the theme so the hover handlers can reapply it. The background depends on both
        /// theme and hover state, and the avatar is given the row's final BackColor.
        /// </summary>
        internal void ApplyTheme(bool dark)
        {
            _dark = dark;
            BackColor = _hovered
                ? (dark ? Color.FromArgb(28, 50, 76) : Color.FromArgb(214, 228, 240))
                : (dark ? Color.FromArgb(20, 37, 58) : Color.FromArgb(227, 235, 243));
            ForeColor = dark ? Color.FromArgb(220, 227, 235) : Color.FromArgb(22, 39, 58);
            _detail.ForeColor = dark ? Color.FromArgb(138, 154, 173) : Color.FromArgb(92, 112, 133);
            _callIcon.ForeColor = dark ? Color.FromArgb(79, 209, 197) : Color.FromArgb(10, 107, 98);
            _avatar.ApplyTheme(dark, BackColor);
        }

        private void RowOnClick(object sender, EventArgs eventArgs)
        {
            // A row whose extension is blank does nothing when clicked, even when a dial callback
            // is present.
            if (_dial != null && !string.IsNullOrWhiteSpace(_entry.Extension))
            {
                _dial();
            }
        }

        private void RowOnKeyDown(object sender, KeyEventArgs eventArgs)
        {
            // Enter and Space both activate the row, like a button; TabStop lets the row receive
            // keyboard focus.
            if (eventArgs.KeyCode != Keys.Return && eventArgs.KeyCode != Keys.Space)
            {
                return;
            }

            eventArgs.SuppressKeyPress = true;
            RowOnClick(sender, EventArgs.Empty);
        }

        private void RowOnMouseEnter(object sender, EventArgs eventArgs)
        {
            // Moving between the row and its child labels raises MouseEnter repeatedly; this guard
            // skips re-theming when the row is already hovered.
            if (_hovered)
            {
                return;
            }

            _hovered = true;
            ApplyTheme(_dark);
        }

        private void RowOnMouseLeave(object sender, EventArgs eventArgs)
        {
            // Moving the pointer from the row onto a child raises the row's MouseLeave. Checking
            // the actual cursor position keeps the hover colour until the pointer really leaves
            // the row's bounds.
            if (ClientRectangle.Contains(PointToClient(Cursor.Position)))
            {
                return;
            }

            _hovered = false;
            ApplyTheme(_dark);
        }

        private static string Initials(string displayName, string extension)
        {
            // Uses the display name, or the extension when the name is blank. If both are blank,
            // it returns "?".
            string source = string.IsNullOrWhiteSpace(displayName) ? extension : displayName;
            if (string.IsNullOrWhiteSpace(source))
            {
                return "?";
            }

            // Splits only on spaces and drops empty pieces. Because the source is not blank, at
            // least one word remains and every word has at least one character.
            string[] words = source.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Several words take the first letters of the first and last words, so "a b c" gives
            // "AC". A single word takes up to two characters, so extension "201" gives "20" and
            // "x" gives "X".
            string value = words.Length > 1
                ? words[0].Substring(0, 1) + words[words.Length - 1].Substring(0, 1)
                : words[0].Substring(0, Math.Min(2, words[0].Length));
            return value.ToUpperInvariant();
        }

        internal static Color PresenceColor(string status, bool dark)
        {
            // An unrecognised or null status, including "offline", falls to the default grey.
            switch (status)
            {
                case "available":
                    return dark ? Color.FromArgb(79, 209, 197) : Color.FromArgb(18, 165, 148);
                case "busy":
                    return dark ? Color.FromArgb(232, 168, 92) : Color.FromArgb(200, 134, 26);
                case "dnd":
                    return dark ? Color.FromArgb(228, 106, 106) : Color.FromArgb(207, 68, 68);
                case "away":
                    return dark ? Color.FromArgb(138, 154, 173) : Color.FromArgb(85, 103, 124);
                default:
                    return dark ? Color.FromArgb(58, 71, 89) : Color.FromArgb(138, 155, 173);
            }
        }

        private static string PresenceLabel(string status)
        {
            // An unrecognised or null status gives the unknown label.
            switch (status)
            {
                case "available":
                    return "Verfügbar";
                case "busy":
                    return "Besetzt";
                case "dnd":
                    return "Nicht stören";
                case "away":
                    return "Abwesend";
                case "offline":
                    return "Offline";
                default:
                    return "Unbekannt";
            }
        }
    }
}
