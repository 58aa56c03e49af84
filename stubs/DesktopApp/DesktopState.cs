// Stands in for the BRALEVEX desktop phone app: its own state (colleagues, one call at a time, call history,
// chats, contact store, Outlook contacts received) and its answers to the add-in's commands and typed commands.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BRALEVEX.DesktopApp
{
    internal sealed class DesktopState
    {
        private static readonly string[] Capabilities =
            { "callHistory", "chat", "contacts", "contactsWrite", "setHold", "sendDtmf", "foreground", "outlookContacts" };
        private static readonly string[] Statuses = { "available", "busy", "dnd", "away", "offline", "unknown" };
        private static readonly (string Key, string Label)[] Salutations =
            { ("herr", "Herr"), ("frau", "Frau"), ("divers", "Divers"), ("keine", "Keine Angabe") };
        private static readonly (string Key, string Label)[] NumberTypes =
            { ("geschaeftlich", "Geschäftlich"), ("mobil", "Mobil"), ("privat", "Privat"), ("fax", "Fax") };
        private const int NotesMaxLength = 2000;
        private static readonly Regex PhoneNumber = new Regex(@"^\+?[0-9][0-9 ()/-]{1,30}$");

        private readonly object _gate = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly List<JsonObject> _colleagues = new List<JsonObject>();
        private readonly List<JsonObject> _contacts = new List<JsonObject>();
        private readonly List<JsonObject> _history = new List<JsonObject>();
        private readonly Dictionary<string, List<JsonObject>> _chats = new Dictionary<string, List<JsonObject>>();
        private List<(string Name, List<string> Numbers)> _outlookContacts = new List<(string, List<string>)>();
        private List<(string Name, List<string> Numbers)> _outlookChunks = new List<(string, List<string>)>();
        private int _outlookNextChunk = 1;
        private long _presenceRevision = 1;
        private long _nextId = 1;
        private Call _call;
        private readonly List<(string Type, JsonObject Payload)> _events = new List<(string, JsonObject)>();

        internal DesktopState(JsonObject data)
        {
            foreach (JsonNode colleague in data["colleagues"].AsArray())
            {
                _colleagues.Add(colleague.AsObject());
            }

            foreach (JsonNode contact in data["contacts"].AsArray())
            {
                _contacts.Add(contact.DeepClone().AsObject());
                _nextId = Math.Max(_nextId, (long)contact["id"] + 1);
            }
        }

        internal void Remove(Session session)
        {
            lock (_gate)
            {
                _sessions.Remove(session);
            }
        }

        // Events (calls, presence, chat) go to the newest connected add-in after the reply; replies go to the asking one.
        private void Event(string type, JsonObject payload)
        {
            _events.Add((type, payload));
        }

        private void SendEvents()
        {
            foreach (var item in _events)
            {
                if (_sessions.Count == 0)
                {
                    Program.Print("Kein Add-in verbunden; " + item.Type + " nicht gesendet.");
                    continue;
                }

                _sessions[_sessions.Count - 1].Post(item.Type, item.Payload);
            }

            _events.Clear();
        }

        internal void Handle(Session session, string text)
        {
            JsonObject message, payload;
            string type, id;
            try
            {
                message = JsonNode.Parse(text).AsObject();
                type = (string)message["type"];
                id = (string)message["id"];
                payload = message["payload"].AsObject();
                if ((int)message["version"] != 2 || type == null || id == null)
                {
                    throw new FormatException();
                }
            }
            catch (Exception)
            {
                Program.Print("<- ungültige Nachricht verworfen");
                return;
            }

            Program.PrintMessage("<-", type, payload);
            lock (_gate)
            {
                string error = type == "hello" || _sessions.Contains(session) ? Dispatch(session, type, id, payload) : "NOT_READY";
                if (error != null)
                {
                    _events.Clear();
                    session.Post("error", new JsonObject { ["replyTo"] = id, ["code"] = error });
                }

                SendEvents();
            }
        }

        // Returns an error code, or null when the command was answered.
        private string Dispatch(Session session, string type, string id, JsonObject payload)
        {
            switch (type)
            {
                case "hello":
                    if ((int?)payload["protocolVersion"] != 2)
                    {
                        return "UNSUPPORTED_VERSION";
                    }

                    session.Post("helloAck", new JsonObject
                    {
                        ["replyTo"] = id, ["protocolVersion"] = 2, ["serverVersion"] = "desktop-stand-in/1.0",
                        ["capabilities"] = new JsonArray(Capabilities.Select(item => (JsonNode)item).ToArray())
                    });
                    _sessions.Remove(session);
                    _sessions.Add(session);
                    session.Post("presence", Presence());
                    return null;
                case "outlookContacts":
                    ReceiveOutlookContacts(payload);
                    return null;
                case "foreground":
                    Program.Print("Outlook-Seitenleiste im Vordergrund: " + ((bool)payload["active"] ? "ja" : "nein"));
                    break;
                case "focusApp":
                    Program.Print("Desktop-App wird in den Vordergrund geholt.");
                    break;
                case "dial":
                case "hangup":
                case "answerCall":
                case "rejectCall":
                case "setHold":
                case "setMute":
                case "sendDtmf":
                case "createContact":
                case "updateContact":
                case "deleteContact":
                    string error = type.EndsWith("Contact") ? WriteContact(type, payload) : CallCommand(type, payload);
                    if (error != null)
                    {
                        return error;
                    }

                    break;
                case "requestCallHistory":
                    session.Post("ack", Reply(id));
                    session.Post("callHistory", new JsonObject { ["items"] = ArrayOf(_history.AsEnumerable().Reverse()), ["truncated"] = false });
                    return null;
                case "requestChatConversations":
                case "openChat":
                case "sendChat":
                    return ChatCommand(session, type, id, payload);
                case "requestContactsMeta":
                    session.Post("ack", Reply(id));
                    session.Post("contactsMeta", new JsonObject
                    {
                        ["anrede"] = Options(Salutations), ["nummerTypen"] = Options(NumberTypes), ["notizenMaxLen"] = NotesMaxLength
                    });
                    return null;
                case "requestContacts":
                    session.Post("ack", Reply(id));
                    SendContacts(session, ((string)payload["query"] ?? string.Empty).Trim());
                    return null;
                default:
                    return "UNKNOWN_COMMAND";
            }

            session.Post("ack", Reply(id));
            return null;
        }

        private string CallCommand(string type, JsonObject payload)
        {
            string callId = (string)payload["callId"];
            switch (type)
            {
                case "dial":
                    string number = ((string)payload["number"] ?? string.Empty).Trim();
                    if (_call != null)
                    {
                        return "CALL_IN_PROGRESS";
                    }

                    if (!PhoneNumber.IsMatch(number))
                    {
                        return "INVALID_NUMBER";
                    }

                    _call = new Call(number, NameFor(number), false) { State = "dialing" };
                    break;
                case "hangup":
                    if (_call == null || _call.Id != callId)
                    {
                        return "CALL_NOT_FOUND";
                    }

                    EndCall(_call.ConnectedAt != null ? "answered" : "missed");
                    return null;
                case "answerCall":
                case "rejectCall":
                    if (_call == null || _call.Id != callId || !_call.Incoming || _call.State != "ringing")
                    {
                        return "CALL_NOT_FOUND";
                    }

                    if (type == "rejectCall")
                    {
                        EndCall("rejected");
                        return null;
                    }

                    _call.State = "connected";
                    _call.ConnectedAt = DateTime.UtcNow;
                    break;
                case "setHold":
                    if (_call == null || _call.ConnectedAt == null)
                    {
                        return "NO_ACTIVE_CALL";
                    }

                    _call.State = (bool)payload["held"] ? "held" : "connected";
                    break;
                default:
                    if (_call == null)
                    {
                        return "NO_ACTIVE_CALL";
                    }

                    Program.Print(type == "setMute"
                        ? "Mikrofon " + ((bool)payload["muted"] ? "stumm." : "wieder an.")
                        : "DTMF-Ton " + (string)payload["digit"] + " gesendet.");
                    return null;
            }

            Event("callState", _call.ToState());
            return null;
        }

        private void EndCall(string outcome)
        {
            Call call = _call;
            _call = null;
            call.State = "ended";
            JsonObject colleague = FindColleague(call.Number);
            _history.Add(new JsonObject
            {
                ["id"] = _nextId++, ["direction"] = call.Incoming ? "in" : "out", ["state"] = outcome, ["number"] = call.Number,
                ["name"] = call.Name, ["extension"] = colleague == null ? string.Empty : (string)colleague["extension"],
                ["startedAt"] = call.StartedAt.ToString("O"),
                ["durationSeconds"] = call.ConnectedAt == null ? 0 : (int)(DateTime.UtcNow - call.ConnectedAt.Value).TotalSeconds,
                ["isGroupCall"] = false, ["answeredByName"] = string.Empty
            });
            Event("callState", call.ToState());
        }

        private string ChatCommand(Session session, string type, string id, JsonObject payload)
        {
            if (type == "requestChatConversations")
            {
                var items = new JsonArray();
                foreach (JsonObject colleague in _colleagues)
                {
                    List<JsonObject> messages;
                    if (_chats.TryGetValue((string)colleague["extension"], out messages) && messages.Count > 0)
                    {
                        items.Add(new JsonObject
                        {
                            ["peerId"] = (string)colleague["id"], ["peerExtension"] = (string)colleague["extension"],
                            ["peerName"] = (string)colleague["displayName"], ["peerOnline"] = (string)colleague["status"] != "offline",
                            ["lastBody"] = (string)messages[^1]["body"], ["lastAt"] = (string)messages[^1]["sentAt"],
                            ["unread"] = messages.Count(item => !(bool)item["fromMe"] && item["readAt"] == null)
                        });
                    }
                }

                session.Post("ack", Reply(id));
                session.Post("chatConversations", new JsonObject { ["items"] = items });
                return null;
            }

            string extension = (string)payload["peerExtension"];
            if (FindColleague(extension) == null)
            {
                return "PEER_NOT_FOUND";
            }

            List<JsonObject> chat = Chat(extension);
            if (type == "openChat")
            {
                foreach (JsonObject item in chat.Where(item => !(bool)item["fromMe"] && item["readAt"] == null))
                {
                    item["readAt"] = DateTime.UtcNow.ToString("O");
                }

                session.Post("ack", Reply(id));
                session.Post("chatMessages", new JsonObject { ["peerExtension"] = extension, ["items"] = ArrayOf(chat) });
                return null;
            }

            string body = ((string)payload["body"] ?? string.Empty).Trim();
            if (body.Length == 0 || body.Length > 4000)
            {
                return "INVALID_MESSAGE";
            }

            JsonObject message = ChatMessage(true, body);
            chat.Add(message);
            session.Post("ack", Reply(id));
            session.Post("chatMessage", new JsonObject { ["peerExtension"] = extension, ["item"] = message.DeepClone() });
            return null;
        }

        private List<JsonObject> Chat(string extension)
        {
            List<JsonObject> chat;
            if (!_chats.TryGetValue(extension, out chat))
            {
                chat = new List<JsonObject>();
                _chats[extension] = chat;
            }

            return chat;
        }

        private JsonObject ChatMessage(bool fromMe, string body)
        {
            string now = DateTime.UtcNow.ToString("O");
            return new JsonObject
            {
                ["id"] = "m" + _nextId++, ["fromMe"] = fromMe, ["body"] = body, ["sentAt"] = now,
                ["deliveredAt"] = now, ["readAt"] = fromMe ? now : null
            };
        }

        private void SendContacts(Session session, string query)
        {
            string digits = Digits(query);
            List<JsonObject> found = _contacts
                .Select(ContactItem)
                .Where(item => query.Length == 0
                    || ((string)item["name"]).Contains(query, StringComparison.OrdinalIgnoreCase)
                    || ((string)item["company"]).Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item["numbers"].AsArray().Any(number => ((string)number["number"]).Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (digits.Length > 0 && Digits((string)number["number"]).Contains(digits))))
                .ToList();

            // Chunks stay well under 64 KiB per message.
            var chunks = new List<JsonArray> { new JsonArray() };
            int size = 0;
            foreach (JsonObject item in found)
            {
                int itemSize = System.Text.Encoding.UTF8.GetByteCount(item.ToJsonString(Program.Json));
                if (size + itemSize > 60000 && chunks[^1].Count > 0)
                {
                    chunks.Add(new JsonArray());
                    size = 0;
                }

                chunks[^1].Add(item);
                size += itemSize + 1;
            }

            for (int index = 0; index < chunks.Count; index++)
            {
                session.Post("contacts", new JsonObject
                {
                    ["items"] = chunks[index], ["truncated"] = false, ["total"] = found.Count,
                    ["chunk"] = new JsonObject { ["number"] = index + 1, ["total"] = chunks.Count }
                });
            }
        }

        private static JsonObject ContactItem(JsonObject contact)
        {
            string first = (string)contact["vorname"], last = (string)contact["nachname"], company = (string)contact["firma"];
            string name = (first + " " + last).Trim();
            string sortName = last.Length > 0 ? last : (first.Length > 0 ? first : company);
            var numbers = new JsonArray();
            var callable = new JsonArray();
            foreach (JsonNode number in contact["numbers"].AsArray())
            {
                string typ = (string)number["typ"];
                Func<JsonObject> entry = () => new JsonObject
                {
                    ["typ"] = typ, ["label"] = NumberTypes.First(item => item.Key == typ).Label, ["number"] = (string)number["nummer"]
                };
                numbers.Add(entry());
                if (typ != "fax")
                {
                    callable.Add(entry());
                }
            }

            char letter = char.ToUpperInvariant(sortName.FirstOrDefault());
            return new JsonObject
            {
                ["id"] = (long)contact["id"], ["name"] = name.Length > 0 ? name : company, ["company"] = company,
                ["numbers"] = numbers, ["callableNumbers"] = callable,
                ["initials"] = string.Concat(new[] { first, last, company }.Where(part => part.Length > 0).Take(2).Select(part => char.ToUpperInvariant(part[0]))),
                ["sortLastName"] = sortName, ["sortFirstName"] = first, ["sortCompany"] = company,
                ["letter"] = letter >= 'A' && letter <= 'Z' ? letter.ToString() : "#",
                ["anrede"] = (string)contact["anrede"], ["vorname"] = first, ["nachname"] = last, ["email"] = (string)contact["email"],
                ["strasse"] = (string)contact["strasse"], ["plz"] = (string)contact["plz"], ["ort"] = (string)contact["ort"],
                ["notizen"] = (string)contact["notizen"]
            };
        }

        private string WriteContact(string type, JsonObject payload)
        {
            JsonObject existing = null;
            if (type != "createContact")
            {
                long id = payload["id"] == null ? -1 : (long)payload["id"];
                existing = _contacts.FirstOrDefault(item => (long)item["id"] == id);
                if (existing == null)
                {
                    return "CONTACT_NOT_FOUND";
                }
            }

            if (type == "deleteContact")
            {
                _contacts.Remove(existing);
                Program.Print("Kontakt " + existing["id"] + " gelöscht.");
                return null;
            }

            var contact = payload["contact"] as JsonObject;
            string invalid = contact == null ? "contact" : ValidateContact(contact);
            if (invalid != null)
            {
                Program.Print("Kontakt abgelehnt: " + invalid + " ungültig.");
                return "INVALID_CONTACT";
            }

            contact = contact.DeepClone().AsObject();
            contact["id"] = existing == null ? _nextId++ : (long)existing["id"];
            if (existing != null)
            {
                _contacts[_contacts.IndexOf(existing)] = contact;
            }
            else
            {
                _contacts.Add(contact);
            }

            Program.Print("Kontakt " + contact["id"] + (existing == null ? " angelegt." : " geändert."));
            return null;
        }

        private static string ValidateContact(JsonObject contact)
        {
            foreach (string field in new[] { "anrede", "vorname", "nachname", "firma", "email", "strasse", "plz", "ort", "notizen" })
            {
                if (!(contact[field] is JsonValue value) || !value.TryGetValue(out string _))
                {
                    return field;
                }
            }

            if (!Salutations.Any(item => item.Key == (string)contact["anrede"]))
            {
                return "anrede";
            }

            if (((string)contact["vorname"] + (string)contact["nachname"] + (string)contact["firma"]).Trim().Length == 0)
            {
                return "name";
            }

            string email = (string)contact["email"];
            if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return "email";
            }

            if (((string)contact["notizen"]).Length > NotesMaxLength)
            {
                return "notizen";
            }

            var numbers = contact["numbers"] as JsonArray;
            if (numbers == null || numbers.Count < 1 || numbers.Count > 50 || numbers.Any(number =>
                !NumberTypes.Any(item => item.Key == (string)number?["typ"]) || !PhoneNumber.IsMatch((string)number["nummer"] ?? string.Empty)))
            {
                return "numbers";
            }

            return null;
        }

        private void ReceiveOutlookContacts(JsonObject payload)
        {
            var items = payload["items"].AsArray()
                .Select(item => ((string)item["name"], item["numbers"].AsArray().Select(number => (string)number).ToList()))
                .ToList();
            JsonNode chunk = payload["chunk"];
            if (chunk == null)
            {
                _outlookContacts = items;
                Program.Print("Outlook-Kontakte empfangen: " + items.Count + ".");
                return;
            }

            int number = (int)chunk["number"], total = (int)chunk["total"];
            if (number == 1)
            {
                _outlookChunks = new List<(string, List<string>)>();
            }
            else if (number != _outlookNextChunk)
            {
                Program.Print("Outlook-Kontaktblock " + number + " außer der Reihe verworfen.");
                return;
            }

            _outlookChunks.AddRange(items);
            _outlookNextChunk = number + 1;
            if (number == total)
            {
                _outlookContacts = _outlookChunks;
                Program.Print("Outlook-Kontakte empfangen: " + _outlookContacts.Count + " von " + (int)payload["total"] + " in " + total + " Blöcken.");
            }
        }

        internal void RunTyped(string line)
        {
            string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            lock (_gate)
            {
                RunTypedLocked(parts);
                SendEvents();
            }
        }

        private void RunTypedLocked(string[] parts)
        {
            switch (parts[0])
            {
                case "incoming" when parts.Length >= 2:
                    if (_call != null)
                    {
                        Program.Print("Es läuft bereits ein Anruf.");
                        return;
                    }

                    _call = new Call(parts[1], parts.Length > 2 ? parts[2] : NameFor(parts[1]), true) { State = "ringing" };
                    Event("incomingCall", new JsonObject { ["callId"] = _call.Id, ["number"] = _call.Number, ["name"] = _call.Name });
                    return;
                case "answer":
                    if (_call == null || _call.Incoming || _call.State != "dialing")
                    {
                        Program.Print("Kein abgehender Anruf wartet auf Annahme.");
                        return;
                    }

                    _call.State = "connected";
                    _call.ConnectedAt = DateTime.UtcNow;
                    Event("callState", _call.ToState());
                    return;
                case "hangup":
                    if (_call == null)
                    {
                        Program.Print("Kein Anruf aktiv.");
                        return;
                    }

                    EndCall(_call.ConnectedAt != null ? "answered" : "missed");
                    return;
                case "presence" when parts.Length == 3:
                    JsonObject colleague = FindColleague(parts[1]);
                    if (colleague == null || !Statuses.Contains(parts[2]))
                    {
                        Program.Print("Unbekannte Nebenstelle oder Status (" + string.Join("|", Statuses) + ").");
                        return;
                    }

                    colleague["status"] = parts[2];
                    _presenceRevision++;
                    Event("presence", Presence());
                    return;
                case "chat" when parts.Length == 3 && FindColleague(parts[1]) != null:
                    JsonObject message = ChatMessage(false, parts[2]);
                    Chat(parts[1]).Add(message);
                    Event("chatMessage", new JsonObject { ["peerExtension"] = parts[1], ["item"] = message.DeepClone() });
                    return;
                case "outlook":
                    Event("requestOutlookContacts", new JsonObject());
                    return;
                case "status":
                    Program.Print("Add-ins verbunden: " + _sessions.Count + "; Anruf: "
                        + (_call == null ? "keiner" : _call.State + " " + _call.Number + " " + _call.Name)
                        + "; Kollegen: " + string.Join(", ", _colleagues.Select(item => item["extension"] + " " + item["status"]))
                        + "; Kontakte: " + _contacts.Count + "; Outlook-Kontakte: " + _outlookContacts.Count
                        + "; Anrufliste: " + _history.Count + ".");
                    return;
                default:
                    Program.Print("Befehle: incoming <Nummer> [Name], answer, hangup, presence <Nebenstelle> <Status>, "
                        + "chat <Nebenstelle> <Text>, outlook, status, quit");
                    return;
            }
        }

        private JsonObject Presence()
        {
            return new JsonObject
            {
                ["mode"] = "snapshot", ["revision"] = _presenceRevision, ["truncated"] = false, ["list"] = ArrayOf(_colleagues)
            };
        }

        private JsonObject FindColleague(string extension)
        {
            return _colleagues.FirstOrDefault(item => (string)item["extension"] == extension);
        }

        // Names a number from the Outlook contacts first, then the own contacts, then the colleagues.
        private string NameFor(string number)
        {
            string digits = Digits(number);
            foreach (var outlook in _outlookContacts)
            {
                if (digits.Length > 0 && outlook.Numbers.Any(item => Digits(item) == digits))
                {
                    return outlook.Name;
                }
            }

            JsonObject contact = _contacts.Select(ContactItem).FirstOrDefault(item =>
                digits.Length > 0 && item["numbers"].AsArray().Any(entry => Digits((string)entry["number"]) == digits));
            JsonObject colleague = FindColleague(number);
            return contact != null ? (string)contact["name"] : colleague != null ? (string)colleague["displayName"] : string.Empty;
        }

        private static string Digits(string value)
        {
            return new string(value.Where(char.IsDigit).ToArray());
        }

        private static JsonObject Reply(string id)
        {
            return new JsonObject { ["replyTo"] = id };
        }

        private static JsonArray ArrayOf(IEnumerable<JsonObject> items)
        {
            return new JsonArray(items.Select(item => (JsonNode)item.DeepClone()).ToArray());
        }

        private static JsonArray Options((string Key, string Label)[] options)
        {
            return new JsonArray(options.Select(item => (JsonNode)new JsonObject { ["key"] = item.Key, ["label"] = item.Label }).ToArray());
        }

        private sealed class Call
        {
            internal Call(string number, string name, bool incoming)
            {
                Id = Guid.NewGuid().ToString("D");
                Number = number;
                Name = name;
                Incoming = incoming;
                StartedAt = DateTime.UtcNow;
            }

            internal string Id { get; }
            internal string Number { get; }
            internal string Name { get; }
            internal bool Incoming { get; }
            internal DateTime StartedAt { get; }
            internal DateTime? ConnectedAt { get; set; }
            internal string State { get; set; }

            internal JsonObject ToState()
            {
                return new JsonObject { ["callId"] = Id, ["state"] = State, ["number"] = Number, ["name"] = Name };
            }
        }
    }
}
