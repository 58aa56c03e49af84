/*
 * Checks BralevexIpcClient end to end against the DesktopApp program. The DesktopAppProcess class
 * fixture starts that program once, and every test here shares it, so presence, calls, chats and
 * contacts changed by one test are still there for later ones. Tests steer the desktop process by
 * typing commands on its standard input and reading its printed lines. They take Mark before an
 * action so that WaitForLine looks only at the output that follows it. Event handlers fill lists
 * while the test thread polls them, so every access takes the list's lock. Poll retries every 50
 * milliseconds for up to 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BRALEVEX.OutlookAddin.Infrastructure;
using BRALEVEX.OutlookAddin.Ipc;
using Xunit;

namespace BRALEVEX.OutlookAddin.Tests
{
    // BralevexIpcClient as AddIn uses it, against the DesktopApp stand-in running as its own process.
    public sealed class IpcClientTests : IClassFixture<DesktopAppProcess>
    {
        private readonly DesktopAppProcess _app;

        public IpcClientTests(DesktopAppProcess app)
        {
            _app = app;
        }

        /// <summary>
        /// The new status is the opposite of the current one: "dnd" becomes "away" and anything
        /// else becomes "dnd", so the change shows whatever an earlier test left. For a colleague
        /// at "away" the typed command is "presence &lt;extension&gt; dnd".
        /// </summary>
        [Fact]
        public void ConnectsWithTheTokenAndFollowsPresence()
        {
            using (BralevexIpcClient client = Connect())
            {
                Assert.True(client.HasCapability("contactsWrite") && client.HasCapability("outlookContacts"));
                Poll(() => client.GetPresenceSnapshot().Count > 0, "Präsenzsnapshot");
                PresenceSnapshotEntry colleague = client.GetPresenceSnapshot()[0];
                string status = colleague.Status == "dnd" ? "away" : "dnd";
                _app.Type("presence " + colleague.Extension + " " + status);
                Poll(() => client.GetPresenceSnapshot().Any(entry => entry.Extension == colleague.Extension && entry.Status == status), "Präsenzänderung");
            }
        }

        [Fact]
        public void StaysUnconnectedWithAWrongTokenAndIsUnavailableWithoutIpcJson()
        {
            try
            {
                // Only the token value is replaced; the pattern matches because
                // JsonObject.ToJsonString writes compact JSON with no space after the colon. The
                // real token is 33 random bytes in Base64, which is 44 characters, so 43 x's can
                // never equal it.
                File.WriteAllText(_app.ConfigPath, Regex.Replace(_app.Config, "\"token\":\"[^\"]+\"", "\"token\":\"" + new string('x', 43) + "\""));
                // Mark is taken before Start so the 401 line that is found belongs to this client.
                int mark = _app.Mark;
                using (var client = new BralevexIpcClient())
                {
                    client.Start();
                    _app.WaitForLine(mark, "(401)");
                    // With a refused token the client stays Connecting, not Unavailable, as long
                    // as ipc.json exists.
                    Poll(() => client.ConnectionState == IpcConnectionState.Connecting, "Verbindungsversuch");
                    Assert.False(client.IsConnected || client.CapabilitiesLoaded);

                    // Once ipc.json is gone the state turns Unavailable, and Dial then returns
                    // IntegrationUnavailable.
                    File.Delete(_app.ConfigPath);
                    Poll(() => client.ConnectionState == IpcConnectionState.Unavailable, "Unavailable ohne ipc.json");
                    Assert.Equal(DialSubmissionResult.IntegrationUnavailable, client.Dial("0301234567"));
                }
            }
            finally
            {
                // Puts back the file the fixture read, so later tests against the shared process
                // can connect; it runs whether or not an assertion threw.
                File.WriteAllText(_app.ConfigPath, _app.Config);
            }
        }

        [Fact]
        public void DialsAndControlsAnOutgoingCall()
        {
            using (BralevexIpcClient client = Connect())
            {
                List<string> states = RecordStates(client);
                List<string> notices = RecordNotices(client);
                // Dial reports AutomaticDialQueued even for "abc"; the refusal arrives later as a
                // notice.
                Assert.Equal(DialSubmissionResult.AutomaticDialQueued, client.Dial("abc"));
                Poll(() => Has(notices, "BRALEVEX hat die Rufnummer als ungültig abgelehnt.", 1), "INVALID_NUMBER");

                Assert.Equal(DialSubmissionResult.AutomaticDialQueued, client.Dial("+49 30 5550199"));
                WaitForState(states, "dialing", 1);
                _app.Type("answer");
                WaitForState(states, "connected", 1);

                // One mark serves every wait below, since each wait looks for its own text
                // anywhere after it.
                int mark = _app.Mark;
                Assert.True(client.SetMute(true));
                _app.WaitForLine(mark, "Mikrofon stumm.");
                Assert.True(client.SetHold(true));
                WaitForState(states, "held", 1);
                Assert.True(client.SetHold(false));
                // The states list keeps every state, so the second "connected" is the one after
                // leaving hold.
                WaitForState(states, "connected", 2);
                Assert.True(client.SendDtmf("5"));
                _app.WaitForLine(mark, "DTMF-Ton 5 gesendet.");
                Assert.True(client.FocusDesktopApp());
                _app.WaitForLine(mark, "Desktop-App wird in den Vordergrund geholt.");

                Assert.True(client.Hangup());
                WaitForState(states, "ended", 1);
                Assert.False(client.HasActiveCall);
                // Exactly one notice came in over the whole run, the one for the refused number.
                Assert.Single(notices);
            }
        }

        [Fact]
        public void AnswersAndRejectsIncomingCallsAndListsThemInTheHistory()
        {
            using (BralevexIpcClient client = Connect())
            {
                List<IncomingCallEventArgs> incoming = RecordIncoming(client);
                List<string> states = RecordStates(client);
                _app.Type("incoming 0301112233 Erika Muster");
                Poll(() => Count(incoming) == 1, "incomingCall");
                // The name typed after the number reaches the client in the event.
                Assert.Equal("Erika Muster", incoming[0].Name);
                Assert.True(client.AnswerCall(incoming[0].CallId));
                WaitForState(states, "connected", 1);
                _app.Type("hangup");
                WaitForState(states, "ended", 1);

                _app.Type("incoming 0304445566");
                Poll(() => Count(incoming) == 2, "zweiter incomingCall");
                Assert.True(client.RejectCall(incoming[1].CallId));
                WaitForState(states, "ended", 2);
                Assert.False(client.HasActiveCall);

                // The history checks use Contains because the shared process also keeps calls from
                // other tests.
                Assert.True(client.RequestCallHistory());
                Poll(() => client.CallHistoryLoaded, "Anrufliste");
                IList<CallHistorySnapshotEntry> history = client.GetCallHistorySnapshot();
                Assert.Contains(history, entry => entry.Number == "0301112233" && entry.Direction == "in" && entry.State == "answered");
                Assert.Contains(history, entry => entry.Number == "0304445566" && entry.State == "rejected");
            }
        }

        [Fact]
        public void ClearsACallTheAppNoLongerKnows()
        {
            using (BralevexIpcClient client = Connect())
            {
                List<IncomingCallEventArgs> incoming = RecordIncoming(client);
                List<string> states = RecordStates(client);
                List<string> notices = RecordNotices(client);
                _app.Type("incoming 0307778899");
                Poll(() => Count(incoming) == 1, "incomingCall");

                // The app sends its events to the newest add-in, so this client misses the end of the call.
                using (BralevexIpcClient newer = Connect())
                {
                    List<string> newerStates = RecordStates(newer);
                    _app.Type("hangup");
                    WaitForState(newerStates, "ended", 1);
                }

                // The first client still holds the call it never saw end.
                Assert.True(client.HasActiveCall);
                // AnswerCall is still sent, and the client then reports "ended" together with a
                // notice. The notice is checked without polling, so it must already have arrived
                // once "ended" has been seen.
                Assert.True(client.AnswerCall(incoming[0].CallId));
                WaitForState(states, "ended", 1);
                Assert.False(client.HasActiveCall);
                Assert.True(Has(notices, "Der Anruf war bereits beendet; der lokale Anrufzustand wurde aktualisiert.", 1));
            }
        }

        [Fact]
        public void PublishesOutlookContactsInOneOrSeveralChunks()
        {
            using (BralevexIpcClient client = Connect())
            {
                int requested = 0;
                // Counted with Interlocked because the handler may run on a thread other than the
                // polling test's.
                client.OutlookContactsRequested += delegate { Interlocked.Increment(ref requested); };
                _app.Type("outlook");
                Poll(() => requested == 1, "requestOutlookContacts");

                int mark = _app.Mark;
                var few = new List<OutlookContactSnapshotEntry>
                {
                    new OutlookContactSnapshotEntry("Paula Prüfer", new[] { "+49 40 7654321" }),
                    new OutlookContactSnapshotEntry("Otto Ohnenummer", new string[0])
                };
                Assert.True(client.PublishOutlookContacts(few, false));
                // Only one of the two contacts is counted: the entry without numbers is not.
                _app.WaitForLine(mark, "Outlook-Kontakte empfangen: 1.");

                // Each name is "Kontakt <index> " plus 150 x's, at least 160 characters. 600 of
                // them make 96,000 bytes or more for the names alone, which is above the
                // 65,536-byte buffer the desktop process reads one message into. The contacts
                // therefore have to arrive in several blocks, which the check on the received line
                // confirms.
                List<OutlookContactSnapshotEntry> many = Enumerable.Range(0, 600)
                    .Select(index => new OutlookContactSnapshotEntry("Kontakt " + index + " " + new string('x', 150), new[] { "+49 89 " + (100000 + index) }))
                    .ToList();
                mark = _app.Mark;
                Assert.True(client.PublishOutlookContacts(many, false));
                string line = _app.WaitForLine(mark, "Outlook-Kontakte empfangen: 600 von 600 in ");
                Assert.DoesNotContain(" in 1 Blöcken", line);

                // The app names the caller from the Outlook contacts it keeps.
                List<IncomingCallEventArgs> incoming = RecordIncoming(client);
                List<string> states = RecordStates(client);
                // "+4989100007" is many[7]'s number "+49 89 100007" (100000 + 7) without spaces,
                // so the caller's name has to come from the published contacts.
                _app.Type("incoming +4989100007");
                Poll(() => Count(incoming) == 1, "incomingCall");
                Assert.Equal(many[7].Name, incoming[0].Name);
                _app.Type("hangup");
                WaitForState(states, "ended", 1);
            }
        }

        [Fact]
        public void OpensAChatAndSendsAMessage()
        {
            using (BralevexIpcClient client = Connect())
            {
                Poll(() => client.GetPresenceSnapshot().Count > 0, "Präsenzsnapshot");
                string peer = client.GetPresenceSnapshot()[0].Extension;
                int mark = _app.Mark;
                _app.Type("chat " + peer + " Hallo aus dem Test");
                // The desktop process prints each message it sends as "-> type", so this line
                // shows the chat went out to the client.
                _app.WaitForLine(mark, "-> chatMessage");

                // Each call requests the conversation list again and waits for it to load before
                // reading the peer's entry.
                Func<ChatConversationSnapshotEntry> conversation = () =>
                {
                    Assert.True(client.RequestChatConversations());
                    Poll(() => client.ChatConversationsLoaded, "Chat-Gespräche");
                    return client.GetChatConversationsSnapshot().Single(item => item.PeerExtension == peer);
                };
                ChatConversationSnapshotEntry before = conversation();
                Assert.True(before.Unread >= 1);
                Assert.Equal("Hallo aus dem Test", before.LastBody);

                Assert.True(client.OpenChat(peer));
                Poll(() => client.ChatMessagesLoaded, "Chat-Verlauf");
                Assert.Contains(client.GetChatMessagesSnapshot(), message => !message.FromMe && message.Body == "Hallo aus dem Test");
                Assert.True(client.SendChat(peer, "Antwort aus Outlook"));
                Poll(() => client.GetChatMessagesSnapshot().Any(message => message.FromMe && message.Body == "Antwort aus Outlook"), "eigene Nachricht");
                // Opening the chat and replying leaves the conversation with no unread messages.
                Assert.Equal(0, conversation().Unread);
            }
        }

        [Fact]
        public void SearchesCreatesUpdatesAndDeletesContacts()
        {
            using (BralevexIpcClient client = Connect())
            {
                // Metadata is loaded first so the salutation and number type keys used below are
                // ones the desktop process offers.
                Assert.True(client.RequestContactsMeta());
                Poll(() => client.ContactsMetaLoaded, "Kontakt-Metadaten");
                string salutation = client.GetContactSalutationsSnapshot()[0].Key;
                string type = client.GetContactNumberTypesSnapshot()[0].Key;
                Func<string, ContactInput> input = lastName => new ContactInput(salutation, "Testa", lastName, "Probe AG", "testa@probe.example",
                    "Weg 1", "20095", "Hamburg", string.Empty, new List<ContactNumberInput> { new ContactNumberInput(type, "040 1234500") });

                // This contact is expected to be refused, with error code INVALID_CONTACT.
                Write(client, token => client.CreateContact(new ContactInput(salutation, "Max", "Muster", "", "max@firma", "", "", "", "",
                    new List<ContactNumberInput> { new ContactNumberInput(type, "040 1") }), token), "error");
                Assert.Equal("INVALID_CONTACT", client.ContactWriteErrorCode);
                Write(client, token => client.CreateContact(input("Zettelmann"), token), "success");
                Assert.True(client.RequestContacts("zettelmann"));
                Assert.True(client.RequestContacts("xq"));
                ContactSnapshotEntry created = Assert.Single(Search(client, "zettelmann"));
                Assert.Equal("Testa Zettelmann", created.Name);
                Assert.Equal("Probe AG", created.Company);
                Assert.Equal("040 1234500", created.CallableNumbers[0].Number);
                // The id comes as a string, but UpdateContact and DeleteContact take a long.
                long id = long.Parse(created.Id);

                Write(client, token => client.UpdateContact(id, input("Zettelfrau"), token), "success");
                // Searching by "1234500", part of the stored number, finds the renamed contact.
                Assert.Equal("Testa Zettelfrau", Assert.Single(Search(client, "1234500")).Name);

                Write(client, token => client.DeleteContact(id, token), "success");
                Assert.Empty(Search(client, "zettel"));
                // Deleting the same id a second time fails with CONTACT_NOT_FOUND.
                Write(client, token => client.DeleteContact(id, token), "error");
                Assert.Equal("CONTACT_NOT_FOUND", client.ContactWriteErrorCode);
            }
        }

        private static IList<ContactSnapshotEntry> Search(BralevexIpcClient client, string query)
        {
            Assert.True(client.RequestContacts(query));
            Poll(() => client.ContactsLoaded, "Kontaktsuche");
            return client.GetContactsSnapshot();
        }

        /// <summary>
        /// Each write gets a fresh Guid token, so the poll waits for this write's own result.
        /// ContactWriteToken must match the token and ContactWriteState must have left "pending"
        /// before the state is compared.
        /// </summary>
        private static void Write(BralevexIpcClient client, Func<string, bool> start, string expectedState)
        {
            string token = Guid.NewGuid().ToString("D");
            Assert.True(start(token));
            Poll(() => client.ContactWriteToken == token && client.ContactWriteState != "pending", "Kontakt speichern");
            Assert.Equal(expectedState, client.ContactWriteState);
        }

        /// <summary>
        /// Both the Connected state and the loaded capabilities are awaited, since tests check
        /// capabilities at once; the caller disposes the client.
        /// </summary>
        private static BralevexIpcClient Connect()
        {
            var client = new BralevexIpcClient();
            client.Start();
            Poll(() => client.ConnectionState == IpcConnectionState.Connected && client.CapabilitiesLoaded, "Verbindung");
            return client;
        }

        /// <summary>
        /// Subscribe before the action whose events should be caught. The list keeps every state in
        /// arrival order, so WaitForState can wait for the nth occurrence.
        /// </summary>
        private static List<string> RecordStates(BralevexIpcClient client)
        {
            var states = new List<string>();
            client.CallStateChanged += (sender, args) => { lock (states) { states.Add(args.State); } };
            return states;
        }

        private static List<string> RecordNotices(BralevexIpcClient client)
        {
            var notices = new List<string>();
            client.Notice += (sender, args) => { lock (notices) { notices.Add(args.Message); } };
            return notices;
        }

        private static List<IncomingCallEventArgs> RecordIncoming(BralevexIpcClient client)
        {
            var calls = new List<IncomingCallEventArgs>();
            client.IncomingCallReceived += (sender, args) => { lock (calls) { calls.Add(args); } };
            return calls;
        }

        private static int Count<T>(List<T> items)
        {
            lock (items)
            {
                return items.Count;
            }
        }

        /// <summary>
        /// Counts occurrences, so times 2 needs the value to have arrived twice.
        /// </summary>
        private static bool Has(List<string> items, string value, int times)
        {
            lock (items)
            {
                return items.Count(item => item == value) >= times;
            }
        }

        private static void WaitForState(List<string> states, string state, int times)
        {
            Poll(() => Has(states, state, times), "callState " + state);
        }

        /// <summary>
        /// A condition that is already true returns without sleeping. When the deadline passes, a
        /// TimeoutException names what was awaited. The method is internal because
        /// DesktopAppProcess.WaitForLine reuses it.
        /// </summary>
        internal static void Poll(Func<bool> done, string what)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException("Gewartet auf: " + what);
                }

                Thread.Sleep(50);
            }
        }
    }

    // Runs the DesktopApp stand-in built by the solution, with its own LocalApplicationData shared with this process.
    public sealed class DesktopAppProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Every line the process printed, in order; Mark and WaitForLine index into this list.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Read at field initialization, before the constructor moves XDG_DATA_HOME, so Dispose can
        /// restore it; under AddInHostTests this is that test's own folder.
        /// </summary>
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "bralevex-ipc-" + Guid.NewGuid().ToString("N"));

        public DesktopAppProcess()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until a folder holds the solution file. TrimEnd
            // lets GetDirectoryName step to the parent instead of only dropping a trailing
            // separator: ".../bin/Debug/" becomes ".../bin".
            while (!File.Exists(Path.Combine(root, "BRALEVEX.OutlookAddin.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            // AsyncLog keeps the folder it finds first: let it find the usual one before LocalApplicationData moves.
            _ = AsyncLog.FilePath;
            Directory.CreateDirectory(_dataHome);
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so the in-process
            // client now looks for _dataHome/BRALEVEX/ipc.json, the file ConfigPath names.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            // The desktop program must already be built in Debug for net10.0 at this path.
            string program = Path.Combine(root, "stubs", "DesktopApp", "bin", "Debug", "net10.0", "DesktopApp.dll");
            // DOTNET_HOST_PATH names the dotnet host when it is set; otherwise "dotnet" is looked
            // up on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Set in the child's environment as well, so both processes resolve the same folder.
            start.EnvironmentVariables["XDG_DATA_HOME"] = _dataHome;
            try
            {
                _process = Process.Start(start);
                // Output arrives on another thread, so lines are added under the lock that Mark
                // and WaitForLine also take; a null Data marks the end of output.
                _process.OutputDataReceived += (sender, args) =>
                {
                    if (args.Data != null)
                    {
                        lock (_lines) { _lines.Add(args.Data); }
                    }
                };
                _process.BeginOutputReadLine();
                // The desktop process prints its line ending in "geschrieben." only after writing
                // ipc.json, so the file exists when it is read next.
                WaitForLine(0, "geschrieben.");
                Config = File.ReadAllText(ConfigPath);
            }
            catch
            {
                // Stops the process and restores XDG_DATA_HOME before the exception goes on. If
                // Process.Start threw, _process is null and only the environment and the folder
                // are dealt with.
                Dispose();
                throw;
            }
        }

        internal string ConfigPath
        {
            get { return Path.Combine(_dataHome, "BRALEVEX", "ipc.json"); }
        }

        internal string Config { get; private set; }

        /// <summary>
        /// The number of lines printed so far; pass it to WaitForLine to skip all earlier output.
        /// </summary>
        internal int Mark
        {
            get { lock (_lines) { return _lines.Count; } }
        }

        internal void Type(string command)
        {
            _process.StandardInput.WriteLine(command);
            // Flush sends the command at once to the desktop process, which reads its input line
            // by line.
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Finds the first line at or after index from that contains part. Polling also stops once
        /// the process has exited, and the assertion then shows all of its output.
        /// </summary>
        internal string WaitForLine(int from, string part)
        {
            string found = null;
            IpcClientTests.Poll(() =>
            {
                lock (_lines)
                {
                    found = _lines.Skip(from).FirstOrDefault(line => line.Contains(part));
                }

                return found != null || _process.HasExited;
            }, "Stand-in-Ausgabe \"" + part + "\"");
            Assert.True(found != null, "DesktopApp beendet: " + string.Join("\n", _lines));
            return found;
        }

        public void Dispose()
        {
            if (_process != null)
            {
                // Closing standard input ends the desktop process's read loop as "quit" would, so
                // it stops listening and deletes its ipc.json; if it hasn't exited after 5 seconds
                // it is killed.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                {
                    _process.Kill();
                }
            }

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            Directory.Delete(_dataHome, true);
        }
    }
}
