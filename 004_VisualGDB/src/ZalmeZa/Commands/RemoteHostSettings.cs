using System;
using System.Collections.Generic;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// Names a machine that commands run on. As a URL it reads scheme://[user@]host, with the
    /// transport given as ;Transport after the host when it is not SSH; a path may follow after
    /// the first '/'.
    /// </summary>
    public class RemoteHostSettings
    {
        public string HostName;
        public string UserName;
        public TransportType Transport;

        /// <summary>
        /// Stands for the machine that builds the project, whichever it is.
        /// </summary>
        public static RemoteHostSettings BuildMachineShortcut
        {
            get { return new RemoteHostSettings { HostName = "BuildMachine", Transport = TransportType.BuiltinShortcut }; }
        }

        /// <summary>
        /// A host needs a transport and, except for the Linux subsystem, a host name.
        /// </summary>
        public bool Valid
        {
            get { return Transport != TransportType.None && (Transport == TransportType.LinuxSubsystem || !string.IsNullOrEmpty(HostName)); }
        }

        public static bool IsValid(RemoteHostSettings host)
        {
            return host != null && host.Valid;
        }

        /// <summary>
        /// Two hosts that are both missing or invalid are equal; otherwise the transport, the host
        /// name (ignoring case) and the user name must match.
        /// </summary>
        public static bool AreEqual(RemoteHostSettings left, RemoteHostSettings right)
        {
            bool leftValid = IsValid(left), rightValid = IsValid(right);
            if (!leftValid || !rightValid)
                return leftValid == rightValid;
            return left.Transport == right.Transport
                && string.Equals(left.HostName, right.HostName, StringComparison.OrdinalIgnoreCase)
                && left.UserName == right.UserName;
        }

        public static bool ExtractHostName(RemoteHostSettings host, out string hostName)
        {
            hostName = IsValid(host) ? host.HostName : null;
            return !string.IsNullOrEmpty(hostName);
        }

        public static string GetUserFriendlyComputerName(RemoteHostSettings host)
        {
            if (!IsValid(host))
                return "this computer";
            if (host.Transport == TransportType.LinuxSubsystem)
                return "the Linux subsystem";
            return host.ToString();
        }

        public string GetURLQualifier(string scheme)
        {
            string result = scheme + "://";
            if (!string.IsNullOrEmpty(UserName))
                result += Uri.EscapeDataString(UserName) + "@";
            result += Uri.EscapeDataString(HostName ?? "");
            if (Transport != TransportType.SSH)
                result += ";" + Transport;
            return result;
        }

        /// <summary>
        /// Reads a URL made by GetURLQualifier, with any path after it. A null scheme accepts any
        /// scheme. Returns null when the text is no such URL; <paramref name="path"/> then gets the
        /// text unchanged.
        /// </summary>
        public static RemoteHostSettings TryParseURL(string scheme, string url, out string path)
        {
            path = url;
            if (string.IsNullOrEmpty(url))
                return null;

            int idx = url.IndexOf("://", StringComparison.Ordinal);
            if (idx <= 0 || (scheme != null && !string.Equals(url.Substring(0, idx), scheme, StringComparison.OrdinalIgnoreCase)))
                return null;

            string rest = url.Substring(idx + 3);
            int slash = rest.IndexOf('/');
            string authority = slash < 0 ? rest : rest.Substring(0, slash);
            string remotePath = slash < 0 ? "" : rest.Substring(slash);

            var result = new RemoteHostSettings { Transport = TransportType.SSH };
            int semicolon = authority.IndexOf(';');
            if (semicolon >= 0)
            {
                TransportType transport;
                if (!Enum.TryParse(authority.Substring(semicolon + 1), out transport))
                    return null;
                result.Transport = transport;
                authority = authority.Substring(0, semicolon);
            }

            int at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                result.UserName = Uri.UnescapeDataString(authority.Substring(0, at));
                authority = authority.Substring(at + 1);
            }
            result.HostName = Uri.UnescapeDataString(authority);

            if (!result.Valid)
                return null;
            path = remotePath;
            return result;
        }

        /// <summary>
        /// Stores a host in a parameter dictionary as three entries under a common prefix
        /// (prefix + "HostName", "UserName", "Transport"). An invalid or missing host stores
        /// nothing, so the dictionary then stands for this computer.
        /// </summary>
        public static void Serialize(RemoteHostSettings host, Dictionary<string, string> dict, string prefix)
        {
            if (!IsValid(host))
                return;
            dict[prefix + "HostName"] = host.HostName ?? "";
            dict[prefix + "UserName"] = host.UserName ?? "";
            dict[prefix + "Transport"] = host.Transport.ToString();
        }

        /// <summary>
        /// Reads a host stored by <see cref="Serialize"/>. Returns null (this computer) when the
        /// entries are missing, name an unknown transport or do not make a valid host.
        /// </summary>
        public static RemoteHostSettings DeserializeRemoteHostMapping(Dictionary<string, string> dict, string prefix)
        {
            string transport, hostName, userName;
            TransportType type;
            if (dict == null || !dict.TryGetValue(prefix + "Transport", out transport) || !Enum.TryParse(transport, out type))
                return null;
            dict.TryGetValue(prefix + "HostName", out hostName);
            dict.TryGetValue(prefix + "UserName", out userName);
            var host = new RemoteHostSettings { HostName = hostName, UserName = string.IsNullOrEmpty(userName) ? null : userName, Transport = type };
            return host.Valid ? host : null;
        }

        /// <summary>
        /// The name under which a host selector lists the host (RemoteHostSelector.TrySelectMatchingEntry).
        /// </summary>
        public string ShortName => ToString();

        public override string ToString()
        {
            if (Transport == TransportType.LinuxSubsystem)
                return "Linux subsystem";
            if (string.IsNullOrEmpty(UserName))
                return HostName;
            return UserName + "@" + HostName;
        }
    }
}
