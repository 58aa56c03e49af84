/*
 * Data carriers for the IPC layer: event arguments for incoming calls, call state changes, notices
 * and connection state; snapshot entries for presence, call history, chat, contacts and Outlook
 * contacts; and input types for contact writes. Each type takes all its values in an internal
 * constructor and exposes them through private setters, and no member reassigns them afterwards.
 * Values are stored as passed with no validation, so strings may be null and timestamps stay
 * unparsed strings. Only list parameters are normalised: a null list becomes an empty one, so
 * Numbers and CallableNumbers can be enumerated without null checks.
 */
using System;
using System.Collections.Generic;

namespace BRALEVEX.OutlookAddin.Ipc
{
    /// <summary>
    /// Describes a call that is ringing; the call id, number and name are kept exactly as given, so
    /// any of them may be null or empty.
    /// </summary>
    internal sealed class IncomingCallEventArgs : EventArgs
    {
        internal IncomingCallEventArgs(
            string callId,
            string number,
            string name)
        {
            CallId = callId;
            Number = number;
            Name = name;
        }

        internal string CallId { get; private set; }
        internal string Number { get; private set; }
        internal string Name { get; private set; }
    }

    /// <summary>
    /// State is a free-form string rather than an enum, so consumers must compare it textually;
    /// Number and Name ride along so a handler need not look the call up by CallId.
    /// </summary>
    internal sealed class CallStateEventArgs : EventArgs
    {
        internal CallStateEventArgs(
            string callId,
            string state,
            string number,
            string name)
        {
            CallId = callId;
            State = state;
            Number = number;
            Name = name;
        }

        internal string CallId { get; private set; }
        internal string State { get; private set; }
        internal string Number { get; private set; }
        internal string Name { get; private set; }
    }

    /// <summary>
    /// A single notice channel carries both informational and error text; IsError is what tells a
    /// handler to treat Message as a failure.
    /// </summary>
    internal sealed class IpcNoticeEventArgs : EventArgs
    {
        internal IpcNoticeEventArgs(string message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        internal string Message { get; private set; }
        internal bool IsError { get; private set; }
    }

    /// <summary>
    /// Wraps one IpcConnectionState value so a connection change can be raised as a standard
    /// EventHandler event.
    /// </summary>
    internal sealed class ConnectionStateChangedEventArgs : EventArgs
    {
        internal ConnectionStateChangedEventArgs(IpcConnectionState state)
        {
            State = state;
        }

        internal IpcConnectionState State { get; private set; }
    }

    /// <summary>
    /// One person's presence; Status is kept as an unmapped string, and the constructor does not
    /// check that Id or Extension is set.
    /// </summary>
    internal sealed class PresenceSnapshotEntry
    {
        internal PresenceSnapshotEntry(
            string id,
            string extension,
            string displayName,
            string status)
        {
            Id = id;
            Extension = extension;
            DisplayName = displayName;
            Status = status;
        }

        internal string Id { get; private set; }
        internal string Extension { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Status { get; private set; }
    }

    /// <summary>
    /// One call-history row; StartedAt stays a string and DurationSeconds is stored without
    /// clamping, so a negative value passes through unchanged.
    /// </summary>
    internal sealed class CallHistorySnapshotEntry
    {
        internal CallHistorySnapshotEntry(
            string id,
            string direction,
            string state,
            string number,
            string name,
            string extension,
            string startedAt,
            int durationSeconds,
            bool isGroupCall,
            string answeredByName)
        {
            Id = id;
            Direction = direction;
            State = state;
            Number = number;
            Name = name;
            Extension = extension;
            StartedAt = startedAt;
            DurationSeconds = durationSeconds;
            // IsGroupCall and AnsweredByName are independent inputs; the constructor does not tie
            // one to the other, so AnsweredByName may be set or null for any call.
            IsGroupCall = isGroupCall;
            AnsweredByName = answeredByName;
        }

        internal string Id { get; private set; }
        internal string Direction { get; private set; }
        internal string State { get; private set; }
        internal string Number { get; private set; }
        internal string Name { get; private set; }
        internal string Extension { get; private set; }
        internal string StartedAt { get; private set; }
        internal int DurationSeconds { get; private set; }
        internal bool IsGroupCall { get; private set; }
        internal string AnsweredByName { get; private set; }
    }

    /// <summary>
    /// Summary of one chat peer; Unread is stored as given without clamping, and LastAt is an
    /// unparsed timestamp string.
    /// </summary>
    internal sealed class ChatConversationSnapshotEntry
    {
        internal ChatConversationSnapshotEntry(
            string peerId,
            string peerExtension,
            string peerName,
            bool peerOnline,
            string lastBody,
            string lastAt,
            int unread)
        {
            PeerId = peerId;
            PeerExtension = peerExtension;
            PeerName = peerName;
            PeerOnline = peerOnline;
            LastBody = lastBody;
            LastAt = lastAt;
            Unread = unread;
        }

        internal string PeerId { get; private set; }
        internal string PeerExtension { get; private set; }
        internal string PeerName { get; private set; }
        internal bool PeerOnline { get; private set; }
        internal string LastBody { get; private set; }
        internal string LastAt { get; private set; }
        internal int Unread { get; private set; }
    }

    /// <summary>
    /// One chat message; FromMe marks the local user's messages, and DeliveredAt and ReadAt stay
    /// null or empty when the sender supplies no value.
    /// </summary>
    internal sealed class ChatMessageSnapshotEntry
    {
        internal ChatMessageSnapshotEntry(
            string id,
            bool fromMe,
            string body,
            string sentAt,
            string deliveredAt,
            string readAt)
        {
            Id = id;
            FromMe = fromMe;
            Body = body;
            SentAt = sentAt;
            DeliveredAt = deliveredAt;
            ReadAt = readAt;
        }

