/*
 * Runs NativeSidebarView inside a real, shown Windows Forms form and checks what it displays and
 * which callbacks it fires. The constructor wires each user action to a lambda that appends text
 * such as "dial 11" to _calls, so tests end by comparing that list in order. Snapshot builds the
 * view's input, All and Find walk the control tree to locate labels, buttons and rows by their
 * text, and Click raises events through reflection without mouse input. xUnit creates a new
 * instance for each test, so the form, the view and _calls start fresh every time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BRALEVEX.OutlookAddin.Ipc;
using BRALEVEX.OutlookAddin.Sidebar;
using Xunit;

namespace BRALEVEX.OutlookAddin.Tests
{
    public class NativeSidebarViewTests : IDisposable
    {
        private readonly Form _form = new Form { Width = 380, Height = 700 };
        private readonly NativeSidebarView _view = new NativeSidebarView();
        /// <summary>
        /// Records callbacks in the order they fire. Tests compare the whole list, so any extra or
        /// missing call fails them.
        /// </summary>
        private readonly List<string> _calls = new List<string>();

        public NativeSidebarViewTests()
        {
            _view.Connect(
                number => _calls.Add("dial " + number),
                () => _calls.Add("hangup"),
                callId => _calls.Add("answer " + callId),
                callId => _calls.Add("reject " + callId),
                () => _calls.Add("hide"));
            _form.Controls.Add(_view);
            // The form must be shown: Control.Visible reads false for a control whose parent is
            // not shown, which would break the accept-button checks.
            _form.Show();
        }

        public void Dispose()
        {
            // Disposing the form also disposes the view and every control in it.
            _form.Dispose();
        }

        /// <summary>
        /// Only the connection state, the call and the presence list vary; the user name and all
        /// other positional arguments are the same in every test.
        /// </summary>
        internal static SidebarSnapshot Snapshot(IpcConnectionState state, SidebarCallSnapshot call, params PresenceSnapshotEntry[] presence)
        {
            return new SidebarSnapshot("Eva Muster", state, presence, call, false, 1, true, new List<string>(), true,
                false, null, false, null, null, false, null, null, false, false, 0, false, null, false, false, null, null, 2000, null, null, null);
        }

        /// <summary>
        /// Depth-first pre-order walk: each control is yielded before its descendants, in the order
        /// of each Controls collection.
        /// </summary>
        private IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in All(child)) yield return nested;
            }
        }

        private T Find<T>(string text) where T : Control
        {
            // First throws when no control matches, so Find already fails the test on a missing
            // text. Matching is exact.
            return All(_view).OfType<T>().First(control => control.Text == text);
        }

        private static void Click(Control control)
        {
            // Calls the protected Control.OnClick through reflection, which raises Click on any
            // control type, including the presence rows.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ShowsConnectionAndSortedColleaguesWhoseRowDials()
        {
            _view.ApplySnapshot(Snapshot(IpcConnectionState.Connected, null,
                new PresenceSnapshotEntry("2", "12", "Zoe Weber", "busy"),
                new PresenceSnapshotEntry("1", "11", "anna Berg", "available"),
                new PresenceSnapshotEntry("3", "13", "", "dnd")));

            Assert.NotNull(Find<Label>("Eva Muster"));
            Assert.NotNull(Find<Label>("Verbunden"));
            List<PresenceRowControl> rows = All(_view).OfType<PresenceRowControl>().ToList();
            // Rows are ordered by shown name without regard to case, and the number stands in for
            // an empty name: "13", "anna Berg", "Zoe Weber". A case-sensitive ordinal sort would
            // have put "Zoe" before "anna".
            Assert.Equal(new[] { "13 anrufen", "anna Berg anrufen", "Zoe Weber anrufen" }, rows.Select(row => row.AccessibleName));
            // rows[2] is Zoe Weber. Its subtitle joins her number 12 with the status busy, shown
            // as Besetzt.
            Assert.NotNull(All(rows[2]).OfType<Label>().Single(label => label.Text == "12 · Besetzt"));
            Assert.NotNull(All(rows[0]).OfType<InitialsAvatarControl>().Single());

            Click(rows[1]);
            // Clicking the anna Berg row dials her number 11, the entry's second argument.
            Assert.Equal(new[] { "dial 11" }, _calls);

            // These are the fonts the row created itself. After the next snapshot replaces the
            // list, each should be disposed, which shows up as ToHfont throwing ArgumentException.
            Font[] rowFonts = All(rows[0]).Select(control => control.Font).Where(font => font != _view.Font).ToArray();
            _view.ApplySnapshot(Snapshot(IpcConnectionState.Connected, null, new PresenceSnapshotEntry("1", "11", "anna Berg", "away")));
            Assert.All(rowFonts, font => Assert.Throws<ArgumentException>(() => font.ToHfont()));
        }

        [Fact]
        public void DialFieldPassesTrimmedNumberByButtonAndEnterAndIgnoresEmptyField()
        {
            _view.ApplySnapshot(Snapshot(IpcConnectionState.Connected, null));
            TextBox input = All(_view).OfType<TextBox>().Single();
            Button dial = Find<Button>("Anrufen");

            // Leading and trailing spaces are trimmed and inner spaces kept; the whitespace-only
            // text that follows produces no call.
            input.Text = "  030 1234567 ";
            Click(dial);
            input.Text = "   ";
            Click(dial);
            input.Text = "0401";
            // Passing Keys.Return to the protected OnKeyDown dials just as the button does.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(input, new object[] { new KeyEventArgs(Keys.Return) });
            Assert.Equal(new[] { "dial 030 1234567", "dial 0401" }, _calls);

            _view.ApplySnapshot(Snapshot(IpcConnectionState.Unavailable, null));
            // When the connection is Unavailable, the dial button is disabled and a hint to start
            // the desktop app appears.
            Assert.False(dial.Enabled);
            Assert.NotNull(Find<Label>("BRALEVEX Desktop-App starten"));
        }

        [Fact]
        public void CallCardAnswersOrRejectsIncomingCallAndHangsUpActiveCall()
        {
            // A ringing call with an empty name shows the incoming title and the unknown-party
            // label.
            _view.ApplySnapshot(Snapshot(IpcConnectionState.Connected, new SidebarCallSnapshot("c1", "ringing", "0301", "", true)));
            Assert.NotNull(Find<Label>("EINGEHENDER ANRUF"));
            Assert.NotNull(Find<Label>("Unbekannter Teilnehmer"));
            Button accept = Find<Button>("Annehmen");
            Assert.True(accept.Visible);
            Click(accept);
            Click(Find<Button>("Ablehnen"));

            // In the held state the title becomes the running-call one, and the accept button
            // found earlier must then be hidden.
            _view.ApplySnapshot(Snapshot(IpcConnectionState.Connected, new SidebarCallSnapshot("c1", "held", "0301", "Max", true)));
            Assert.NotNull(Find<Label>("LAUFENDER ANRUF"));
            Assert.NotNull(Find<Label>("Gehalten"));
            Assert.False(accept.Visible);
            Click(Find<Button>("Auflegen"));
            Button hide = Find<Button>("×");
            // A Right value between the button's own width and the parent's client width means
            // Left is at least 0 and the button ends inside the visible area.
            Assert.InRange(hide.Right, hide.Width, hide.Parent.ClientSize.Width);
            Click(hide);
            // Answer and reject receive the call id c1; hangup and hide take no argument.
            Assert.Equal(new[] { "answer c1", "reject c1", "hangup", "hide" }, _calls);
        }

        [Fact]
        public void SidebarCountsAsInFrontOnlyForWindowWithVisibleSidebar()
        {
            var visible = new List<IntPtr> { new IntPtr(42) };
            // Only a handle listed as having a visible sidebar counts as in front; an unlisted
            // handle and IntPtr.Zero do not.
            Assert.True(SidebarForegroundRule.IsSidebarInFront(new IntPtr(42), visible));
            Assert.False(SidebarForegroundRule.IsSidebarInFront(new IntPtr(43), visible));
            Assert.False(SidebarForegroundRule.IsSidebarInFront(IntPtr.Zero, visible));
        }
    }
}
