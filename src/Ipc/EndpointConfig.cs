/*
 * Reads a per-user JSON file and turns it into a loopback WebSocket endpoint made of a port and a
 * token. TryLoad checks that the file exists, deserializes it with JavaScriptSerializer and
 * requires "port" and "token" keys. It range-checks the port, matches the token against
 * TokenPattern, and then uses HasExpectedValue to require fixed values for version, transport,
 * host and path. Every failure returns false with a German message rather than throwing.
 * WebSocketUri is built from Port alone, so the host and path it uses are the same constants
 * TryLoad insisted on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BRALEVEX.OutlookAddin.Ipc
{
    internal sealed class EndpointConfig
    {
        /// <summary>
        /// The token must have at least 43 characters, each a letter, digit, underscore or hyphen,
        /// with no upper limit; a 42-character token is rejected.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            "^[A-Za-z0-9_-]{43,}$",
            RegexOptions.CultureInvariant);

        internal int Port { get; private set; }
        internal string Token { get; private set; }

        internal Uri WebSocketUri
        {
            get
            {
                return new Uri(string.Format(
                    CultureInfo.InvariantCulture,
                    "ws://127.0.0.1:{0}/v1/outlook",
                    Port));
            }
        }

        internal static string FilePath
        {
            get
            {
                // Resolves per Windows user to LocalApplicationData\BRALEVEX\ipc.json, so each
                // account reads its own endpoint file.
                return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "BRALEVEX",
                    "ipc.json");
            }
        }

        internal static bool TryLoad(
            out EndpointConfig config,
            out string error)
        {
            // The outputs are cleared first so that every false return leaves config null and
            // every true return leaves error null.
            config = null;
            error = null;
            try
            {
                if (!File.Exists(FilePath))
                {
                    error = "IPC-Konfigurationsdatei fehlt.";
                    return false;
                }
                string json = File.ReadAllText(FilePath);
                var serializer = new JavaScriptSerializer();
                var values = serializer.Deserialize
                    <Dictionary<string, object>>(json);
                if (values == null)
                {
                    error = "IPC-Konfiguration ist leer.";
                    return false;
                }
                object port;
                object token;
                if (!values.TryGetValue("port", out port)
                    || !values.TryGetValue("token", out token))
                {
                    error =
                        "IPC-Konfiguration enthält Port oder Token nicht.";
                    return false;
                }
                // Convert.ToInt32 throws on values such as "abc", and on numbers beyond int range;
                // that lands in the catch below and yields the generic read error.
                int parsedPort = Convert.ToInt32(
                    port,
                    CultureInfo.InvariantCulture);
                string parsedToken = Convert.ToString(
                    token,
                    CultureInfo.InvariantCulture);
                // Accepts only ports from 49152 to 65535 inclusive, so 8080 or 70000 is reported
                // as invalid.
                if (parsedPort < 49152
                    || parsedPort > 65535
                    || string.IsNullOrWhiteSpace(parsedToken)
                    || !TokenPattern.IsMatch(parsedToken))
                {
                    error = "IPC-Konfiguration ist ungültig.";
                    return false;
                }
                // All four keys must be present; a missing key fails just like a wrong value, and
                // string values are compared case-sensitively, so "WebSocket" fails.
                if (!HasExpectedValue(values, "version", 1)
                    || !HasExpectedValue(values, "transport", "websocket")
                    || !HasExpectedValue(values, "host", "127.0.0.1")
                    || !HasExpectedValue(values, "path", "/v1/outlook"))
                {
                    error = "IPC-Konfiguration beschreibt keine unterstützte"
                        + " lokale Schnittstelle.";
                    return false;
                }
                config = new EndpointConfig
                {
                    Port = parsedPort,
                    Token = parsedToken
                };
                return true;
            }
            catch (Exception cause)
            {
                // Only the exception's type name goes into the message (e.g. "(IOException)"); its
                // text and stack are dropped.
                error = "IPC-Konfiguration kann nicht gelesen werden ("
                    + cause.GetType().Name + ").";
                return false;
            }
        }

        /// <summary>
        /// Returns false when the key is absent; for an int expectation it compares numerically,
        /// otherwise it compares the invariant string forms ordinally.
        /// </summary>
        private static bool HasExpectedValue(
            IDictionary<string, object> values,
            string key,
            object expected)
        {
            object found;
            if (!values.TryGetValue(key, out found))
            {
                return false;
            }
            // A numeric expectation accepts anything Convert.ToInt32 can turn into that number, so
            // both 1 and "1" match version 1, while "one" throws and gives false.
            if (expected is int)
            {
                try
                {
                    return Convert.ToInt32(
                        found,
                        CultureInfo.InvariantCulture) == (int)expected;
                }
                catch
                {
                    return false;
                }
            }
            return string.Equals(
                Convert.ToString(found, CultureInfo.InvariantCulture),
                Convert.ToString(expected, CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }
    }
}
