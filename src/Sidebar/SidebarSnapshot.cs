/*
 * Immutable view state for the sidebar: SidebarCallSnapshot describes the active call, and
 * SidebarSnapshot gathers own name, connection, presence, capabilities, call history, chat,
 * contacts and contact-write status into one object. The constructor normalises its input: null
 * lists become empty, null strings become empty, and counts are clamped. Loaded and Loading flags
 * are kept apart from their lists, so a consumer can tell an empty list that has loaded from one
 * not yet loaded. ConnectionCode and ConnectionLabel turn the connection state into a code and a
 * German label, and any unlisted state falls back to "starting".
 */
using System;
using System.Collections.Generic;
using BRALEVEX.OutlookAddin.Ipc;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    /// <summary>
    /// A call as shown in the sidebar. Every string is made non-null, so a call without a name has
    /// Name equal to the empty string.
    /// </summary>
    internal sealed class SidebarCallSnapshot
    {
        internal SidebarCallSnapshot(
            string callId,
            string state,
            string number,
            string name,
            bool incoming)
        {
            CallId = callId ?? string.Empty;
            State = state ?? string.Empty;
            Number = number ?? string.Empty;
            Name = name ?? string.Empty;
            Incoming = incoming;
        }

        internal string CallId { get; private set; }
        internal string State { get; private set; }
        internal string Number { get; private set; }
        internal string Name { get; private set; }
        internal bool Incoming { get; private set; }
    }

    internal sealed class SidebarSnapshot
    {
        internal SidebarSnapshot(
            string ownName,
            IpcConnectionState connectionState,
            IList<PresenceSnapshotEntry> presence,
            SidebarCallSnapshot activeCall,
            bool darkTheme,
            long sessionRevision,
            bool capabilitiesLoaded,
            IList<string> capabilities,
            bool presenceLoaded,
            bool callHistoryLoaded,
            IList<CallHistorySnapshotEntry> callHistory,
            bool chatConversationsLoaded,
            IList<ChatConversationSnapshotEntry> chatConversations,
            string chatMessagesPeerExtension,
            bool chatMessagesLoaded,
            IList<ChatMessageSnapshotEntry> chatMessages,
            string contactsQuery,
            bool contactsLoaded,
            bool contactsLoading,
            int contactsTotal,
            bool contactsTruncated,
            IList<ContactSnapshotEntry> contacts,
            bool contactsMetaLoaded,
            bool contactsMetaLoading,
            IList<ContactOptionSnapshotEntry> contactSalutations,
            IList<ContactOptionSnapshotEntry> contactNumberTypes,
            int contactNotesMaxLength,
            string contactWriteToken,
            string contactWriteState,
            string contactWriteErrorCode)
        {
            // A null, empty or whitespace-only name such as "  " falls back to the Windows account
            // name from Environment.UserName.
            OwnName = string.IsNullOrWhiteSpace(ownName)
                ? Environment.UserName
                : ownName;
            ConnectionState = connectionState;
            Presence = presence ?? new List<PresenceSnapshotEntry>();
            // Unlike the lists, ActiveCall is not replaced when null, so null stands for no active
            // call.
            ActiveCall = activeCall;
            DarkTheme = darkTheme;
            SessionRevision = sessionRevision;
            CapabilitiesLoaded = capabilitiesLoaded;
            Capabilities = capabilities ?? new List<string>();
            PresenceLoaded = presenceLoaded;
            CallHistoryLoaded = callHistoryLoaded;
            CallHistory = callHistory ?? new List<CallHistorySnapshotEntry>();
            ChatConversationsLoaded = chatConversationsLoaded;
            ChatConversations = chatConversations
                ?? new List<ChatConversationSnapshotEntry>();
            // This is the peer extension that ChatMessages belong to, so a consumer can ignore
            // messages meant for another peer. It is an empty string when no peer is set.
            ChatMessagesPeerExtension = chatMessagesPeerExtension
                ?? string.Empty;
            ChatMessagesLoaded = chatMessagesLoaded;
            ChatMessages = chatMessages
                ?? new List<ChatMessageSnapshotEntry>();
            ContactsQuery = contactsQuery ?? string.Empty;
            ContactsLoaded = contactsLoaded;
            ContactsLoading = contactsLoading;
            // Negative totals are raised to zero, so -5 becomes 0, while positive values pass
            // through unchanged.
            ContactsTotal = Math.Max(0, contactsTotal);
            ContactsTruncated = contactsTruncated;
            Contacts = contacts ?? new List<ContactSnapshotEntry>();
            ContactsMetaLoaded = contactsMetaLoaded;
            ContactsMetaLoading = contactsMetaLoading;
            ContactSalutations = contactSalutations
                ?? new List<ContactOptionSnapshotEntry>();
            ContactNumberTypes = contactNumberTypes
                ?? new List<ContactOptionSnapshotEntry>();
            // The notes limit is forced into the range 0 to 10000: 20000 becomes 10000 and -1
            // becomes 0.
            ContactNotesMaxLength = Math.Max(
                0,
                Math.Min(10000, contactNotesMaxLength));
            ContactWriteToken = contactWriteToken ?? string.Empty;
            // A null write state becomes "idle", while a null error code becomes an empty string,
            // so consumers never see null in either.
            ContactWriteState = contactWriteState ?? "idle";
            ContactWriteErrorCode = contactWriteErrorCode ?? string.Empty;
        }

        internal string OwnName { get; private set; }
        internal IpcConnectionState ConnectionState { get; private set; }
        internal IList<PresenceSnapshotEntry> Presence { get; private set; }
        internal SidebarCallSnapshot ActiveCall { get; private set; }
        internal bool DarkTheme { get; private set; }
        internal long SessionRevision { get; private set; }
        internal bool CapabilitiesLoaded { get; private set; }
        internal IList<string> Capabilities { get; private set; }
        internal bool PresenceLoaded { get; private set; }
        internal bool CallHistoryLoaded { get; private set; }
        internal IList<CallHistorySnapshotEntry> CallHistory
        { get; private set; }
        internal bool ChatConversationsLoaded { get; private set; }
        internal IList<ChatConversationSnapshotEntry> ChatConversations
        { get; private set; }
        internal string ChatMessagesPeerExtension { get; private set; }
        internal bool ChatMessagesLoaded { get; private set; }
        internal IList<ChatMessageSnapshotEntry> ChatMessages
        { get; private set; }
        internal string ContactsQuery { get; private set; }
        internal bool ContactsLoaded { get; private set; }
        internal bool ContactsLoading { get; private set; }
        internal int ContactsTotal { get; private set; }
        internal bool ContactsTruncated { get; private set; }
        internal IList<ContactSnapshotEntry> Contacts { get; private set; }
        internal bool ContactsMetaLoaded { get; private set; }
        internal bool ContactsMetaLoading { get; private set; }
        internal IList<ContactOptionSnapshotEntry> ContactSalutations
        { get; private set; }
        internal IList<ContactOptionSnapshotEntry> ContactNumberTypes
        { get; private set; }
        internal int ContactNotesMaxLength { get; private set; }
        internal string ContactWriteToken { get; private set; }
        internal string ContactWriteState { get; private set; }
        internal string ContactWriteErrorCode { get; private set; }

        /// <summary>
        /// Gives a code for each connection state. Every state not listed, including the enum's
        /// default, maps to "starting".
        /// </summary>
        internal string ConnectionCode
        {
            get
            {
                switch (ConnectionState)
                {
                    case IpcConnectionState.Connected:
                        return "connected";
                    case IpcConnectionState.Connecting:
                        return "connecting";
                    case IpcConnectionState.Unavailable:
                        return "unavailable";
                    default:
                        return "starting";
                }
            }
        }

        /// <summary>
        /// Gives the German label for the same cases as ConnectionCode. Unavailable tells the user
        /// to start the desktop app, and any other unlisted state shows as initialising.
        /// </summary>
        internal string ConnectionLabel
        {
            get
            {
                switch (ConnectionState)
                {
                    case IpcConnectionState.Connected:
                        return "Verbunden";
                    case IpcConnectionState.Connecting:
                        return "Verbindung wird hergestellt";
                    case IpcConnectionState.Unavailable:
                        return "BRALEVEX Desktop-App starten";
                    default:
                        return "Wird initialisiert";
                }
            }
        }
    }
}
