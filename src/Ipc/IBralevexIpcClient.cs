/*
 * Defines the contract the Outlook side uses to talk to the desktop app. It covers readable state
 * flags and counters, events for connection, call, notice and contact-request changes, command
 * methods that report success as a bool, and getters that return a list for each data area.
 * Disposal is part of the contract through IDisposable. The enums and constants beside it describe
 * connection state, dial outcomes and the German messages shown when the app cannot be reached.
 */
using System;
using System.Collections.Generic;

namespace BRALEVEX.OutlookAddin.Ipc
{
    /// <summary>
    /// What the Ribbon/Outlook side needs from the desktop app.
    /// </summary>
    internal interface IBralevexIpcClient : IDisposable
    {
        bool IsConnected { get; }
        bool HasActiveCall { get; }
        IpcConnectionState ConnectionState { get; }
        /// <summary>
        /// Three long revision counters are exposed for callers to compare between reads; the
        /// interface itself does not fix when they change.
        /// </summary>
        long PresenceRevision { get; }
        long DataRevision { get; }
        long SessionRevision { get; }
        /// <summary>
        /// The Loaded and Loading flags report readiness per data area, separately from IsConnected
        /// and ConnectionState.
        /// </summary>
        bool CapabilitiesLoaded { get; }
        bool CallHistoryLoaded { get; }
        bool ChatConversationsLoaded { get; }
        bool ChatMessagesLoaded { get; }
        bool ContactsLoaded { get; }
        bool ContactsLoading { get; }
        int ContactsTotal { get; }
        bool ContactsTruncated { get; }
        bool ContactsMetaLoaded { get; }
        bool ContactsMetaLoading { get; }
        int ContactNotesMaxLength { get; }
        string ContactWriteToken { get; }
        string ContactWriteState { get; }
        string ContactWriteErrorCode { get; }
        string ChatMessagesPeerExtension { get; }
        string ContactsQuery { get; }

        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        event EventHandler<IncomingCallEventArgs> IncomingCallReceived;
        event EventHandler<CallStateEventArgs> CallStateChanged;
        event EventHandler<IpcNoticeEventArgs> Notice;
        event EventHandler OutlookContactsRequested;

        void Start();
        /// <summary>
        /// Dial is the only command with a richer result than bool. It distinguishes a queued dial,
        /// a prefilled protocol launch, and three failure or not-ready outcomes.
        /// </summary>
        DialSubmissionResult Dial(string number);
        bool Hangup();
        bool AnswerCall(string callId);
        bool RejectCall(string callId);
        bool SetMute(bool muted);
        bool SetHold(bool held);
        bool SendDtmf(string digit);
        bool FocusDesktopApp();
        bool HasCapability(string capability);
        bool RequestCallHistory();
        bool RequestChatConversations();
        bool OpenChat(string peerExtension);
        bool SendChat(string peerExtension, string body);
        bool RequestContacts(string query);
        bool RequestContactsMeta();
        /// <summary>
        /// The truncated flag travels with the published list, mirroring ContactsTruncated on the
        /// read side.
        /// </summary>
        bool PublishOutlookContacts(IList<OutlookContactSnapshotEntry> items, bool truncated);
        bool CreateContact(ContactInput contact, string requestToken);
        bool UpdateContact(long id, ContactInput contact, string requestToken);
        bool DeleteContact(long id, string requestToken);
        IList<PresenceSnapshotEntry> GetPresenceSnapshot();
        IList<string> GetCapabilitiesSnapshot();
        IList<CallHistorySnapshotEntry> GetCallHistorySnapshot();
        IList<ChatConversationSnapshotEntry> GetChatConversationsSnapshot();
        IList<ChatMessageSnapshotEntry> GetChatMessagesSnapshot();
        IList<ContactSnapshotEntry> GetContactsSnapshot();
        IList<ContactOptionSnapshotEntry> GetContactSalutationsSnapshot();
        IList<ContactOptionSnapshotEntry> GetContactNumberTypesSnapshot();
    }

    /// <summary>
    /// Starting is the first member, so a default-initialized value reads as Starting.
    /// </summary>
    internal enum IpcConnectionState
    {
        Starting,
        Unavailable,
        Connecting,
        Connected,
    }

    /// <summary>
    /// Outcome of a dial request as seen by the caller.
    /// </summary>
    internal enum DialSubmissionResult
    {
        AutomaticDialQueued,
        ProtocolPrefilled,
        IntegrationUnavailable,
        Initializing,
        ProtocolLaunchFailed,
    }

    internal static class IntegrationTexts
    {
        /// <summary>
        /// RibbonUnavailable carries a "Status: " prefix for the ribbon label. The other two texts
        /// are for the sidebar and for a dialog.
        /// </summary>
        internal const string RibbonUnavailable = "Status: BRALEVEX Desktop-App starten";
        internal const string SidebarUnavailable = "BRALEVEX Desktop-App starten";
        internal const string DialogUnavailable =
            "BRALEVEX ist nicht erreichbar. Bitte starte die BRALEVEX Desktop-App und versuch es dann erneut.";
    }
}
