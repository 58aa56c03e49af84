/*
 * Keeps a WebSocket link to a local desktop application and exposes its call, presence, chat and
 * contact data to the add-in. Start launches two background loops. One connects and reconnects
 * with backoff, performs a hello handshake and passes each received text message through
 * HandleMessage to a per-type handler. The other reports about every 500 ms whether the sidebar
 * window is in front. Public command methods check their input, update local state under a lock
 * and queue a CommandRequest; ExecuteCommandAsync sends it once a session is confirmed and matches
 * the reply by message id through _pendingResponses. Incoming snapshots replace lists guarded by
 * separate locks, each change bumps a revision counter that callers can poll, and every new
 * connection wipes session data before its handshake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BRALEVEX.OutlookAddin.Infrastructure;

namespace BRALEVEX.OutlookAddin.Ipc
{
    internal sealed class BralevexIpcClient : IBralevexIpcClient, IDisposable
    {
        /// <summary>
        /// How long ExecuteCommandAsync waits for an ack or error after a successful send. A
        /// timeout ends the command with a failure notice; the command is not resent.
        /// </summary>
        private static readonly TimeSpan CommandResponseTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Retry delays, indexed by attempt count and clamped to the last entry. Attempts 0, 1, 2
        /// and 3 wait 500 ms, 1 s, 2 s and 5 s, and every later attempt waits 10 s. Command resends
        /// and reconnects both use this table.
        /// </summary>
        private static readonly TimeSpan[] Backoff = new[]
        {
            TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)
        };
        private static readonly TimeSpan ForegroundPollInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Sent in every envelope and in the hello. Incoming envelopes and the helloAck must carry
        /// exactly this value, or they are dropped.
        /// </summary>
        private const int ProtocolVersion = 2;
        /// <summary>
        /// Limit of 64 KiB on any single message in either direction. Receiving throws once
        /// reassembled fragments would exceed it. Outgoing payloads, including every Outlook
        /// contact chunk, are measured against it in UTF-8 bytes.
        /// </summary>
        private const int MaximumMessageBytes = 65536;
        /// <summary>
        /// Caps the assembled contact list and the number of published Outlook contacts. It is also
        /// the largest chunk total that TryGetChunk accepts.
        /// </summary>
        private const int MaximumContactResults = 5000;
        /// <summary>
        /// The largest integer a JavaScript number stores exactly (2^53 − 1). Update and delete
        /// refuse contact ids outside the range 0 to this value.
        /// </summary>
        private const long MaximumJavaScriptInteger = 9007199254740991L;
        /// <summary>
        /// Guards _socket, _expectedHelloId and _helloAckSignal, which are set and cleared
        /// together.
        /// </summary>
        private readonly object _socketGate = new object();
        /// <summary>
        /// Guards _readySignal and the writes to _connected and _connectionState, so the ready
        /// signal is swapped in step with the state.
        /// </summary>
        private readonly object _stateGate = new object();
        /// <summary>
        /// Guards _callActive, _activeCallId, _callEndedSignal, _callEventRevision and
        /// _lastCallTimestamps.
        /// </summary>
        private readonly object _callGate = new object();
        private readonly object _responseGate = new object();
        private readonly object _presenceGate = new object();
        /// <summary>
        /// Guards the remaining snapshot lists, loaded flags, contact query and write state, and
        /// both the data and session revisions.
        /// </summary>
        private readonly object _dataGate = new object();
        /// <summary>
        /// Allows one WebSocket send at a time, because ClientWebSocket supports only one
        /// outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises whole Outlook contact publications, so the chunks of two publications never
        /// interleave on the socket.
        /// </summary>
        private readonly SemaphoreSlim _outlookContactsPublishGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Open commands keyed by message id. HandleCommandResponse completes the entry, or
        /// CompletePendingResponses completes it with a transport failure when the socket goes
        /// away. Keys compare case-insensitively, so a reply id written in other letter case still
        /// matches.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<CommandResponse>> _pendingResponses =
            new Dictionary<string, TaskCompletionSource<CommandResponse>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Newest event timestamp seen for each call id, used to drop call events that arrive out
        /// of order. Cleared at each new session.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastCallTimestamps = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Presence entries keyed by presence id. The whole dictionary is replaced, never edited,
        /// when a full snapshot arrives.
        /// </summary>
        private Dictionary<string, PresenceEntry> _presence = new Dictionary<string, PresenceEntry>(StringComparer.Ordinal);
        private HashSet<string> _capabilities = new HashSet<string>(StringComparer.Ordinal);
        private List<CallHistorySnapshotEntry> _callHistory = new List<CallHistorySnapshotEntry>();
        private List<ChatConversationSnapshotEntry> _chatConversations = new List<ChatConversationSnapshotEntry>();
        private List<ChatMessageSnapshotEntry> _chatMessages = new List<ChatMessageSnapshotEntry>();
        private List<ContactSnapshotEntry> _contacts = new List<ContactSnapshotEntry>();
        /// <summary>
        /// Contact chunks received so far for the current response, keyed by chunk number. The list
        /// is assembled once the chunk count reaches _contactChunkTotal.
        /// </summary>
        private readonly SortedDictionary<int, List<ContactSnapshotEntry>> _contactChunks = new SortedDictionary<int, List<ContactSnapshotEntry>>();
        private List<ContactOptionSnapshotEntry> _contactSalutations = new List<ContactOptionSnapshotEntry>();
        private List<ContactOptionSnapshotEntry> _contactNumberTypes = new List<ContactOptionSnapshotEntry>();

        /// <summary>
        /// Non-null while started. Start uses it to avoid starting twice, and StartCommand takes
        /// its token.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private ClientWebSocket _socket;
        /// <summary>
        /// Completed while connected. SetConnectionState swaps in a fresh signal on leaving
        /// Connected, so WaitUntilReadyAsync blocks until the next handshake.
        /// </summary>
        private TaskCompletionSource<bool> _readySignal = NewSignal();
        /// <summary>
        /// Completed with true by HandleHelloAck when a reply matches _expectedHelloId.
        /// </summary>
        private TaskCompletionSource<bool> _helloAckSignal;
        /// <summary>
        /// Starts completed, so the first SetActiveCall replaces it. While a call is active the
        /// signal stays pending until ClearCallState completes it.
        /// </summary>
        private TaskCompletionSource<bool> _callEndedSignal = CompletedSignal();
        private string _expectedHelloId;
        private string _activeCallId;
        private bool _callActive;
        /// <summary>
        /// Bumped on every call start and clear. ExecuteCommandAsync compares it before and after a
        /// dial to see whether call events arrived in between.
        /// </summary>
        private long _callEventRevision;
        /// <summary>
        /// -1 means no snapshot has been accepted yet, so a first snapshot with revision 0 is
        /// taken.
        /// </summary>
        private long _presenceRevision = -1;
        /// <summary>
        /// Incremented on every change to data under _dataGate, so UI code can poll DataRevision
        /// and refresh when it moves.
        /// </summary>
        private long _dataRevision;
        /// <summary>
        /// Incremented once per new connection by ResetSessionState.
        /// </summary>
        private long _sessionRevision;
        private bool _capabilitiesLoaded;
        private bool _callHistoryLoaded;
        private bool _chatConversationsLoaded;
        private bool _chatMessagesLoaded;
        private bool _contactsLoaded;
        private int _contactsTotal;
        private bool _contactsTruncated;
        /// <summary>
        /// Notes limit used until contactsMeta arrives; ResetSessionState restores it to 2000.
        /// </summary>
        private int _contactNotesMaxLength = 2000;
        /// <summary>
        /// Chunk total, list total and truncation flag announced by chunk 1. A later chunk whose
        /// totals differ from these is dropped.
        /// </summary>
        private int _contactChunkTotal;
        private int _contactChunkListTotal;
        private bool _contactChunkTruncated;
        private bool _contactsMetaLoaded;
        private bool _contactsMetaLoading;
        /// <summary>
        /// True from a contacts request until its chunks are assembled or the command fails. While
        /// it is true, RequestContacts queues new queries instead of sending them.
        /// </summary>
        private bool _contactsRequestInFlight;
        private string _contactWriteToken = string.Empty;
        /// <summary>
        /// One of idle, pending, success or error. CanStartContactWrite refuses a new write while
        /// one is pending.
        /// </summary>
        private string _contactWriteState = "idle";
        private string _contactWriteErrorCode = string.Empty;
        private string _chatMessagesPeerExtension = string.Empty;
        private string _contactsQuery = string.Empty;
        /// <summary>
        /// The latest different query asked for while a request was in flight. Only the newest is
        /// kept, and it is sent after the current response finishes.
        /// </summary>
        private string _queuedContactsQuery = string.Empty;
        private bool _hasQueuedContactsQuery;
        /// <summary>
        /// 1 or 0 for the last foreground value sent successfully, or -1 when nothing has been sent
        /// this session. The -1 makes the first poll after connecting send.
        /// </summary>
        private int _lastForegroundSent = -1;
        /// <summary>
        /// Written only in SetConnectionState under _stateGate. Marked volatile so IsConnected and
        /// ConnectionState can read without the lock.
        /// </summary>
        private volatile bool _connected;
        private volatile IpcConnectionState _connectionState = IpcConnectionState.Unavailable;

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<IncomingCallEventArgs> IncomingCallReceived;
        public event EventHandler<CallStateEventArgs> CallStateChanged;
        public event EventHandler<IpcNoticeEventArgs> Notice;
        public event EventHandler OutlookContactsRequested;

        public bool IsConnected
        {
            get { return _connected; }
        }

        /// <summary>
        /// A call counts as active only when its id is known. After MarkCallBusyWithoutKnownId this
        /// stays false although _callActive is true.
        /// </summary>
        public bool HasActiveCall
        {
            get
            {
                lock (_callGate)
                {
                    return _callActive && !string.IsNullOrWhiteSpace(_activeCallId);
                }
            }
        }

        public IpcConnectionState ConnectionState
        {
            get { return _connectionState; }
        }

        public long PresenceRevision
        {
            get
            {
                lock (_presenceGate)
                {
                    return _presenceRevision;
                }
            }
        }

        public long DataRevision
        {
            get
            {
                lock (_dataGate)
                {
                    return _dataRevision;
                }
            }
        }

        public long SessionRevision
        {
            get
            {
                lock (_dataGate)
                {
                    return _sessionRevision;
                }
            }
        }

        public bool CapabilitiesLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _capabilitiesLoaded;
                }
            }
        }

        public bool CallHistoryLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _callHistoryLoaded;
                }
            }
        }

        public bool ChatConversationsLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _chatConversationsLoaded;
                }
            }
        }

        public bool ChatMessagesLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _chatMessagesLoaded;
                }
            }
        }

        public bool ContactsLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsLoaded;
                }
            }
        }

        /// <summary>
        /// Reports the in-flight flag, which also covers a queued follow-up query started after a
        /// response.
        /// </summary>
        public bool ContactsLoading
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsRequestInFlight;
                }
            }
        }

        public int ContactsTotal
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsTotal;
                }
            }
        }

        public bool ContactsTruncated
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsTruncated;
                }
            }
        }

        public bool ContactsMetaLoaded
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsMetaLoaded;
                }
            }
        }

        public bool ContactsMetaLoading
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsMetaLoading;
                }
            }
        }

        public int ContactNotesMaxLength
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactNotesMaxLength;
                }
            }
        }

        public string ContactWriteToken
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactWriteToken;
                }
            }
        }

        public string ContactWriteState
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactWriteState;
                }
            }
        }

        public string ContactWriteErrorCode
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactWriteErrorCode;
                }
            }
        }

        public string ChatMessagesPeerExtension
        {
            get
            {
                lock (_dataGate)
                {
                    return _chatMessagesPeerExtension;
                }
            }
        }

        public string ContactsQuery
        {
            get
            {
                lock (_dataGate)
                {
                    return _contactsQuery;
                }
            }
        }

        /// <summary>
        /// Flattens the presence map into public entries, copied under the lock. The order follows
        /// dictionary enumeration and is not sorted.
        /// </summary>
        public IList<PresenceSnapshotEntry> GetPresenceSnapshot()
        {
            lock (_presenceGate)
            {
                var result = new List<PresenceSnapshotEntry>(_presence.Count);
                foreach (var entry in _presence)
                {
                    result.Add(new PresenceSnapshotEntry(entry.Key, entry.Value.Extension, entry.Value.DisplayName, entry.Value.Status));
                }

                return result;
            }
        }

        /// <summary>
        /// Sorted ordinally, so callers get a stable order from the unordered set.
        /// </summary>
        public IList<string> GetCapabilitiesSnapshot()
        {
            lock (_dataGate)
            {
                var result = new List<string>(_capabilities);
                result.Sort(StringComparer.Ordinal);
                return result;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so later replacements or in-place updates do not
        /// appear in the returned list. The other list snapshots below work the same way.
        /// </summary>
        public IList<CallHistorySnapshotEntry> GetCallHistorySnapshot()
        {
            lock (_dataGate)
            {
                return new List<CallHistorySnapshotEntry>(_callHistory);
            }
        }

        public IList<ChatConversationSnapshotEntry> GetChatConversationsSnapshot()
        {
            lock (_dataGate)
            {
                return new List<ChatConversationSnapshotEntry>(_chatConversations);
            }
        }

        public IList<ChatMessageSnapshotEntry> GetChatMessagesSnapshot()
        {
            lock (_dataGate)
            {
                return new List<ChatMessageSnapshotEntry>(_chatMessages);
            }
        }

        public IList<ContactSnapshotEntry> GetContactsSnapshot()
        {
            lock (_dataGate)
            {
                return new List<ContactSnapshotEntry>(_contacts);
            }
        }

        public IList<ContactOptionSnapshotEntry> GetContactSalutationsSnapshot()
        {
            lock (_dataGate)
            {
                return new List<ContactOptionSnapshotEntry>(_contactSalutations);
            }
        }

        public IList<ContactOptionSnapshotEntry> GetContactNumberTypesSnapshot()
        {
            lock (_dataGate)
            {
                return new List<ContactOptionSnapshotEntry>(_contactNumberTypes);
            }
        }

        /// <summary>
        /// False until the current session's helloAck has loaded capabilities. Blank names are
        /// never found.
        /// </summary>
        public bool HasCapability(string capability)
        {
            lock (_dataGate)
            {
                return _capabilitiesLoaded && !string.IsNullOrWhiteSpace(capability) && _capabilities.Contains(capability);
            }
        }

        /// <summary>
        /// Starts the connection loop and the foreground loop once; a second call while running
        /// returns at once. If the platform lacks ClientWebSocket support, the state stays
        /// Unavailable and nothing starts.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_cancellation != null)
                {
                    return;
                }

                if (!IsClientWebSocketPlatformSupported())
                {
                    SetConnectionState(IpcConnectionState.Unavailable);
                    AsyncLog.Warn("ClientWebSocket wird erst ab Windows 8/Windows Server 2012 unterstützt; IPC bleibt deaktiviert.");
                    return;
                }

                // Both loops share one token, so Dispose stops them together.
                var cancellation = new CancellationTokenSource();
                _cancellation = cancellation;
                Task.Run(() => RunConnectionLoopSafeAsync(cancellation.Token));
                Task.Run(() => RunForegroundLoopSafeAsync(cancellation.Token));
            }
            catch (Exception error)
            {
                AsyncLog.Error("IPC-Hintergrundverbindung konnte nicht gestartet werden.", error);
                SetConnectionState(IpcConnectionState.Unavailable);
                // Dispose cancels anything started before the failure and leaves the state
                // Unavailable.
                Dispose();
            }
        }

        /// <summary>
        /// Picks a path by connection state. Unavailable and Starting return at once. When not
        /// connected but the endpoint configuration loads, the number goes to the desktop app's URI
        /// scheme, which only prefills it. When connected, a dial command is queued;
        /// AutomaticDialQueued means only that it was queued, not that the peer accepted it.
        /// </summary>
        public DialSubmissionResult Dial(string number)
        {
            if (ConnectionState == IpcConnectionState.Unavailable)
            {
                return DialSubmissionResult.IntegrationUnavailable;
            }

            if (ConnectionState == IpcConnectionState.Starting)
            {
                return DialSubmissionResult.Initializing;
            }

            if (!IsConnected)
            {
                EndpointConfig endpoint;
                string reason;
                // A failing configuration load means no desktop endpoint is set up, so the state
                // drops to Unavailable.
                if (!EndpointConfig.TryLoad(out endpoint, out reason))
                {
                    SetConnectionState(IpcConnectionState.Unavailable);
                    return DialSubmissionResult.IntegrationUnavailable;
                }

                return LaunchProtocolPrefill(number) ? DialSubmissionResult.ProtocolPrefilled : DialSubmissionResult.ProtocolLaunchFailed;
            }

            var payload = new Dictionary<string, object>
            {
                { "number", number },
                { "source", "outlook" }
            };
            StartCommand(new CommandRequest("dial", payload, null));
            return DialSubmissionResult.AutomaticDialQueued;
        }

        /// <summary>
        /// Needs a known active call id. The id goes into the CommandRequest so that a
        /// CALL_NOT_FOUND reply can clear exactly that call.
        /// </summary>
        public bool Hangup()
        {
            string callId;
            lock (_callGate)
            {
                if (!_callActive || string.IsNullOrWhiteSpace(_activeCallId))
                {
                    return false;
                }

                callId = _activeCallId;
            }

            var payload = new Dictionary<string, object> { { "callId", callId } };
            StartCommand(new CommandRequest("hangup", payload, callId));
            return true;
        }

        public bool AnswerCall(string callId)
        {
            return StartCallCommand("answerCall", callId);
        }

        public bool RejectCall(string callId)
        {
            return StartCallCommand("rejectCall", callId);
        }

        /// <summary>
        /// Mute is not gated on a capability, unlike hold and DTMF.
        /// </summary>
        public bool SetMute(bool muted)
        {
            if (!IsConnected || !HasActiveCall)
            {
                return false;
            }

            var payload = new Dictionary<string, object> { { "muted", muted } };
            StartCommand(new CommandRequest("setMute", payload, null));
            return true;
        }

        public bool SetHold(bool held)
        {
            if (!IsConnected || !HasActiveCall || !HasCapability("setHold"))
            {
                return false;
            }

            var payload = new Dictionary<string, object> { { "held", held } };
            StartCommand(new CommandRequest("setHold", payload, null));
            return true;
        }

        /// <summary>
        /// Accepts exactly one character from 0-9, * or #. For example, "5" is sent, while "12" and
        /// "A" return false without sending.
        /// </summary>
        public bool SendDtmf(string digit)
        {
            if (!IsConnected || !HasActiveCall || !HasCapability("sendDtmf") || string.IsNullOrEmpty(digit) || digit.Length != 1 ||
                "0123456789*#".IndexOf(digit[0]) < 0)
            {
                return false;
            }

            var payload = new Dictionary<string, object> { { "digit", digit } };
            StartCommand(new CommandRequest("sendDtmf", payload, null));
            return true;
        }

        public bool FocusDesktopApp()
        {
            if (!IsConnected)
            {
                return false;
            }

            var payload = new Dictionary<string, object>();
            StartCommand(new CommandRequest("focusApp", payload, null));
            return true;
        }

        /// <summary>
        /// Answer and reject go out only for the call id currently tracked as active, compared
        /// ordinally after trimming. Any other id returns false.
        /// </summary>
        private bool StartCallCommand(string type, string callId)
        {
            callId = (callId ?? string.Empty).Trim();
            lock (_callGate)
            {
                if (!_callActive || string.IsNullOrWhiteSpace(_activeCallId) || !string.Equals(_activeCallId, callId, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            var payload = new Dictionary<string, object> { { "callId", callId } };
            StartCommand(new CommandRequest(type, payload, callId));
            return true;
        }

        /// <summary>
        /// Clears the loaded flag before sending, so callers see loading until HandleCallHistory or
        /// MarkDataCommandFailed sets it again.
        /// </summary>
        public bool RequestCallHistory()
        {
            if (!IsConnected || !HasCapability("callHistory"))
            {
                return false;
            }

            lock (_dataGate)
            {
                _callHistoryLoaded = false;
                _dataRevision++;
            }

            var payload = new Dictionary<string, object>();
            StartCommand(new CommandRequest("requestCallHistory", payload, null));
            return true;
        }

        public bool RequestChatConversations()
        {
            if (!IsConnected || !HasCapability("chat"))
            {
                return false;
            }

            lock (_dataGate)
            {
                _chatConversationsLoaded = false;
                _dataRevision++;
            }

            var payload = new Dictionary<string, object>();
            StartCommand(new CommandRequest("requestChatConversations", payload, null));
            return true;
        }

        /// <summary>
        /// Switches the open conversation at once and empties its messages. From here on,
        /// chatMessage pushes for the previous peer are ignored.
        /// </summary>
        public bool OpenChat(string peerExtension)
        {
            peerExtension = (peerExtension ?? string.Empty).Trim();
            if (!IsConnected || !HasCapability("chat") || !IsValidExtension(peerExtension))
            {
                return false;
            }

            lock (_dataGate)
            {
                _chatMessagesPeerExtension = peerExtension;
                _chatMessages = new List<ChatMessageSnapshotEntry>();
                _chatMessagesLoaded = false;
                _dataRevision++;
            }

            var payload = new Dictionary<string, object> { { "peerExtension", peerExtension } };
            StartCommand(new CommandRequest("openChat", payload, null));
            return true;
        }

        /// <summary>
        /// The trimmed body must be 1 to 4000 characters and the peer a digit-only extension. The
        /// local message list is not changed here; it changes only when chatMessage or chatMessages
        /// arrives.
        /// </summary>
        public bool SendChat(string peerExtension, string body)
        {
            peerExtension = (peerExtension ?? string.Empty).Trim();
            body = (body ?? string.Empty).Trim();
            if (!IsConnected || !HasCapability("chat") || !IsValidExtension(peerExtension) || body.Length == 0 || body.Length > 4000)
            {
                return false;
            }

            var payload = new Dictionary<string, object>
            {
                { "peerExtension", peerExtension },
                { "body", body }
            };
            StartCommand(new CommandRequest("sendChat", payload, null));
            return true;
        }

        /// <summary>
        /// After trimming, a query of length 0 or 2 to 256 is allowed; a single character is
        /// refused. While a request is in flight, a different query is queued and true returned,
        /// and repeating the current query drops any queued one. Otherwise the list is cleared and
        /// a new request sent.
        /// </summary>
        public bool RequestContacts(string query)
        {
            query = (query ?? string.Empty).Trim();
            if (!IsConnected || !HasCapability("contacts") || query.Length == 1 || query.Length > 256)
            {
                return false;
            }

            lock (_dataGate)
            {
                if (_contactsRequestInFlight)
                {
                    if (!string.Equals(_contactsQuery, query, StringComparison.Ordinal))
                    {
                        _queuedContactsQuery = query;
                        _hasQueuedContactsQuery = true;
                    }
                    else
                    {
                        _hasQueuedContactsQuery = false;
                    }
                    return true;
                }

                _contactsRequestInFlight = true;
                _contactsQuery = query;
                _contacts = new List<ContactSnapshotEntry>();
                _contactsTotal = 0;
                _contactsTruncated = false;
                _contactsLoaded = false;
                ResetContactChunks();
                _dataRevision++;
            }

            StartContactsCommand(query);
            return true;
        }

        private void StartContactsCommand(string query)
        {
            var payload = new Dictionary<string, object> { { "query", query } };
            StartCommand(new CommandRequest("requestContacts", payload, null));
        }

        /// <summary>
        /// Callers must hold _dataGate; every call site does.
        /// </summary>
        private void ResetContactChunks()
        {
            _contactChunks.Clear();
            _contactChunkTotal = 0;
            _contactChunkListTotal = 0;
            _contactChunkTruncated = false;
        }

        /// <summary>
        /// Sent only when metadata is neither loaded nor already loading. MarkDataCommandFailed
        /// clears both flags, so a later call tries again.
        /// </summary>
        public bool RequestContactsMeta()
        {
            if (!IsConnected || !HasCapability("contactsWrite"))
            {
                return false;
            }

            lock (_dataGate)
            {
                if (_contactsMetaLoaded || _contactsMetaLoading)
                {
                    return true;
                }

                _contactsMetaLoading = true;
                _dataRevision++;
            }

            var payload = new Dictionary<string, object>();
            StartCommand(new CommandRequest("requestContactsMeta", payload, null));
            return true;
        }

        /// <summary>
        /// Copies the items, captures the current socket and sends in the background; true means
        /// only that the publication was started. Because the send targets the captured socket, it
        /// fails and is logged after a reconnect instead of reaching the new session.
        /// </summary>
        public bool PublishOutlookContacts(IList<OutlookContactSnapshotEntry> items, bool truncated)
        {
            if (!IsConnected || !HasCapability("outlookContacts") || items == null)
            {
                return false;
            }

            CancellationTokenSource cancellation = _cancellation;
            ClientWebSocket socket;
            lock (_socketGate)
            {
                socket = _socket;
            }

            if (socket == null || socket.State != WebSocketState.Open || cancellation == null)
            {
                return false;
            }

            var snapshot = new List<OutlookContactSnapshotEntry>(items);
            Task.Run(() => PublishOutlookContactsSafeAsync(socket, snapshot, truncated, cancellation.Token));
            return true;
        }

        public bool CreateContact(ContactInput contact, string requestToken)
        {
            return StartContactWrite("createContact", 0, contact, requestToken);
        }

        public bool UpdateContact(long id, ContactInput contact, string requestToken)
        {
            return StartContactWrite("updateContact", id, contact, requestToken);
        }

        /// <summary>
        /// Ids must lie between 0 and MaximumJavaScriptInteger. The write is marked pending before
        /// the command is queued, so the pending state shows at once.
        /// </summary>
        public bool DeleteContact(long id, string requestToken)
        {
            if (!CanStartContactWrite(requestToken) ||
                id < 0 || id > MaximumJavaScriptInteger)
            {
                return false;
            }

            var payload = new Dictionary<string, object> { { "id", id } };
            MarkContactWritePending(requestToken);
            StartCommand(new CommandRequest("deleteContact", payload, null, requestToken));
            return true;
        }

        /// <summary>
        /// Invalid input sends nothing. The write is marked pending and at once completed with
        /// INVALID_CONTACT, and the method still returns true, so the outcome arrives through
        /// ContactWriteState like a peer error would.
        /// </summary>
        private bool StartContactWrite(string type, long id, ContactInput contact, string requestToken)
        {
            if (!CanStartContactWrite(requestToken))
            {
                return false;
            }

            if (!IsValidContactInput(contact) || (type == "updateContact" && (id < 0 || id > MaximumJavaScriptInteger)))
            {
                MarkContactWritePending(requestToken);
                CompleteContactWrite(requestToken, "INVALID_CONTACT");
                return true;
            }

            var payload = new Dictionary<string, object> { { "contact", CreateContactPayload(contact) } };
            if (type == "updateContact")
            {
                payload.Add("id", id);
            }

            MarkContactWritePending(requestToken);
            StartCommand(new CommandRequest(type, payload, null, requestToken));
            return true;
        }

        /// <summary>
        /// Needs a GUID token, loaded contact metadata and no write already pending. The token
        /// links the later ack or error to this write.
        /// </summary>
        private bool CanStartContactWrite(string requestToken)
        {
            Guid requestGuid;
            if (!IsConnected || !HasCapability("contactsWrite") || !Guid.TryParse(requestToken, out requestGuid))
            {
                return false;
            }

            lock (_dataGate)
            {
                return _contactsMetaLoaded && _contactWriteState != "pending";
            }
        }

        /// <summary>
        /// Checks the input against fixed field limits and the lists from contactsMeta. Every text
        /// field must be non-null. There must be 1 to 50 numbers of at most 64 characters each. At
        /// least one of first name, last name or company must contain a letter or digit.
        /// </summary>
        private bool IsValidContactInput(ContactInput contact)
        {
            if (contact == null ||
                !IsBounded(contact.Salutation, 64) ||
                !IsBounded(contact.FirstName, 128) ||
                !IsBounded(contact.LastName, 128) ||
                !IsBounded(contact.Company, 256) ||
                !IsBounded(contact.Email, 254) ||
                !IsBounded(contact.Street, 256) ||
                !IsBounded(contact.PostalCode, 20) ||
                !IsBounded(contact.City, 128) ||
                contact.Numbers == null || contact.Numbers.Count < 1 || contact.Numbers.Count > 50)
            {
                return false;
            }

            // HandleContactsMeta can replace the option lists and the notes limit, so they are
            // read under the lock. Notes must fit the smaller of 10000 and the announced limit,
            // and the salutation and every number type must be known option keys.
            lock (_dataGate)
            {
                if (!IsBounded(contact.Notes, Math.Min(10000, _contactNotesMaxLength)) ||
                    !_contactSalutations.Exists(item => string.Equals(item.Key, contact.Salutation, StringComparison.Ordinal)))
                {
                    return false;
                }

                var types = new HashSet<string>(_contactNumberTypes.ConvertAll(item => item.Key), StringComparer.Ordinal);
                foreach (ContactNumberInput number in contact.Numbers)
                {
                    if (number == null ||
                        !types.Contains(number.Type) ||
                        string.IsNullOrWhiteSpace(number.Number) ||
                        number.Number.Length > 64)
                    {
                        return false;
                    }
                }
            }

            if (!ContainsLetterOrDigit(contact.FirstName) &&
                !ContainsLetterOrDigit(contact.LastName) &&
                !ContainsLetterOrDigit(contact.Company))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(contact.Email))
            {
                int at = contact.Email.IndexOf('@');
                int dot = contact.Email.LastIndexOf('.');
                if (at <= 0 || dot <= at + 1 || dot >= contact.Email.Length - 1 || contact.Email.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the peer's field names and trims every text value except the salutation key. It
        /// relies on IsValidContactInput having run, because Trim is called on every field.
        /// </summary>
        private static IDictionary<string, object> CreateContactPayload(ContactInput contact)
        {
            var numbers = new List<IDictionary<string, object>>();
            foreach (ContactNumberInput number in contact.Numbers)
            {
                numbers.Add(new Dictionary<string, object>
                {
                    { "typ", number.Type },
                    { "nummer", number.Number.Trim() }
                });
            }

            return new Dictionary<string, object>
            {
                { "anrede", contact.Salutation },
                { "vorname", contact.FirstName.Trim() },
                { "nachname", contact.LastName.Trim() },
                { "firma", contact.Company.Trim() },
                { "email", contact.Email.Trim() },
                { "strasse", contact.Street.Trim() },
                { "plz", contact.PostalCode.Trim() },
                { "ort", contact.City.Trim() },
                { "notizen", contact.Notes.Trim() },
                { "numbers", numbers }
            };
        }

        /// <summary>
        /// Also clears _contactsQuery. This lets a failure of any outstanding contacts request
        /// reset the list (see MarkDataCommandFailed).
        /// </summary>
        private void MarkContactWritePending(string requestToken)
        {
            lock (_dataGate)
            {
                _contactWriteToken = requestToken;
                _contactWriteState = "pending";
                _contactWriteErrorCode = string.Empty;
                _contactsQuery = string.Empty;
                _dataRevision++;
            }
        }

        /// <summary>
        /// Ignores results for any token other than the latest pending write, so a late reply to an
        /// earlier write cannot overwrite the current state. A null or blank errorCode means
        /// success.
        /// </summary>
        private void CompleteContactWrite(string requestToken, string errorCode)
        {
            if (string.IsNullOrWhiteSpace(requestToken))
            {
                return;
            }

            lock (_dataGate)
            {
                if (!string.Equals(_contactWriteToken, requestToken, StringComparison.Ordinal))
                {
                    return;
                }

                _contactWriteState = string.IsNullOrWhiteSpace(errorCode) ? "success" : "error";
                _contactWriteErrorCode = errorCode ?? string.Empty;
                _dataRevision++;
            }
        }

        /// <summary>
        /// Cancels both loops and all queued commands, aborts the socket, completes waiting
        /// commands with a transport failure, force-clears the call and ends in Unavailable.
        /// Clearing _cancellation lets a later Start run again.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource cancellation = _cancellation;
            _cancellation = null;

            if (cancellation != null)
            {
                try { cancellation.Cancel(); } catch { }
            }

            AbortCurrentSocket();
            CompletePendingResponses(CommandResponse.TransportFailure());
            ClearCallState(null, true);
            SetConnectionState(IpcConnectionState.Unavailable);
        }

        /// <summary>
        /// The token is captured now. A command queued before Start runs without cancellation and
        /// waits in WaitUntilReadyAsync for a connection.
        /// </summary>
        private void StartCommand(CommandRequest request)
        {
            CancellationToken token = _cancellation == null ? CancellationToken.None : _cancellation.Token;
            Task.Run(() => ExecuteCommandSafeAsync(request, token));
        }

        /// <summary>
        /// Catches everything, so no command task faults unobserved. Cancellation is only logged.
        /// Other errors reset the related loading state, fail a pending contact write with
        /// INTERNAL_ERROR and raise a notice.
        /// </summary>
        private async Task ExecuteCommandSafeAsync(CommandRequest request, CancellationToken token)
        {
            try
            {
                await ExecuteCommandAsync(request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                AsyncLog.Info("IPC-Befehl wurde wegen des Outlook-Endes abgebrochen.");
            }
            catch (Exception error)
            {
                MarkDataCommandFailed(request);
                CompleteContactWrite(request == null ? null : request.ContactWriteToken, "INTERNAL_ERROR");
                AsyncLog.Error("IPC-Befehl ist unerwartet fehlgeschlagen.", error);
                RaiseNotice("Der BRALEVEX-Befehl konnte nicht ausgeführt werden. Details stehen im Add-in-Protokoll.", true);
            }
        }

        /// <summary>
        /// Builds all chunk messages first, then sends them in order under the publication gate. A
        /// failure at any chunk stops the rest and is only logged. entered guards Release, so a
        /// cancelled wait does not release a slot it never took.
        /// </summary>
        private async Task PublishOutlookContactsSafeAsync(
            ClientWebSocket socket, IList<OutlookContactSnapshotEntry> items, bool truncated, CancellationToken token)
        {
            bool entered = false;
            try
            {
                await _outlookContactsPublishGate.WaitAsync(token).ConfigureAwait(false);
                entered = true;
                IList<string> messages = CreateOutlookContactsMessages(items, truncated);
                foreach (var message in messages)
                {
                    await SendOnSocketAsync(socket, message, token).ConfigureAwait(false);
                }

                AsyncLog.Info("Outlook-Kontaktübertragung wurde abgeschlossen.");
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                AsyncLog.Warn("Outlook-Kontakte konnten nicht übertragen werden.");
            }
            finally
            {
                if (entered)
                {
                    _outlookContactsPublishGate.Release();
                }
            }
        }

        /// <summary>
        /// Retries until an outcome is final. Each round waits for a confirmed session, registers a
        /// response slot, sends, and waits up to CommandResponseTimeout. Send failures and
        /// transport failures keep the same command id and back off; NOT_READY and CALL_IN_PROGRESS
        /// get a fresh id.
        /// </summary>
        private async Task ExecuteCommandAsync(CommandRequest request, CancellationToken token)
        {
            string commandId = Guid.NewGuid().ToString("D");
            int retryIndex = 0;

            while (!token.IsCancellationRequested)
            {
                await WaitUntilReadyAsync(token).ConfigureAwait(false);
                // Captured before sending, so a CALL_IN_PROGRESS reply can tell whether call
                // events have arrived since.
                long callRevision = GetCallEventRevision();
                var responseSignal = new TaskCompletionSource<CommandResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registered before the send, so a reply that arrives before the await below still
                // finds its slot.
                lock (_responseGate)
                {
                    _pendingResponses[commandId] = responseSignal;
                }

                try
                {
                    await SendAsync(CreateMessage(commandId, request.Type, request.Payload), token).ConfigureAwait(false);
                }
                catch
                {
                    RemovePendingResponse(commandId, responseSignal);
                    // A failed send leaves the socket unusable. Aborting it ends the receive loop,
                    // and the connection loop then reconnects.
                    AbortCurrentSocket();
                    // retryIndex grows with each failed round: 0 waits 500 ms, 1 waits 1 s, and 4
                    // or more waits 10 s.
                    await DelayAsync(Backoff[Math.Min(retryIndex++, Backoff.Length - 1)], token).ConfigureAwait(false);
                    continue;
                }

                // The delay also ends on cancellation. The check below turns that back into an
                // exception instead of a timeout notice.
                Task winner = await Task.WhenAny(responseSignal.Task, Task.Delay(CommandResponseTimeout, token)).ConfigureAwait(false);
                if (winner != responseSignal.Task)
                {
                    token.ThrowIfCancellationRequested();
                    RemovePendingResponse(commandId, responseSignal);
                    AsyncLog.Warn("IPC-Befehl " + request.Type + " blieb " + (int)CommandResponseTimeout.TotalSeconds + " s ohne Antwort.");
                    // A timeout is final. The command is not resent, loading flags are released,
                    // and a pending contact write ends as INTERNAL_ERROR.
                    MarkDataCommandFailed(request);
                    CompleteContactWrite(request.ContactWriteToken, "INTERNAL_ERROR");
                    RaiseNotice("BRALEVEX hat auf einen Befehl nicht geantwortet. Bitte erneut versuchen.", true);
                    return;
                }

                CommandResponse response = await responseSignal.Task.ConfigureAwait(false);
                RemovePendingResponse(commandId, responseSignal);
                // Transport failures come from CompletePendingResponses when the socket closed.
                // The command waits out a backoff, then waits for the next session and resends.
                if (response.IsTransportFailure)
                {
                    await DelayAsync(Backoff[Math.Min(retryIndex++, Backoff.Length - 1)], token).ConfigureAwait(false);
                    continue;
                }

                if (response.IsAcknowledgement)
                {
                    CompleteContactWrite(request.ContactWriteToken, null);
                    AsyncLog.Info("IPC-Befehl " + request.Type + " wurde von BRALEVEX bestätigt.");
                    return;
                }

                // NOT_READY: back off, then resend under a new id.
                if (response.ErrorCode == "NOT_READY")
                {
                    commandId = Guid.NewGuid().ToString("D");
                    await DelayAsync(Backoff[Math.Min(retryIndex++, Backoff.Length - 1)], token).ConfigureAwait(false);
                    continue;
                }

                // A dial refused because of a call. If a call ended after the dial was sent, retry
                // at once. Otherwise mark the line busy even without an id, wait for a call end or
                // a disconnect, and redial with the backoff reset.
                if (response.ErrorCode == "CALL_IN_PROGRESS" && request.Type == "dial")
                {
                    if (CallBecameIdleSince(callRevision))
                    {
                        commandId = Guid.NewGuid().ToString("D");
                        retryIndex = 0;
                        continue;
                    }

                    MarkCallBusyWithoutKnownId();
                    await WaitForCallEndAsync(token).ConfigureAwait(false);
                    commandId = Guid.NewGuid().ToString("D");
                    retryIndex = 0;
                    continue;
                }

                // The peer no longer knows this call. Local state is cleared for that id, and an
                // ended state is raised for it as if the peer had reported one.
                if (response.ErrorCode == "CALL_NOT_FOUND" && (request.Type == "hangup" || request.Type == "answerCall" || request.Type == "rejectCall"))
                {
                    ClearCallState(request.CallId, false);
                    RaiseCallState(new CallStateEventArgs(request.CallId, "ended", string.Empty, string.Empty));
                    RaiseNotice("Der Anruf war bereits beendet; der lokale Anrufzustand wurde aktualisiert.", false);
                    return;
                }

                // Any other error is final. A blank code becomes INTERNAL_ERROR for the contact
                // write.
                MarkDataCommandFailed(request);
                CompleteContactWrite(request.ContactWriteToken, string.IsNullOrWhiteSpace(response.ErrorCode) ? "INTERNAL_ERROR" : response.ErrorCode);
                RaiseNotice(UserMessageForError(response.ErrorCode), true);
                return;
            }
        }

        /// <summary>
        /// An unexpected exception stops reconnecting for good. The state goes to Unavailable, and
        /// only Dispose followed by Start brings the loop back.
        /// </summary>
        private async Task RunConnectionLoopSafeAsync(CancellationToken token)
        {
            try
            {
                await ConnectionLoopAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                AsyncLog.Error("IPC-Hintergrundverbindung wurde unerwartet beendet.", error);
                SetConnectionState(IpcConnectionState.Unavailable);
                AbortCurrentSocket();
            }
        }

        /// <summary>
        /// Each round is one connection attempt. It loads the endpoint configuration, connects
        /// within 2 s, publishes the socket and hello id, resets session data, starts receiving,
        /// sends hello and waits up to 5 s for a matching helloAck, then stays in the receive loop
        /// until the socket closes. The finally block releases the socket, fails pending commands
        /// and clears the call, and a backoff based on consecutive failures comes before the next
        /// round.
        /// </summary>
        private async Task ConnectionLoopAsync(CancellationToken token)
        {
            int failures = 0;
            while (!token.IsCancellationRequested)
            {
                ClientWebSocket socket = null;
                try
                {
                    EndpointConfig endpoint;
                    string configurationError;
                    if (!EndpointConfig.TryLoad(out endpoint, out configurationError))
                    {
                        SetConnectionState(IpcConnectionState.Unavailable);
                        // Logs on the 1st failure and then on every 30th (30, 60, …), so a lasting
                        // configuration problem does not flood the log.
                        if (++failures == 1 || failures % 30 == 0)
                        {
                            AsyncLog.Warn(configurationError);
                        }
                        await DelayConnectionRetryAsync(failures, token).ConfigureAwait(false);
                        continue;
                    }

                    SetConnectionState(IpcConnectionState.Connecting);
                    socket = new ClientWebSocket();
                    // No proxy, so the local endpoint is reached directly.
                    socket.Options.Proxy = null;
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + endpoint.Token);
                    socket.Options.SetRequestHeader("X-BRALEVEX-Client", "outlook-addin/0.1");

                    // The linked source adds a 2 s connect timeout. When it fires,
                    // OperationCanceledException surfaces while the outer token is still live, and
                    // the catch below counts it as a failure.
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(2));
                        await socket.ConnectAsync(endpoint.WebSocketUri, timeout.Token).ConfigureAwait(false);
                    }

                    string helloId = Guid.NewGuid().ToString("D");
                    var helloSignal = NewSignal();
                    // The socket and hello id are published before anything is received, so
                    // HandleHelloAck can match the reply.
                    lock (_socketGate)
                    {
                        _socket = socket;
                        _expectedHelloId = helloId;
                        _helloAckSignal = helloSignal;
                    }
                    // Session data is wiped before the receive loop starts, so the reset cannot
                    // erase anything the new session delivers.
                    ResetSessionState();

                    // Receiving starts before the hello is sent; otherwise the helloAck could
                    // arrive with nobody reading.
                    Task receiveTask = ReceiveLoopAsync(socket, token);
                    var hello = new Dictionary<string, object>
                    {
                        { "client", "outlook-addin" },
                        { "clientVersion", "1.11.2" },
                        { "protocolVersion", ProtocolVersion },
                        { "capabilities", new[] { "outlookContacts" } }
                    };
                    await SendOnSocketAsync(socket, CreateMessage(helloId, "hello", hello), token).ConfigureAwait(false);

                    // Three-way race between a valid helloAck, the receive loop ending (close or
                    // bad frame), and a 5 s timeout. Only a won hello signal counts as accepted.
                    Task winner = await Task.WhenAny(helloSignal.Task, receiveTask, Task.Delay(TimeSpan.FromSeconds(5), token)).ConfigureAwait(false);
                    bool accepted = winner == helloSignal.Task && await helloSignal.Task.ConfigureAwait(false);
                    if (!accepted)
                    {
                        throw new InvalidOperationException("BRALEVEX hat den IPC-Handshake nicht bestätigt.");
                    }

                    // A confirmed handshake resets the failure count, so the reconnect after this
                    // session ends starts at 500 ms.
                    failures = 0;
                    AsyncLog.Info("Lokale BRALEVEX-Schnittstelle verbunden und bestätigt.");
                    // Stays here while the session lasts. The receive loop returning or throwing
                    // ends the session.
                    await receiveTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    failures++;
                }
                catch (Exception error)
                {
                    if (++failures == 1 || failures % 30 == 0)
                    {
                        AsyncLog.Warn("Verbindung zur lokalen BRALEVEX-Schnittstelle fehlgeschlagen: " + error.Message);
                    }
                }
                finally
                {
                    // ClearSocket clears the shared fields only if they still point at this
                    // socket.
                    ClearSocket(socket);
                    if (socket != null)
                    {
                        socket.Dispose();
                    }

                    // Waiting commands get a transport failure and retry on the next session. The
                    // call is force-cleared because its state can no longer be followed.
                    CompletePendingResponses(CommandResponse.TransportFailure());
                    ClearCallState(null, true);
                }

                await DelayConnectionRetryAsync(failures, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reassembles fragmented text frames in a MemoryStream and decodes each complete message
        /// with a strict UTF-8 decoder. That decoder throws on invalid bytes, which ends the
        /// session. A close frame returns normally; a binary frame or a message over 64 KiB throws.
        /// </summary>
        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            var utf8 = new UTF8Encoding(false, true);
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                using (var bytes = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }

                        if (result.MessageType != WebSocketMessageType.Text)
                        {
                            throw new InvalidDataException("Die IPC-Schnittstelle hat eine Binärnachricht gesendet.");
                        }

                        // Checked before writing, so the stream never holds more than
                        // MaximumMessageBytes. For example, 61440 buffered bytes plus an 8192-byte
                        // fragment make 69632, which is over 65536 and throws.
                        if (bytes.Length + result.Count > MaximumMessageBytes)
                        {
                            throw new InvalidDataException("Die IPC-Nachricht überschreitet 64 KiB.");
                        }

                        bytes.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    HandleMessage(utf8.GetString(bytes.ToArray()));
                }
            }
        }

        /// <summary>
        /// Parses with JavaScriptSerializer, validates the envelope and dispatches by type. An
        /// exception from parsing or a handler is logged by type name only and the message dropped,
        /// so one bad message does not end the session.
        /// </summary>
        private void HandleMessage(string json)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                var message = serializer.Deserialize<Dictionary<string, object>>(json);
                string type, id;
                DateTime timestamp;
                IDictionary<string, object> payload;
                if (!TryReadEnvelope(message, out type, out id, out timestamp, out payload))
                {
                    AsyncLog.Warn("Ungültige IPC-Nachricht wurde verworfen.");
                    return;
                }

                switch (type)
                {
                    case "helloAck":
                        HandleHelloAck(payload);
                        break;
                    case "ack":
                        HandleCommandResponse(payload, true);
                        break;
                    case "error":
                        HandleCommandResponse(payload, false);
                        break;
                    case "incomingCall":
                        HandleIncomingCall(timestamp, payload);
                        break;
                    case "callState":
                        HandleCallState(timestamp, payload);
                        break;
                    case "presence":
                        HandlePresence(payload);
                        break;
                    case "callHistory":
                        HandleCallHistory(payload);
                        break;
                    case "chatConversations":
                        HandleChatConversations(payload);
                        break;
                    case "chatMessages":
                        HandleChatMessages(payload);
                        break;
                    case "chatMessage":
                        HandleChatMessage(payload);
                        break;
                    case "contacts":
                        HandleContacts(payload);
                        break;
                    case "contactsMeta":
                        HandleContactsMeta(payload);
                        break;
                    case "requestOutlookContacts":
                        HandleOutlookContactsRequest(payload);
                        break;
                    default:
                        AsyncLog.Warn("Unbekannter IPC-Nachrichtentyp wurde verworfen.");
                        break;
                }
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Ungültige IPC-Nachricht verworfen (" + error.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Accepts only a reply that carries this protocol version, a non-blank serverVersion of up
        /// to 64 characters and a valid capabilities list, and that answers the current hello id.
        /// Anything else is dropped, and the handshake then times out.
        /// </summary>
        private void HandleHelloAck(IDictionary<string, object> payload)
        {
            string replyTo = GetString(payload, "replyTo");
            int protocolVersion;
            HashSet<string> capabilities;
            if (!TryGetInt(payload, "protocolVersion", out protocolVersion) ||
                protocolVersion != ProtocolVersion ||
                string.IsNullOrWhiteSpace(GetBoundedString(payload, "serverVersion", 64)) ||
                !TryGetCapabilities(payload, out capabilities))
            {
                return;
            }

            TaskCompletionSource<bool> signal;
            lock (_socketGate)
            {
                if (!string.Equals(replyTo, _expectedHelloId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                signal = _helloAckSignal;
            }

            // Capabilities are stored before the state turns Connected. Once IsConnected reads
            // true, HasCapability already answers for this session.
            lock (_dataGate)
            {
                _capabilities = capabilities;
                _capabilitiesLoaded = true;
                _dataRevision++;
            }

            SetConnectionState(IpcConnectionState.Connected);
            if (signal != null)
            {
                signal.TrySetResult(true);
            }
        }

        /// <summary>
        /// Only an empty payload object raises the event.
        /// </summary>
        private void HandleOutlookContactsRequest(IDictionary<string, object> payload)
        {
            if (payload == null || payload.Count != 0)
            {
                return;
            }

            RaiseOutlookContactsRequested();
        }

        /// <summary>
        /// Completes the command's slot and leaves removal to ExecuteCommandAsync; TrySetResult
        /// ignores a second reply to the same id. A reply with an unknown id, for example one
        /// arriving after a timeout, is dropped.
        /// </summary>
        private void HandleCommandResponse(IDictionary<string, object> payload, bool acknowledgement)
        {
            string replyTo = GetString(payload, "replyTo");
            if (string.IsNullOrWhiteSpace(replyTo))
            {
                return;
            }

            TaskCompletionSource<CommandResponse> signal;
            lock (_responseGate)
            {
                _pendingResponses.TryGetValue(replyTo, out signal);
            }

            if (signal == null)
            {
                return;
            }

            signal.TrySetResult(acknowledgement ? CommandResponse.Acknowledgement() : CommandResponse.Error(GetString(payload, "code")));
        }

        /// <summary>
        /// Needs a call id and a number within their bounds; a name longer than 256 characters
        /// becomes empty. The call becomes the active call before the event fires, so handlers can
        /// answer or reject it.
        /// </summary>
        private void HandleIncomingCall(DateTime timestamp, IDictionary<string, object> payload)
        {
            string callId = GetBoundedString(payload, "callId", 128);
            string number = GetBoundedString(payload, "number", 64);
            string name = GetBoundedString(payload, "name", 256) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(callId) || string.IsNullOrWhiteSpace(number) || IsOlderCallState(callId, timestamp))
            {
                return;
            }

            RememberCallTimestamp(callId, timestamp);
            SetActiveCall(callId);
            RaiseIncomingCall(new IncomingCallEventArgs(callId, number, name));
        }

        /// <summary>
        /// An event older than the newest one seen for the same call is dropped. ended or failed
        /// clears the call unless a different call is tracked; any other known state makes this
        /// call the active one.
        /// </summary>
        private void HandleCallState(DateTime timestamp, IDictionary<string, object> payload)
        {
            string callId = GetBoundedString(payload, "callId", 128);
            string state = GetString(payload, "state");
            string number = GetBoundedString(payload, "number", 64) ?? string.Empty;
            string name = GetBoundedString(payload, "name", 256) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(callId) || !IsKnownCallState(state) || IsOlderCallState(callId, timestamp))
            {
                return;
            }

            RememberCallTimestamp(callId, timestamp);
            if (state == "ended" || state == "failed")
            {
                ClearCallState(callId, false);
            }
            else
            {
                SetActiveCall(callId);
            }

            RaiseCallState(new CallStateEventArgs(callId, state, number, name));
        }

        /// <summary>
        /// Accepts only snapshot mode with a revision above the last accepted one. The revision is
        /// recorded before the list is parsed, so PresenceRevision also moves for a list that is
        /// then dropped. Entries need an id, an extension and a known status, and a repeated id
        /// keeps the last entry. A truncated snapshot leaves the previous map in place.
        /// </summary>
        private void HandlePresence(IDictionary<string, object> payload)
        {
            long revision;
            bool truncated;
            object items;
            if (GetString(payload, "mode") != "snapshot" || !TryGetLong(payload, "revision", out revision) ||
                !TryGetBoolean(payload, "truncated", out truncated) || !payload.TryGetValue("list", out items))
            {
                return;
            }

            lock (_presenceGate)
            {
                if (revision <= _presenceRevision)
                {
                    return;
                }

                _presenceRevision = revision;
            }

            var parsed = new Dictionary<string, PresenceEntry>(StringComparer.Ordinal);
            var list = items as IEnumerable;
            if (list == null || items is string)
            {
                return;
            }

            foreach (object item in list)
            {
                var values = item as IDictionary<string, object>;
                if (values == null)
                {
                    continue;
                }

                string identifier = GetBoundedString(values, "id", 128);
                string extension = GetBoundedString(values, "extension", 32);
                string name = GetBoundedString(values, "displayName", 256) ?? string.Empty;
                string status = GetString(values, "status");
                if (!string.IsNullOrWhiteSpace(identifier) && !string.IsNullOrWhiteSpace(extension) && IsKnownPresenceState(status))
                {
                    parsed[identifier] = new PresenceEntry(extension, name, status);
                }
            }

            if (truncated)
            {
                AsyncLog.Info("Gekürzter Präsenzsnapshot empfangen; vorhandene vollständige Liste bleibt erhalten.");
                return;
            }

            lock (_presenceGate)
            {
                _presence = parsed;
            }

            AsyncLog.Info("Vollständiger Präsenzsnapshot wurde ausgewertet.");
        }

        /// <summary>
        /// Items that fail to parse are skipped rather than failing the whole list. The sort
        /// compares the normalized strings from GetIsoTimestamp ordinally; because that format is
        /// fixed-width UTC, this puts the newest call first. The truncated flag is only logged.
        /// </summary>
        private void HandleCallHistory(IDictionary<string, object> payload)
        {
            IEnumerable items;
            bool truncated;
            if (!TryGetItems(payload, out items) || !TryGetBoolean(payload, "truncated", out truncated))
            {
                return;
            }

            var parsed = new List<CallHistorySnapshotEntry>();
            foreach (object item in items)
            {
                CallHistorySnapshotEntry entry = ParseCallHistoryItem(item as IDictionary<string, object>);
                if (entry != null)
                {
                    parsed.Add(entry);
                }
            }

            parsed.Sort((left, right) => string.CompareOrdinal(right.StartedAt, left.StartedAt));
            lock (_dataGate)
            {
                _callHistory = parsed;
                _callHistoryLoaded = true;
                _dataRevision++;
            }

            AsyncLog.Info("Anrufliste wurde ausgewertet" + (truncated ? " (gekürzt)." : "."));
        }

        /// <summary>
        /// Same pattern as call history, with the newest last message first. Entries need a
        /// digit-only peer extension.
        /// </summary>
        private void HandleChatConversations(IDictionary<string, object> payload)
        {
            IEnumerable items;
            if (!TryGetItems(payload, out items))
            {
                return;
            }

            var parsed = new List<ChatConversationSnapshotEntry>();
            foreach (object item in items)
            {
                ChatConversationSnapshotEntry entry = ParseChatConversation(item as IDictionary<string, object>);
                if (entry != null)
                {
                    parsed.Add(entry);
                }
            }

            parsed.Sort((left, right) => string.CompareOrdinal(right.LastAt, left.LastAt));
            lock (_dataGate)
            {
                _chatConversations = parsed;
                _chatConversationsLoaded = true;
                _dataRevision++;
            }

            AsyncLog.Info("Chat-Gesprächsliste wurde ausgewertet.");
        }

        /// <summary>
        /// A full history for one peer replaces the message list, oldest first, and sets the open
        /// peer to the one named in the message.
        /// </summary>
        private void HandleChatMessages(IDictionary<string, object> payload)
        {
            string peerExtension = GetBoundedString(payload, "peerExtension", 32);
            IEnumerable items;
            if (!IsValidExtension(peerExtension) || !TryGetItems(payload, out items))
            {
                return;
            }

            var parsed = new List<ChatMessageSnapshotEntry>();
            foreach (object item in items)
            {
                ChatMessageSnapshotEntry entry = ParseChatMessage(item as IDictionary<string, object>);
                if (entry != null)
                {
                    parsed.Add(entry);
                }
            }

            parsed.Sort((left, right) => string.CompareOrdinal(left.SentAt, right.SentAt));
            lock (_dataGate)
            {
                _chatMessagesPeerExtension = peerExtension;
                _chatMessages = parsed;
                _chatMessagesLoaded = true;
                _dataRevision++;
            }

            AsyncLog.Info("Chat-Verlauf wurde ausgewertet.");
        }

        /// <summary>
        /// Merges one pushed message into the open conversation only. A matching id is replaced and
        /// a new id appended, then the list is re-sorted oldest first. Messages for other peers are
        /// ignored, and only fixed text is logged, never the body.
        /// </summary>
        private void HandleChatMessage(IDictionary<string, object> payload)
        {
            string peerExtension = GetBoundedString(payload, "peerExtension", 32);
            object item;
            if (!IsValidExtension(peerExtension) || !payload.TryGetValue("item", out item))
            {
                return;
            }

            ChatMessageSnapshotEntry entry = ParseChatMessage(item as IDictionary<string, object>);
            if (entry == null)
            {
                return;
            }

            lock (_dataGate)
            {
                if (!string.Equals(_chatMessagesPeerExtension, peerExtension, StringComparison.Ordinal))
                {
                    return;
                }

                int existing = _chatMessages.FindIndex(value => string.Equals(value.Id, entry.Id, StringComparison.Ordinal));
                if (existing >= 0)
                {
                    _chatMessages[existing] = entry;
                }
                else
                {
                    _chatMessages.Add(entry);
                }

                _chatMessages.Sort((left, right) => string.CompareOrdinal(left.SentAt, right.SentAt));
                _chatMessagesLoaded = true;
                _dataRevision++;
            }

            AsyncLog.Info("Neue Chat-Nachricht wurde ohne Inhaltsprotokollierung verarbeitet.");
        }

        /// <summary>
        /// Collects a chunked contact list. Chunk 1 starts a new collection and fixes the chunk
        /// total, list total and truncation flag; a later chunk is dropped if either total differs
        /// or chunk 1 was never seen. Once as many distinct chunks as announced are held, they are
        /// joined in number order, capped at MaximumContactResults, sorted by SortLastName using
        /// the current culture and ignoring case, and published. With 3 announced chunks, the third
        /// distinct one triggers assembly; a repeated chunk 2 only overwrites and does not count
        /// twice.
        /// </summary>
        private void HandleContacts(IDictionary<string, object> payload)
        {
            IEnumerable items;
            bool truncated;
            int total;
            int chunkNumber;
            int chunkTotal;
            if (!TryGetItems(payload, out items) || !TryGetBoolean(payload, "truncated", out truncated) ||
                !TryGetInt(payload, "total", out total) || total < 0 || !TryGetChunk(payload, out chunkNumber, out chunkTotal))
            {
                return;
            }

            var parsed = new List<ContactSnapshotEntry>();
            foreach (object item in items)
            {
                ContactSnapshotEntry entry = ParseContact(item as IDictionary<string, object>);
                if (entry != null)
                {
                    parsed.Add(entry);
                }
            }

            string followUpQuery = null;
            bool contactsAvailable = false;
            lock (_dataGate)
            {
                if (chunkNumber == 1)
                {
                    ResetContactChunks();
                    _contactChunkTotal = chunkTotal;
                    _contactChunkListTotal = total;
                    _contactChunkTruncated = truncated;
                }
                else if (_contactChunkTotal != chunkTotal || _contactChunkListTotal != total || _contactChunks.Count == 0)
                {
                    return;
                }

                _contactChunks[chunkNumber] = parsed;
                _contactsTotal = total;
                _contactsTruncated = truncated;
                _contactsLoaded = false;
                // Any chunk marks the list as loading, including one that arrives without a
                // request.
                _contactsRequestInFlight = true;

                if (_contactChunks.Count == _contactChunkTotal)
                {
                    var assembled = new List<ContactSnapshotEntry>();
                    for (int expectedNumber = 1; expectedNumber <= _contactChunkTotal; expectedNumber++)
                    {
                        List<ContactSnapshotEntry> chunk;
                        if (!_contactChunks.TryGetValue(expectedNumber, out chunk))
                        {
                            return;
                        }

                        foreach (ContactSnapshotEntry contact in chunk)
                        {
                            if (assembled.Count >= MaximumContactResults)
                            {
                                break;
                            }

                            assembled.Add(contact);
                        }
                    }

                    assembled.Sort((left, right) => string.Compare(left.SortLastName, right.SortLastName, StringComparison.CurrentCultureIgnoreCase));
                    _contacts = assembled;
                    // Total reports the larger of the announced count and the assembled count.
                    // Truncated is also set when fewer contacts were assembled than announced; for
                    // example, 6000 announced and 5000 assembled.
                    _contactsTotal = Math.Max(_contactChunkListTotal, assembled.Count);
                    _contactsTruncated = _contactChunkTruncated || assembled.Count < _contactChunkListTotal;
                    _contactsLoaded = true;
                    _contactsRequestInFlight = false;
                    contactsAvailable = true;
                    ResetContactChunks();

                    // A query queued during this request starts now, with the list cleared again,
                    // unless it equals the query just answered.
                    if (_hasQueuedContactsQuery && !string.Equals(_queuedContactsQuery, _contactsQuery, StringComparison.Ordinal))
                    {
                        followUpQuery = _queuedContactsQuery;
                        _contactsRequestInFlight = true;
                        _contactsQuery = followUpQuery;
                        _contacts = new List<ContactSnapshotEntry>();
                        _contactsTotal = 0;
                        _contactsTruncated = false;
                        _contactsLoaded = false;
                    }

                    _queuedContactsQuery = string.Empty;
                    _hasQueuedContactsQuery = false;
                }

                _dataRevision++;
            }

            if (contactsAvailable)
            {
                AsyncLog.Info("Kontaktliste wurde vollständig ausgewertet" + (truncated ? " (gekürzt)." : "."));
            }

            if (!string.IsNullOrWhiteSpace(followUpQuery))
            {
                StartContactsCommand(followUpQuery);
            }
        }

        /// <summary>
        /// Both option lists must be valid and non-empty and the notes limit between 0 and 10000.
        /// Otherwise the message is ignored and the loading flag stays set.
        /// </summary>
        private void HandleContactsMeta(IDictionary<string, object> payload)
        {
            List<ContactOptionSnapshotEntry> salutations;
            List<ContactOptionSnapshotEntry> numberTypes;
            int notesMaxLength;
            if (!TryGetContactOptions(payload, "anrede", out salutations) ||
                !TryGetContactOptions(payload, "nummerTypen", out numberTypes) ||
                !TryGetInt(payload, "notizenMaxLen", out notesMaxLength) || notesMaxLength < 0 || notesMaxLength > 10000)
            {
                return;
            }

            lock (_dataGate)
            {
                _contactSalutations = salutations;
                _contactNumberTypes = numberTypes;
                _contactNotesMaxLength = notesMaxLength;
                _contactsMetaLoaded = true;
                _contactsMetaLoading = false;
                _dataRevision++;
            }

            AsyncLog.Info("Kontaktformular-Metadaten wurden verarbeitet.");
        }

        /// <summary>
        /// Returns null when the id, direction (in or out), state (answered, missed or rejected),
        /// start time, duration or group flag is missing or invalid. An optional text field over
        /// its bound becomes empty instead of rejecting the entry, and a negative duration becomes
        /// 0.
        /// </summary>
        private static CallHistorySnapshotEntry ParseCallHistoryItem(IDictionary<string, object> values)
        {
            string id = GetIdentifier(values, "id");
            string direction = GetString(values, "direction");
            string state = GetString(values, "state");
            string startedAt = GetIsoTimestamp(values, "startedAt", false);
            int duration;
            bool isGroupCall;
            if (string.IsNullOrWhiteSpace(id) ||
                (direction != "in" && direction != "out") ||
                (state != "answered" && state != "missed" && state != "rejected") ||
                startedAt == null ||
                !TryGetInt(values, "durationSeconds", out duration) || !TryGetBoolean(values, "isGroupCall", out isGroupCall))
            {
                return null;
            }

            return new CallHistorySnapshotEntry(
                id,
                direction,
                state,
                GetBoundedString(values, "number", 64) ?? string.Empty,
                GetBoundedString(values, "name", 256) ?? string.Empty,
                GetBoundedString(values, "extension", 32) ?? string.Empty,
                startedAt,
                Math.Max(0, duration),
                isGroupCall,
                GetBoundedString(values, "answeredByName", 256) ?? string.Empty);
        }

        /// <summary>
        /// Requires a peer id, a digit-only extension, a last time, the online flag and an unread
        /// count. A negative unread count becomes 0, and a last body over 4000 characters becomes
        /// empty.
        /// </summary>
        private static ChatConversationSnapshotEntry ParseChatConversation(IDictionary<string, object> values)
        {
            string peerId = GetIdentifier(values, "peerId");
            string extension = GetBoundedString(values, "peerExtension", 32);
            string lastAt = GetIsoTimestamp(values, "lastAt", false);
            bool online;
            int unread;
            if (string.IsNullOrWhiteSpace(peerId) || !IsValidExtension(extension) || lastAt == null ||
                !TryGetBoolean(values, "peerOnline", out online) || !TryGetInt(values, "unread", out unread))
            {
                return null;
            }

            return new ChatConversationSnapshotEntry(
                peerId,
                extension,
                GetBoundedString(values, "peerName", 256) ?? string.Empty,
                online,
                GetBoundedString(values, "lastBody", 4000) ?? string.Empty,
                lastAt,
                Math.Max(0, unread));
        }

        /// <summary>
        /// The body is required; a body over 4000 characters rejects the message. Delivery and read
        /// times are null when absent or unparseable.
        /// </summary>
        private static ChatMessageSnapshotEntry ParseChatMessage(IDictionary<string, object> values)
        {
            string id = GetIdentifier(values, "id");
            string body = GetBoundedString(values, "body", 4000);
            string sentAt = GetIsoTimestamp(values, "sentAt", false);
            string deliveredAt = GetIsoTimestamp(values, "deliveredAt", true);
            string readAt = GetIsoTimestamp(values, "readAt", true);
            bool fromMe;
            if (string.IsNullOrWhiteSpace(id) || body == null || sentAt == null ||
                !TryGetBoolean(values, "fromMe", out fromMe))
            {
                return null;
            }

            return new ChatMessageSnapshotEntry(id, fromMe, body, sentAt, deliveredAt, readAt);
        }


        /// <summary>
        /// Both number lists must be present, though they may be empty. letter must be a single '#'
        /// or 'A' to 'Z'; anything else, including a lowercase or longer value, falls back to '#'.
        /// </summary>
        private static ContactSnapshotEntry ParseContact(IDictionary<string, object> values)
        {
            string id = GetIdentifier(values, "id");
            List<ContactNumberSnapshotEntry> numbers, callableNumbers;
            if (string.IsNullOrWhiteSpace(id) ||
                !TryParseContactNumbers(values, "numbers", out numbers) ||
                !TryParseContactNumbers(values, "callableNumbers", out callableNumbers))
            {
                return null;
            }

            string letter = GetBoundedString(values, "letter", 1);
            if (string.IsNullOrWhiteSpace(letter) || (letter[0] != '#' && (letter[0] < 'A' || letter[0] > 'Z')))
            {
                letter = "#";
            }

            return new ContactSnapshotEntry(
                id,
                GetBoundedString(values, "name", 256) ?? string.Empty,
                GetBoundedString(values, "company", 256) ?? string.Empty,
                numbers,
                GetBoundedString(values, "initials", 16) ?? string.Empty,
                GetBoundedString(values, "sortLastName", 256) ?? string.Empty,
                GetBoundedString(values, "sortFirstName", 256) ?? string.Empty,
                GetBoundedString(values, "sortCompany", 256) ?? string.Empty,
                letter,
                callableNumbers,
                GetBoundedString(values, "anrede", 64) ?? string.Empty,
                GetBoundedString(values, "vorname", 128) ?? string.Empty,
                GetBoundedString(values, "nachname", 128) ?? string.Empty,
                GetBoundedString(values, "email", 254) ?? string.Empty,
                GetBoundedString(values, "strasse", 256) ?? string.Empty,
                GetBoundedString(values, "plz", 20) ?? string.Empty,
                GetBoundedString(values, "ort", 128) ?? string.Empty,
                GetBoundedString(values, "notizen", 10000) ?? string.Empty);
        }

        /// <summary>
        /// Fails only when the key is missing or its value is not a list. Within the list, entries
        /// without a usable number are skipped, and reading stops after 50 kept numbers.
        /// </summary>
        private static bool TryParseContactNumbers(IDictionary<string, object> values, string key, out List<ContactNumberSnapshotEntry> result)
        {
            result = new List<ContactNumberSnapshotEntry>();
            object raw;
            if (values == null || !values.TryGetValue(key, out raw) || raw is string)
            {
                return false;
            }

            var items = raw as IEnumerable;
            if (items == null)
            {
                return false;
            }

            foreach (object item in items)
            {
                if (result.Count >= 50)
                {
                    break;
                }

                var numberValues = item as IDictionary<string, object>;
                string number = GetBoundedString(numberValues, "number", 64);
                if (!string.IsNullOrWhiteSpace(number))
                {
                    result.Add(new ContactNumberSnapshotEntry(
                        GetBoundedString(numberValues, "typ", 64) ?? string.Empty,
                        GetBoundedString(numberValues, "label", 64) ?? string.Empty,
                        number));
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a failed data request into an empty but loaded result, so loading indicators stop.
        /// It ignores a failed openChat for a peer that is no longer open, and a failed contacts
        /// query that has since been replaced. Any other command type changes nothing.
        /// </summary>
        private void MarkDataCommandFailed(CommandRequest request)
        {
            if (request == null)
            {
                return;
            }

            string followUpQuery = null;
            lock (_dataGate)
            {
                switch (request.Type)
                {
                    case "requestCallHistory":
                        _callHistory = new List<CallHistorySnapshotEntry>();
                        _callHistoryLoaded = true;
                        break;
                    case "requestChatConversations":
                        _chatConversations = new List<ChatConversationSnapshotEntry>();
                        _chatConversationsLoaded = true;
                        break;
                    case "openChat":
                        if (!string.Equals(_chatMessagesPeerExtension, GetString(request.Payload, "peerExtension"), StringComparison.Ordinal))
                        {
                            return;
                        }

                        _chatMessages = new List<ChatMessageSnapshotEntry>();
                        _chatMessagesLoaded = true;
                        break;
                    case "requestContacts":
                        // Applies only when no query is recorded or the failed query is still
                        // current. In that case a queued query starts in its place.
                        if (_contactsQuery.Length != 0 && !string.Equals(_contactsQuery, GetString(request.Payload, "query"), StringComparison.Ordinal))
                        {
                            return;
                        }

                        _contacts = new List<ContactSnapshotEntry>();
                        _contactsTotal = 0;
                        _contactsTruncated = false;
                        _contactsLoaded = true;
                        _contactsRequestInFlight = false;
                        ResetContactChunks();
                        if (_hasQueuedContactsQuery && !string.Equals(_queuedContactsQuery, _contactsQuery, StringComparison.Ordinal))
                        {
                            followUpQuery = _queuedContactsQuery;
                            _contactsRequestInFlight = true;
                            _contactsQuery = followUpQuery;
                            _contactsLoaded = false;
                        }
                        _queuedContactsQuery = string.Empty;
                        _hasQueuedContactsQuery = false;
                        break;
                    // Both flags are cleared, so the next RequestContactsMeta call sends again.
                    case "requestContactsMeta":
                        _contactsMetaLoaded = false;
                        _contactsMetaLoading = false;
                        break;
                    default:
                        return;
                }

                _dataRevision++;
            }

            if (!string.IsNullOrWhiteSpace(followUpQuery))
            {
                StartContactsCommand(followUpQuery);
            }
        }

        /// <summary>
        /// Polls every ForegroundPollInterval until cancelled. An exception other than cancellation
        /// stops foreground reporting for the rest of this Start.
        /// </summary>
        private async Task RunForegroundLoopSafeAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(ForegroundPollInterval, token).ConfigureAwait(false);
                    await PublishForegroundAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Vordergrund-Meldung an BRALEVEX beendet: " + error.Message);
            }
        }

        /// <summary>
        /// Sends the sidebar foreground flag only when it differs from the last value sent. The
        /// value is recorded after a successful send, so a failed send is retried on the next poll.
        /// Errors other than cancellation are swallowed.
        /// </summary>
        private async Task PublishForegroundAsync(CancellationToken token)
        {
            if (!IsConnected || !HasCapability("foreground"))
            {
                return;
            }

            int current = IsSidebarInFront() ? 1 : 0;
            if (current == Volatile.Read(ref _lastForegroundSent))
            {
                return;
            }

            try
            {
                var payload = new Dictionary<string, object> { { "active", current == 1 } };
                await SendAsync(CreateMessage(Guid.NewGuid().ToString("D"), "foreground", payload), token).ConfigureAwait(false);
                Interlocked.Exchange(ref _lastForegroundSent, current);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Set from outside and read on each poll; its result goes to SidebarForegroundRule. When
        /// it is null, IsSidebarInFront returns false.
        /// </summary>
        internal Func<ICollection<IntPtr>> WindowsWithVisibleSidebar { get; set; }

        /// <summary>
        /// Takes the root ancestor of the foreground window (GA_ROOT), falling back to the window
        /// itself, and lets SidebarForegroundRule compare it with the sidebar windows.
        /// </summary>
        private bool IsSidebarInFront()
        {
            Func<ICollection<IntPtr>> windows = WindowsWithVisibleSidebar;
            if (windows == null)
            {
                return false;
            }

            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero)
            {
                return false;
            }

            IntPtr root = GetAncestor(foreground, GaRoot);
            return SidebarForegroundRule.IsSidebarInFront(root == IntPtr.Zero ? foreground : root, windows());
        }

        /// <summary>
        /// Used for commands and foreground updates and requires a session confirmed by the
        /// handshake. The hello and the Outlook publication call SendOnSocketAsync directly
        /// instead.
        /// </summary>
        private async Task SendAsync(string json, CancellationToken token)
        {
            ClientWebSocket socket;
            lock (_socketGate)
            {
                socket = _socket;
            }

            if (socket == null || socket.State != WebSocketState.Open || !IsConnected)
            {
                throw new InvalidOperationException("IPC-Verbindung ist nicht bereit.");
            }

            await SendOnSocketAsync(socket, json, token).ConfigureAwait(false);
        }

        /// <summary>
        /// The size is checked before taking the gate. The socket state is checked again inside the
        /// gate, because the socket may have closed while waiting.
        /// </summary>
        private async Task SendOnSocketAsync(ClientWebSocket socket, string json, CancellationToken token)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            if (payload.Length > MaximumMessageBytes)
            {
                throw new InvalidDataException("Ausgehende IPC-Nachricht überschreitet 64 KiB.");
            }

            await _sendGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (socket == null || socket.State != WebSocketState.Open)
                {
                    throw new InvalidOperationException("IPC-Verbindung ist nicht geöffnet.");
                }

                await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }
        }

        /// <summary>
        /// Loops because the ready signal can complete for a session that drops again before this
        /// code runs. The infinite delay serves only to observe cancellation.
        /// </summary>
        private async Task WaitUntilReadyAsync(CancellationToken token)
        {
            while (!IsConnected)
            {
                Task signal;
                lock (_stateGate)
                {
                    if (_connected)
                    {
                        break;
                    }

                    signal = _readySignal.Task;
                }

                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    Task winner = await Task.WhenAny(signal, Task.Delay(Timeout.Infinite, wait.Token)).ConfigureAwait(false);
                    if (winner != signal)
                    {
                        token.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        /// <summary>
        /// Waits while any call is active, with or without a known id. After each ended signal the
        /// state is checked again, since a new call may already have started.
        /// </summary>
        private async Task WaitForCallEndAsync(CancellationToken token)
        {
            while (true)
            {
                Task signal;
                lock (_callGate)
                {
                    if (!_callActive)
                    {
                        break;
                    }

                    signal = _callEndedSignal.Task;
                }

                Task winner = await Task.WhenAny(signal, Task.Delay(Timeout.Infinite, token)).ConfigureAwait(false);
                if (winner != signal)
                {
                    token.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Swaps in a fresh ready signal only on a move away from a completed Connected state, so
        /// waiters already released are unaffected and new ones wait. The event fires outside the
        /// lock and only on an actual change.
        /// </summary>
        private void SetConnectionState(IpcConnectionState state)
        {
            bool changed;
            lock (_stateGate)
            {
                changed = _connectionState != state;
                bool nextConnected = state == IpcConnectionState.Connected;
                if (!nextConnected && _connected && _readySignal.Task.IsCompleted)
                {
                    _readySignal = NewSignal();
                }

                _connected = nextConnected;
                _connectionState = state;
                if (nextConnected)
                {
                    _readySignal.TrySetResult(true);
                }
            }

            if (changed)
            {
                RaiseConnectionStateChanged(new ConnectionStateChangedEventArgs(state));
            }
        }

        /// <summary>
        /// Creates a new ended signal when the line was idle or the old signal already fired, so
        /// WaitForCallEndAsync waits for this call.
        /// </summary>
        private void SetActiveCall(string callId)
        {
            lock (_callGate)
            {
                if (!_callActive || _callEndedSignal.Task.IsCompleted)
                {
                    _callEndedSignal = NewSignal();
                }

                _callActive = true;
                _activeCallId = callId;
                _callEventRevision++;
            }
        }

        /// <summary>
        /// Used when the peer reports a call in progress that this client has not seen. It sets
        /// _callActive without an id, which holds a redial in WaitForCallEndAsync but keeps
        /// HasActiveCall false.
        /// </summary>
        private void MarkCallBusyWithoutKnownId()
        {
            lock (_callGate)
            {
                if (!_callActive || _callEndedSignal.Task.IsCompleted)
                {
                    _callEndedSignal = NewSignal();
                }

                _callActive = true;
            }
        }

        /// <summary>
        /// An unforced clear for a call other than the tracked one is ignored: "ended" for call B
        /// while A is active leaves A. A blank expected id, or no tracked id, always clears.
        /// Completing the ended signal releases WaitForCallEndAsync.
        /// </summary>
        private void ClearCallState(string expectedCallId, bool force)
        {
            TaskCompletionSource<bool> signal;
            lock (_callGate)
            {
                if (!force && !string.IsNullOrWhiteSpace(expectedCallId) && !string.IsNullOrWhiteSpace(_activeCallId) &&
                    !string.Equals(expectedCallId, _activeCallId, StringComparison.Ordinal))
                {
                    return;
                }

                _callActive = false;
                _activeCallId = null;
                _callEventRevision++;
                signal = _callEndedSignal;
            }

            if (signal != null)
            {
                signal.TrySetResult(true);
            }
        }

        /// <summary>
        /// Wipes everything learned in the previous session: presence, call timestamps,
        /// capabilities, lists, contact metadata and query state. The contact write state is kept,
        /// so a write's outcome stays readable across a reconnect.
        /// </summary>
        private void ResetSessionState()
        {
            Interlocked.Exchange(ref _lastForegroundSent, -1);
            lock (_presenceGate)
            {
                _presenceRevision = -1;
                _presence = new Dictionary<string, PresenceEntry>(StringComparer.Ordinal);
            }

            lock (_callGate)
            {
                _lastCallTimestamps.Clear();
            }

            lock (_dataGate)
            {
                _capabilities = new HashSet<string>(StringComparer.Ordinal);
                _callHistory = new List<CallHistorySnapshotEntry>();
                _chatConversations = new List<ChatConversationSnapshotEntry>();
                _chatMessages = new List<ChatMessageSnapshotEntry>();
                _contacts = new List<ContactSnapshotEntry>();
                _contactsTotal = 0;
                _contactsTruncated = false;
                ResetContactChunks();
                _contactSalutations = new List<ContactOptionSnapshotEntry>();
                _contactNumberTypes = new List<ContactOptionSnapshotEntry>();
                _contactNotesMaxLength = 2000;
                _capabilitiesLoaded = false;
                _callHistoryLoaded = false;
                _chatConversationsLoaded = false;
                _chatMessagesLoaded = false;
                _contactsLoaded = false;
                _contactsMetaLoaded = false;
                _contactsMetaLoading = false;
                _chatMessagesPeerExtension = string.Empty;
                _contactsQuery = string.Empty;
                _contactsRequestInFlight = false;
                _queuedContactsQuery = string.Empty;
                _hasQueuedContactsQuery = false;
                _sessionRevision++;
                _dataRevision++;
            }
        }

        /// <summary>
        /// Only strictly older events count. An event with the same timestamp as the last one for
        /// that call is accepted.
        /// </summary>
        private bool IsOlderCallState(string callId, DateTime timestamp)
        {
            lock (_callGate)
            {
                DateTime previous;
                return _lastCallTimestamps.TryGetValue(callId, out previous) && timestamp < previous;
            }
        }

        private void RememberCallTimestamp(string callId, DateTime timestamp)
        {
            lock (_callGate)
            {
                _lastCallTimestamps[callId] = timestamp;
            }
        }

        private long GetCallEventRevision()
        {
            lock (_callGate)
            {
                return _callEventRevision;
            }
        }

        /// <summary>
        /// True when call events arrived after the revision was taken and the line is now idle,
        /// which means the call that blocked the dial has ended.
        /// </summary>
        private bool CallBecameIdleSince(long revision)
        {
            lock (_callGate)
            {
                return _callEventRevision != revision && !_callActive;
            }
        }

        /// <summary>
        /// Compares by reference, so a finishing round cannot clear a socket installed by a later
        /// round. The state stays Unavailable if already set and otherwise moves to Connecting.
        /// </summary>
        private void ClearSocket(ClientWebSocket socket)
        {
            lock (_socketGate)
            {
                if (ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                    _expectedHelloId = null;
                    _helloAckSignal = null;
                }
            }

            if (ConnectionState != IpcConnectionState.Unavailable)
            {
                SetConnectionState(IpcConnectionState.Connecting);
            }
        }

        /// <summary>
        /// Detaches whatever socket is current and aborts it. Its pending ReceiveAsync then fails,
        /// and the connection loop starts a new round.
        /// </summary>
        private void AbortCurrentSocket()
        {
            ClientWebSocket socket;
            lock (_socketGate)
            {
                socket = _socket;
                _socket = null;
                _expectedHelloId = null;
                _helloAckSignal = null;
            }

            if (ConnectionState != IpcConnectionState.Unavailable)
            {
                SetConnectionState(IpcConnectionState.Connecting);
            }

            if (socket == null)
            {
                return;
            }

            try
            {
                socket.Abort();
            }
            catch (Exception error)
            {
                AsyncLog.Warn("IPC-Socket konnte nicht abgebrochen werden: " + error.Message);
            }
        }

        /// <summary>
        /// Takes all slots out under the lock and completes them after releasing it, so completion
        /// never happens while _responseGate is held.
        /// </summary>
        private void CompletePendingResponses(CommandResponse response)
        {
            TaskCompletionSource<CommandResponse>[] signals;
            lock (_responseGate)
            {
                signals = new TaskCompletionSource<CommandResponse>[_pendingResponses.Count];
                _pendingResponses.Values.CopyTo(signals, 0);
                _pendingResponses.Clear();
            }

            foreach (TaskCompletionSource<CommandResponse> signal in signals)
            {
                signal.TrySetResult(response);
            }
        }

        /// <summary>
        /// Removes the slot only if it is still the same instance, so cleanup in one round cannot
        /// remove a slot registered later under the same id.
        /// </summary>
        private void RemovePendingResponse(string id, TaskCompletionSource<CommandResponse> expected)
        {
            lock (_responseGate)
            {
                TaskCompletionSource<CommandResponse> current;
                if (_pendingResponses.TryGetValue(id, out current) && ReferenceEquals(current, expected))
                {
                    _pendingResponses.Remove(id);
                }
            }
        }

        /// <summary>
        /// Every outgoing message uses the same envelope: protocol version, the given id, the type,
        /// the current UTC time in round-trip format and the payload.
        /// </summary>
        private static string CreateMessage(string id, string type, IDictionary<string, object> payload)
        {
            var serializer = new JavaScriptSerializer();
            var envelope = new Dictionary<string, object>
            {
                { "version", ProtocolVersion },
                { "id", id },
                { "type", type },
                { "timestamp", DateTime.UtcNow.ToString("O") },
                { "payload", payload }
            };
            return serializer.Serialize(envelope);
        }

        /// <summary>
        /// Normalizes up to MaximumContactResults contacts, dropping any without a name or a
        /// number, then packs them greedily into messages of at most 64 KiB. limited is set when
        /// the input was truncated, exceeded the cap, had more than 50 numbers on a contact or lost
        /// entries. A single chunk is sent without total or chunk fields. Several chunks carry
        /// numbered chunk data, and total is the count of prepared contacts.
        /// </summary>
        private static IList<string> CreateOutlookContactsMessages(IList<OutlookContactSnapshotEntry> source, bool truncated)
        {
            var prepared = new List<IDictionary<string, object>>();
            bool limited = truncated || source.Count > MaximumContactResults;
            int sourceCount = Math.Min(source.Count, MaximumContactResults);
            for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
            {
                OutlookContactSnapshotEntry item = source[sourceIndex];
                string name = item == null ? null : BoundAndTrim(item.Name, 256);
                var numbers = new List<string>();
                if (item != null && item.Numbers != null)
                {
                    int count = Math.Min(item.Numbers.Count, 50);
                    limited = limited || item.Numbers.Count > count;
                    for (int index = 0; index < count; index++)
                    {
                        string normalized = BoundAndTrim(item.Numbers[index], 64);
                        if (!string.IsNullOrWhiteSpace(normalized))
                        {
                            numbers.Add(normalized);
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(name) || numbers.Count == 0)
                {
                    limited = true;
                    continue;
                }

                prepared.Add(new Dictionary<string, object> { { "name", name }, { "numbers", numbers } });
            }


            var chunks = new List<List<IDictionary<string, object>>>();
            var currentChunk = new List<IDictionary<string, object>>();
            foreach (IDictionary<string, object> entry in prepared)
            {
                currentChunk.Add(entry);
                // Each candidate chunk is measured with its number and total both set to
                // MaximumContactResults, so the real numbering added later is no wider than what
                // was measured.
                string measuredMessage = CreateOutlookContactsMessage(currentChunk, limited, prepared.Count, MaximumContactResults, MaximumContactResults);
                if (Encoding.UTF8.GetByteCount(measuredMessage) <= MaximumMessageBytes)
                {
                    continue;
                }

                currentChunk.RemoveAt(currentChunk.Count - 1);
                // A single contact that alone exceeds the limit aborts the whole publication.
                if (currentChunk.Count == 0)
                {
                    throw new InvalidDataException("Outlook-Kontakteintrag überschreitet die Nachrichtengrenze.");
                }

                chunks.Add(currentChunk);
                currentChunk = new List<IDictionary<string, object>> { entry };
            }

            // An empty input still produces one message with an empty list.
            if (currentChunk.Count > 0 || chunks.Count == 0)
            {
                chunks.Add(currentChunk);
            }

            if (chunks.Count == 1)
            {
                string message = CreateOutlookContactsMessage(chunks[0], limited);
                if (Encoding.UTF8.GetByteCount(message) > MaximumMessageBytes)
                {
                    throw new InvalidDataException("Outlook-Kontaktnachricht überschreitet die Nachrichtengrenze.");
                }

                return new List<string> { message };
            }

            var messages = new List<string>(chunks.Count);
            for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
            {
                string message = CreateOutlookContactsMessage(chunks[chunkIndex], limited, prepared.Count, chunkIndex + 1, chunks.Count);
                if (Encoding.UTF8.GetByteCount(message) > MaximumMessageBytes)
                {
                    throw new InvalidDataException("Outlook-Kontaktblock überschreitet die Nachrichtengrenze.");
                }

                messages.Add(message);
            }

            return messages;
        }

        private static string CreateOutlookContactsMessage(IList<IDictionary<string, object>> items, bool truncated, int? total = null,
            int? chunkNumber = null, int? chunkTotal = null)
        {
            var payloadValue = new Dictionary<string, object> { { "items", items }, { "truncated", truncated } };
            // Chunk fields are added only when all three numbers are given.
            if (total.HasValue && chunkNumber.HasValue && chunkTotal.HasValue)
            {
                payloadValue.Add("total", total.Value);
                payloadValue.Add("chunk", new Dictionary<string, object>
                {
                    { "number", chunkNumber.Value },
                    { "total", chunkTotal.Value }
                });
            }

            return CreateMessage(Guid.NewGuid().ToString("D"), "outlookContacts", payloadValue);
        }

        /// <summary>
        /// Cuts to the limit and trims again, so a cut that ends in spaces does not keep them. Null
        /// becomes empty.
        /// </summary>
        private static string BoundAndTrim(string value, int maximumLength)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length <= maximumLength ? value : value.Substring(0, maximumLength).Trim();
        }

        /// <summary>
        /// Valid only with this protocol version, a non-blank type, a GUID id, a parseable
        /// timestamp read as UTC and a payload object.
        /// </summary>
        private static bool TryReadEnvelope(IDictionary<string, object> message, out string type, out string id, out DateTime timestamp, out IDictionary<string, object> payload)
        {
            type = null;
            id = null;
            timestamp = default(DateTime);
            payload = null;
            int version;
            if (message == null || !TryGetInt(message, "version", out version) || version != ProtocolVersion)
            {
                return false;
            }

            type = GetString(message, "type");
            id = GetString(message, "id");
            object rawPayload;
            string rawTimestamp = GetString(message, "timestamp");
            Guid ignored;
            return !string.IsNullOrWhiteSpace(type) &&
                   Guid.TryParse(id, out ignored) &&
                   DateTime.TryParse(rawTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out timestamp) &&
                   message.TryGetValue("payload", out rawPayload) &&
                   (payload = rawPayload as IDictionary<string, object>) != null;
        }

        /// <summary>
        /// A non-string value gives null, so a number sent for a text field counts as missing.
        /// </summary>
        private static string GetString(IDictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value is string ? (string)value : null;
        }

        /// <summary>
        /// Overlong text is rejected, not cut. A 300-character name with limit 256 becomes null,
        /// and callers then fall back to empty.
        /// </summary>
        private static string GetBoundedString(IDictionary<string, object> values, string key, int maximumLength)
        {
            string value = GetString(values, key);
            return value == null || value.Length > maximumLength ? null : value;
        }

        /// <summary>
        /// Accepts anything Convert.ToInt32 handles, including numeric strings. Conversion failures
        /// such as overflow or non-numeric text return false.
        /// </summary>
        private static bool TryGetInt(IDictionary<string, object> values, string key, out int result)
        {
            result = 0;
            try
            {
                object value;
                if (values == null || !values.TryGetValue(key, out value))
                {
                    return false;
                }

                result = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetLong(IDictionary<string, object> values, string key, out long result)
        {
            result = 0;
            try
            {
                object value;
                if (values == null || !values.TryGetValue(key, out value))
                {
                    return false;
                }

                result = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only real booleans count; a string such as "true" fails.
        /// </summary>
        private static bool TryGetBoolean(IDictionary<string, object> values, string key, out bool result)
        {
            result = false;
            object value;
            if (values == null || !values.TryGetValue(key, out value) || !(value is bool))
            {
                return false;
            }

            result = (bool)value;
            return true;
        }

        /// <summary>
        /// Strings are excluded explicitly because a string is itself IEnumerable.
        /// </summary>
        private static bool TryGetItems(IDictionary<string, object> payload, out IEnumerable items)
        {
            items = null;
            object value;
            if (payload == null || !payload.TryGetValue("items", out value) || value is string)
            {
                return false;
            }

            items = value as IEnumerable;
            return items != null;
        }

        /// <summary>
        /// Valid chunk data needs 1 ≤ number ≤ total ≤ MaximumContactResults; for example, number 3
        /// of total 2 fails.
        /// </summary>
        private static bool TryGetChunk(IDictionary<string, object> payload, out int number, out int total)
        {
            number = 0;
            total = 0;
            object raw;
            var chunk = payload != null && payload.TryGetValue("chunk", out raw) ? raw as IDictionary<string, object> : null;
            return chunk != null && TryGetInt(chunk, "number", out number) && TryGetInt(chunk, "total", out total) &&
                   number >= 1 && total >= 1 && number <= total && total <= MaximumContactResults;
        }

        /// <summary>
        /// All or nothing. One option with a bad key, a blank or overlong label, or a duplicate key
        /// rejects the whole list, as do a 101st option and an empty list.
        /// </summary>
        private static bool TryGetContactOptions(IDictionary<string, object> payload, string key, out List<ContactOptionSnapshotEntry> result)
        {
            result = new List<ContactOptionSnapshotEntry>();
            object raw;
            if (payload == null || !payload.TryGetValue(key, out raw) || raw is string)
            {
                return false;
            }

            var items = raw as IEnumerable;
            if (items == null)
            {
                return false;
            }

            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in items)
            {
                if (result.Count >= 100)
                {
                    return false;
                }

                var values = item as IDictionary<string, object>;
                string optionKey = GetBoundedString(values, "key", 64);
                string label = GetBoundedString(values, "label", 128);
                if (!IsSafeOptionKey(optionKey) || string.IsNullOrWhiteSpace(label) || !keys.Add(optionKey))
                {
                    return false;
                }

                result.Add(new ContactOptionSnapshotEntry(optionKey, label));
            }

            return result.Count > 0;
        }

        /// <summary>
        /// Keys may contain only ASCII letters, digits, underscore and hyphen.
        /// </summary>
        private static bool IsSafeOptionKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (char character in value)
            {
                if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') ||
                    (character >= '0' && character <= '9') || character == '_' || character == '-'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null never counts as bounded, so every field checked with this must be present.
        /// </summary>
        private static bool IsBounded(string value, int maximumLength)
        {
            return value != null && maximumLength >= 0 && value.Length <= maximumLength;
        }

        private static bool ContainsLetterOrDigit(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts numbers as well as strings by converting with the invariant culture; numeric 42
        /// becomes "42". A blank result or one over 128 characters gives null.
        /// </summary>
        private static string GetIdentifier(IDictionary<string, object> values, string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null)
            {
                return null;
            }

            string text;
            try
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }

            return !string.IsNullOrWhiteSpace(text) && text.Length <= 128 ? text : null;
        }

        /// <summary>
        /// Parses as UTC and writes back in round-trip format, so stored timestamps share one fixed
        /// layout and sort correctly as strings. An absent, non-string or unparseable value gives
        /// null.
        /// </summary>
        private static string GetIsoTimestamp(IDictionary<string, object> values, string key, bool nullable)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null)
            {
                return null;
            }

            var text = value as string;
            DateTime parsed;
            return string.IsNullOrWhiteSpace(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? null
                : parsed.ToUniversalTime().ToString("O");
        }

        /// <summary>
        /// An extension is 1 to 32 ASCII digits.
        /// </summary>
        private static bool IsValidExtension(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
            {
                return false;
            }

            foreach (char character in value)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsKnownCallState(string state)
        {
            return state == "dialing" || state == "ringing" || state == "connected" || state == "held" || state == "ended" || state == "failed";
        }

        private static bool IsKnownPresenceState(string state)
        {
            return state == "available" || state == "busy" || state == "dnd" || state == "away" || state == "offline" || state == "unknown";
        }

        /// <summary>
        /// One non-string, blank or overlong entry rejects the whole capability list; duplicates
        /// collapse in the set.
        /// </summary>
        private static bool TryGetCapabilities(IDictionary<string, object> payload, out HashSet<string> capabilities)
        {
            capabilities = new HashSet<string>(StringComparer.Ordinal);
            object raw;
            if (!payload.TryGetValue("capabilities", out raw))
            {
                return false;
            }

            var list = raw as IEnumerable;
            if (list == null || raw is string)
            {
                return false;
            }

            foreach (object value in list)
            {
                var text = value as string;
                if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
                {
                    return false;
                }

                capabilities.Add(text);
            }

            return true;
        }

        /// <summary>
        /// Unknown or missing codes get the generic message.
        /// </summary>
        private static string UserMessageForError(string code)
        {
            switch (code)
            {
                case "INVALID_NUMBER":
                    return "BRALEVEX hat die Rufnummer als ungültig abgelehnt.";
                case "UNAUTHORIZED":
                    return "Die lokale BRALEVEX-Verbindung wurde nicht autorisiert.";
                case "UNSUPPORTED_VERSION":
                    return "Die installierten BRALEVEX-Komponenten verwenden inkompatible Protokollversionen.";
                default:
                    return "BRALEVEX konnte den Befehl nicht ausführen.";
            }
        }

        /// <summary>
        /// failures 0 and 1 both wait 500 ms, 3 waits 2 s, and 5 or more wait 10 s.
        /// </summary>
        private static Task DelayConnectionRetryAsync(int failures, CancellationToken token)
        {
            int index = Math.Max(0, Math.Min(failures - 1, Backoff.Length - 1));
            return DelayAsync(Backoff[index], token);
        }

        private static Task DelayAsync(TimeSpan delay, CancellationToken token)
        {
            return Task.Delay(delay, token);
        }

        /// <summary>
        /// Continuations run asynchronously, so completing a signal does not run the waiting code
        /// on the completing thread, such as the receive loop.
        /// </summary>
        private static TaskCompletionSource<bool> NewSignal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static TaskCompletionSource<bool> CompletedSignal()
        {
            TaskCompletionSource<bool> signal = NewSignal();
            signal.SetResult(true);
            return signal;
        }

        /// <summary>
        /// Treats Windows NT 6.2 or later, or Mono on Unix, as supported. A check that throws
        /// counts as unsupported.
        /// </summary>
        private static bool IsClientWebSocketPlatformSupported()
        {
            try
            {
                return (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2))
                    || (Environment.OSVersion.Platform == PlatformID.Unix && Type.GetType("Mono.Runtime") != null);
            }
            catch (Exception error)
            {
                AsyncLog.Warn("ClientWebSocket-Plattformprüfung ist fehlgeschlagen: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the desktop app's custom URI through the shell, with the escaped number and a
        /// fresh request id. This only prefills the number and does not dial. Any launch failure
        /// returns false.
        /// </summary>
        private static bool LaunchProtocolPrefill(string number)
        {
            try
            {
                var startInfo = new ProcessStartInfo("bralevex:dial?number=" + Uri.EscapeDataString(number) + "&source=outlook&requestId=" + Guid.NewGuid().ToString("D"));
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
                AsyncLog.Info("BRALEVEX wurde über den Protokollweg zum Vorbefüllen geöffnet; es wurde nicht automatisch gewählt.");
                return true;
            }
            catch (Exception error)
            {
                AsyncLog.Warn("BRALEVEX konnte über den Protokoll-Handler nicht geöffnet werden (" + error.GetType().Name + ").");
                return false;
            }
        }

        /// <summary>
        /// Handlers run on the background thread that raised the event. Their exceptions are logged
        /// and do not reach the receive loop or the command task; the other Raise methods below
        /// work the same way.
        /// </summary>
        private void RaiseIncomingCall(IncomingCallEventArgs args)
        {
            EventHandler<IncomingCallEventArgs> handler = IncomingCallReceived;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, args);
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Empfänger für eingehende Anrufe ist fehlgeschlagen: " + error.Message);
            }
        }

        private void RaiseConnectionStateChanged(ConnectionStateChangedEventArgs args)
        {
            EventHandler<ConnectionStateChangedEventArgs> handler = ConnectionStateChanged;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, args);
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Empfänger für Verbindungsstatus ist fehlgeschlagen: " + error.Message);
            }
        }

        private void RaiseCallState(CallStateEventArgs args)
        {
            EventHandler<CallStateEventArgs> handler = CallStateChanged;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, args);
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Empfänger für Anrufstatus ist fehlgeschlagen: " + error.Message);
            }
        }

        private void RaiseNotice(string message, bool isError)
        {
            EventHandler<IpcNoticeEventArgs> handler = Notice;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, new IpcNoticeEventArgs(message, isError));
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Empfänger für IPC-Hinweise ist fehlgeschlagen: " + error.Message);
            }
        }

        private void RaiseOutlookContactsRequested()
        {
            EventHandler handler = OutlookContactsRequested;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception error)
            {
                AsyncLog.Warn("Empfänger für die Outlook-Kontaktanforderung ist fehlgeschlagen (" + error.GetType().Name + ").");
            }
        }

        /// <summary>
        /// CallId lets a CALL_NOT_FOUND reply clear the right call, and ContactWriteToken ties an
        /// outcome to the pending contact write.
        /// </summary>
        private sealed class CommandRequest
        {
            internal CommandRequest(string type, IDictionary<string, object> payload, string callId)
                : this(type, payload, callId, null)
            {
            }

            internal CommandRequest(string type, IDictionary<string, object> payload, string callId, string contactWriteToken)
            {
                Type = type;
                Payload = payload;
                CallId = callId;
                ContactWriteToken = contactWriteToken;
            }

            internal string Type { get; private set; }
            internal IDictionary<string, object> Payload { get; private set; }
            internal string CallId { get; private set; }
            internal string ContactWriteToken { get; private set; }
        }

        /// <summary>
        /// One of three outcomes: acknowledgement, error with a code, or a transport failure
        /// created locally when the socket went away.
        /// </summary>
        private sealed class CommandResponse
        {
            private CommandResponse(bool acknowledgement, bool transportFailure, string errorCode)
            {
                IsAcknowledgement = acknowledgement;
                IsTransportFailure = transportFailure;
                ErrorCode = errorCode;
            }

            internal bool IsAcknowledgement { get; private set; }
            internal bool IsTransportFailure { get; private set; }
            internal string ErrorCode { get; private set; }

            internal static CommandResponse Acknowledgement()
            {
                return new CommandResponse(true, false, null);
            }

            internal static CommandResponse Error(string code)
            {
                return new CommandResponse(false, false, code);
            }

            internal static CommandResponse TransportFailure()
            {
                return new CommandResponse(false, true, null);
            }
        }

        private sealed class PresenceEntry
        {
            internal PresenceEntry(string extension, string displayName, string status)
            {
                Extension = extension;
                DisplayName = displayName;
                Status = status;
            }

            internal string Extension { get; private set; }
            internal string DisplayName { get; private set; }
            internal string Status { get; private set; }
        }

        /// <summary>
        /// GA_ROOT flag for GetAncestor, which asks for the root window of the parent chain.
        /// </summary>
        private const uint GaRoot = 2;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
    }
}