        internal string Id { get; private set; }
        internal bool FromMe { get; private set; }
        internal string Body { get; private set; }
        internal string SentAt { get; private set; }
        internal string DeliveredAt { get; private set; }
        internal string ReadAt { get; private set; }
    }

    /// <summary>
    /// A number as shown in a contact snapshot: Type is the kind key and Label its display text,
    /// both kept as sent.
    /// </summary>
    internal sealed class ContactNumberSnapshotEntry
    {
        internal ContactNumberSnapshotEntry(
            string type,
            string label,
            string number)
        {
            Type = type;
            Label = label;
            Number = number;
        }

        internal string Type { get; private set; }
        internal string Label { get; private set; }
        internal string Number { get; private set; }
    }

    /// <summary>
    /// A full contact as delivered for display. Initials, Letter and the Sort* fields arrive
    /// precomputed, and the constructor derives nothing from the name fields.
    /// </summary>
    internal sealed class ContactSnapshotEntry
    {
        internal ContactSnapshotEntry(
            string id,
            string name,
            string company,
            IList<ContactNumberSnapshotEntry> numbers,
            string initials,
            string sortLastName,
            string sortFirstName,
            string sortCompany,
            string letter,
            IList<ContactNumberSnapshotEntry> callableNumbers,
            string salutation,
            string firstName,
            string lastName,
            string email,
            string street,
            string postalCode,
            string city,
            string notes)
        {
            Id = id;
            Name = name;
            Company = company;
            // A null list becomes an empty list here and for CallableNumbers, so a contact without
            // numbers shows as zero entries rather than null.
            Numbers = numbers
                ?? new List<ContactNumberSnapshotEntry>();
            Initials = initials;
            SortLastName = sortLastName;
            SortFirstName = sortFirstName;
            SortCompany = sortCompany;
            Letter = letter;
            // CallableNumbers is a separate list from Numbers; the constructor does not derive it
            // from Numbers, so the two can differ.
            CallableNumbers = callableNumbers
                ?? new List<ContactNumberSnapshotEntry>();
            Salutation = salutation;
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            Street = street;
            PostalCode = postalCode;
            City = city;
            Notes = notes;
        }

        internal string Id { get; private set; }
        internal string Name { get; private set; }
        internal string Company { get; private set; }
        internal IList<ContactNumberSnapshotEntry> Numbers { get; private set; }
        internal string Initials { get; private set; }
        internal string SortLastName { get; private set; }
        internal string SortFirstName { get; private set; }
        internal string SortCompany { get; private set; }
        internal string Letter { get; private set; }
        internal IList<ContactNumberSnapshotEntry> CallableNumbers
        { get; private set; }
        internal string Salutation { get; private set; }
        internal string FirstName { get; private set; }
        internal string LastName { get; private set; }
        internal string Email { get; private set; }
        internal string Street { get; private set; }
        internal string PostalCode { get; private set; }
        internal string City { get; private set; }
        internal string Notes { get; private set; }
    }

    /// <summary>
    /// A key/label pair; SidebarSnapshot holds lists of these for contact salutations and number
    /// types.
    /// </summary>
    internal sealed class ContactOptionSnapshotEntry
    {
        internal ContactOptionSnapshotEntry(string key, string label)
        {
            Key = key;
            Label = label;
        }

        internal string Key { get; private set; }
        internal string Label { get; private set; }
    }

    /// <summary>
    /// A number entered for a contact write, with only a type and the digits; unlike the snapshot
    /// entry it carries no label.
    /// </summary>
    internal sealed class ContactNumberInput
    {
        internal ContactNumberInput(string type, string number)
        {
            Type = type;
            Number = number;
        }

        internal string Type { get; private set; }
        internal string Number { get; private set; }
    }

    /// <summary>
    /// Field values for creating or editing a contact. It holds no id; SidebarCommand.ContactWrite
    /// carries the id next to it.
    /// </summary>
    internal sealed class ContactInput
    {
        internal ContactInput(
            string salutation,
            string firstName,
            string lastName,
            string company,
            string email,
            string street,
            string postalCode,
            string city,
            string notes,
            IList<ContactNumberInput> numbers)
        {
            Salutation = salutation;
            FirstName = firstName;
            LastName = lastName;
            Company = company;
            Email = email;
            Street = street;
            PostalCode = postalCode;
            City = city;
            Notes = notes;
            // A null list is replaced with an empty one, so a contact without numbers still has a
            // usable Numbers collection.
            Numbers = numbers ?? new List<ContactNumberInput>();
        }

        internal string Salutation { get; private set; }
        internal string FirstName { get; private set; }
        internal string LastName { get; private set; }
        internal string Company { get; private set; }
        internal string Email { get; private set; }
        internal string Street { get; private set; }
        internal string PostalCode { get; private set; }
        internal string City { get; private set; }
        internal string Notes { get; private set; }
        internal IList<ContactNumberInput> Numbers { get; private set; }
    }

    /// <summary>
    /// A contact taken from Outlook, reduced to a display name and plain number strings; a null
    /// list becomes an empty one.
    /// </summary>
    internal sealed class OutlookContactSnapshotEntry
    {
        internal OutlookContactSnapshotEntry(
            string name,
            IList<string> numbers)
        {
            Name = name;
            Numbers = numbers ?? new List<string>();
        }

        internal string Name { get; private set; }
        internal IList<string> Numbers { get; private set; }
    }
}
