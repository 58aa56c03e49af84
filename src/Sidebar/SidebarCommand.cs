/*
 * An immutable command sent from the sidebar, created only through static factories because the
 * constructor is private. Each factory sets Type and only the fields its kind of command needs;
 * the other fields keep their defaults of null, false or 0. Every string a factory receives, Type
 * included, is replaced with an empty string when null. Contacts and Dtmf fix their Type to
 * "requestContacts" and "sendDtmf", and the other factories take the type from the caller.
 */
using BRALEVEX.OutlookAddin.Ipc;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    internal sealed class SidebarCommand
    {
        private SidebarCommand(string type)
        {
            Type = type ?? string.Empty;
        }

        internal static SidebarCommand Request(string type)
        {
            return new SidebarCommand(type);
        }

        internal static SidebarCommand Chat(
            string type,
            string peerExtension,
            string body)
        {
            return new SidebarCommand(type)
            {
                PeerExtension = peerExtension ?? string.Empty,
                Body = body ?? string.Empty
            };
        }

        internal static SidebarCommand Contacts(string query)
        {
            return new SidebarCommand("requestContacts")
            {
                Query = query ?? string.Empty
            };
        }

        internal static SidebarCommand ContactWrite(
            string type,
            long id,
            ContactInput contact,
            string requestToken)
        {
            // Contact is stored without a null check, unlike the strings here, so a write command
            // may carry a null ContactInput.
            return new SidebarCommand(type)
            {
                ContactId = id,
                Contact = contact,
                RequestToken = requestToken ?? string.Empty
            };
        }

        internal static SidebarCommand Call(string type, string callId)
        {
            return new SidebarCommand(type)
            {
                CallId = callId ?? string.Empty
            };
        }

        /// <summary>
        /// Only Enabled is carried, so the same factory serves any on/off command whose meaning is
        /// set by the type string.
        /// </summary>
        internal static SidebarCommand Toggle(string type, bool enabled)
        {
            return new SidebarCommand(type)
            {
                Enabled = enabled
            };
        }

        internal static SidebarCommand Dtmf(string digit)
        {
            return new SidebarCommand("sendDtmf")
            {
                Digit = digit ?? string.Empty
            };
        }

        internal string Type { get; private set; }
        internal string PeerExtension { get; private set; }
        internal string Body { get; private set; }
        internal string Query { get; private set; }
        internal string CallId { get; private set; }
        internal bool Enabled { get; private set; }
        internal string Digit { get; private set; }
        internal long ContactId { get; private set; }
        internal ContactInput Contact { get; private set; }
        internal string RequestToken { get; private set; }
    }
}
