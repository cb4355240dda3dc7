using System;
using System.Collections.Generic;
using System.Linq;
using Wiry.Base32;

namespace MagHubShared
{
    public class MagHubConfigUrl
    {
        const string MODE_MAGNETO = "magneto";
        const string MODE_SENTINEL = "sentinel";
        const string MODE_AUTOSENTINEL = "autosentinel";

        /// <summary>
        /// Mode-to-text map used by ToUri; a mode missing here makes ToUri throw
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<MagHubConfigMode, string> MagHubConfigModeStrs = new Dictionary<MagHubConfigMode, string>
        {
            { MagHubConfigMode.Magneto, MODE_MAGNETO },
            { MagHubConfigMode.Sentinel, MODE_SENTINEL },
            { MagHubConfigMode.AutoSentinel, MODE_AUTOSENTINEL },
        };

        /// <summary>
        /// Reverse map used by TryParse; keys are lowercase because TryParse lowercases the whole
        /// link before lookup.
        /// </summary>
        static readonly Dictionary<string, MagHubConfigMode> MagHubConfigModeEnums = new Dictionary<string, MagHubConfigMode>
        {
            { MODE_MAGNETO, MagHubConfigMode.Magneto },
            { MODE_SENTINEL, MagHubConfigMode.Sentinel },
            { MODE_AUTOSENTINEL, MagHubConfigMode.AutoSentinel },
        };

        /// <summary>
        /// IsMagnetoConfigOrActivationUrl accepts any string starting with this text, compared
        /// ordinally and therefore case-sensitively.
        /// </summary>
        public const string ENABLE_CONTROLLER_COMMAND = "pingplotter://cloudconnect/activate";

        /// <summary>
        /// Folds mode, ID, key and each server in order into one value by multiply-by-397 then XOR;
        /// unchecked lets the multiplication wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = ((int)Mode);
                hashCode = (hashCode * 397) ^ (UniqueID != null ? UniqueID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SecurityKey != null ? SecurityKey.GetHashCode() : 0);
                // MagHubServers is non-null for every instance, because Create iterates it before
                // construction and TryParse passes a built array.
                foreach (var server in MagHubServers)
                {
                    hashCode = (hashCode * 397) ^ (server != null ? server.GetHashCode() : 0);
                }
                return hashCode;
            }
        }

        public MagHubConfigMode Mode { get; private set; }
        public string UniqueID { get; private set; }
        public string SecurityKey { get; private set; }
        public Uri[] MagHubServers { get; private set; }

        private MagHubConfigUrl(MagHubConfigMode mode, string uniqueID, string securityKey, Uri[] magHubServers)
        {
            Mode = mode;
            UniqueID = uniqueID;
            SecurityKey = securityKey;
            MagHubServers = magHubServers;
        }

        /// <summary>
        /// Rejects a server whose scheme is not http or https; an empty array passes this check,
        /// but TryParse rejects any link without a server.
        /// </summary>
        public static MagHubConfigUrl Create(MagHubConfigMode mode, string uniqueID, string securityKey, Uri[] magHubServers)
        {
            foreach (var uri in magHubServers)
            {
                if (uri.Scheme != "http" && uri.Scheme != "https")
                {
                    throw new ArgumentException("uri argument must have an http or https scheme");
                }
            }
            return new MagHubConfigUrl(mode, uniqueID, securityKey, magHubServers);
        }

        /// <summary>
        /// Equals relies on this string, so everything that affects the rendered link affects
        /// equality.
        /// </summary>
        public override string ToString()
        {
            return ToUri().OriginalString;
        }

        /// <summary>
        /// Create a Uri representing this config, which can be sent to a human somewhere (like Magneto Administrator).
        /// Example: returns "pingplotter://maghub/?mode=magneto&id=23dsa...&key=g4aardf...&server=scheme://host:port/path (+more)"
        /// </summary>
        public Uri ToUri()
        {
            // pingplotter://maghub/?mode=magneto&id=23dsa...&key=g4aardf...&server=scheme://host:port/path&addl_servers=https://host:port/path;http://host:port/path
            var ub = new UriBuilder("pingplotter", "maghub");
            var queryParts = new Dictionary<string, string>();
            queryParts.Add("mode", MagHubConfigModeStrs[Mode]);
            queryParts.Add("id", UniqueID);
            queryParts.Add("key", SecurityKey);
            queryParts.Add("server", MagHubServers.FirstOrDefault()?.ToString().TrimEnd('/'));
            if (MagHubServers.Length > 1)
            {
                // Remaining servers keep their ToString form and are joined with ';', e.g. servers
                // B and C give "B;C".
                queryParts["addl_servers"] = string.Join(";", MagHubServers.Skip(1).Select(mhs => mhs.ToString()).ToArray());
            }
            ub.SetQuery(queryParts);
            return new Uri(ub.ToString());
        }

        /// <summary>
        /// Two configs are equal only if mode, ID, key and the ordered server list render
        /// identically, so the same servers in another order are unequal.
        /// </summary>
        protected bool Equals(MagHubConfigUrl other)
        {
            return other.ToString() == this.ToString();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact runtime type must match, so a derived instance never equals a base instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((MagHubConfigUrl)obj);
        }

        public static bool operator ==(MagHubConfigUrl a, MagHubConfigUrl b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            // Nulls are handled here because Equals(MagHubConfigUrl) would dereference a null
            // other.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(MagHubConfigUrl a, MagHubConfigUrl b)
        {
            return !(a == b);
        }

        public static bool TryParse(string configUrl, out MagHubConfigUrl config)
        {
            config = null;
            if (string.IsNullOrEmpty(configUrl))
                return false;

            Uri uri;
            // The whole link is lowercased first, so scheme and host checks ignore case and the
            // stored id, key and server values come back lowercase.
            if (!Uri.TryCreate(configUrl.ToLowerInvariant(), UriKind.Absolute, out uri))
                return false;

            if (uri.Scheme != "pingplotter")
                return false;

            if (uri.Host != "maghub")
                return false;

            // parse query parts
            var queryParams = uri.Query.TrimStart('?')
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(new[] { '=' }, 2))
                .ToDictionary(parts => parts[0], parts => parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : null);
            // A missing parameter, or one without '=', leaves its variable null. A repeated parameter name makes the
            // ToDictionary call above throw.
            string modeStr;
            queryParams.TryGetValue("mode", out modeStr);
            string id;
            queryParams.TryGetValue("id", out id);
            string key;
            queryParams.TryGetValue("key", out key);
            string server;
            queryParams.TryGetValue("server", out server);
            string addlServers;
            queryParams.TryGetValue("addl_servers", out addlServers);

            // addl_servers is the only optional parameter.
            if (string.IsNullOrEmpty(modeStr) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(server))
                return false;

            var serverUris = new List<Uri>();
            Uri serverUri;
            // A server that is not absolute or not http/https is skipped, not treated as failure.
            if (Uri.TryCreate(server, UriKind.Absolute, out serverUri))
            {
                if (serverUri.Scheme == "http" || serverUri.Scheme == "https")
                {
                    serverUris.Add(new UriBuilder(serverUri.Scheme, serverUri.Host, serverUri.Port, serverUri.AbsolutePath).Uri);
                }
            }
            if (!string.IsNullOrEmpty(addlServers))
            {
                // Empty entries such as those from "a;;b" are dropped; each remaining entry passes
                // the same checks as the main server.
                foreach (var addlServerUrl in addlServers.Split(';').Where(str => !string.IsNullOrEmpty(str)))
                {
                    Uri addlServerUri;
                    if (Uri.TryCreate(addlServerUrl, UriKind.Absolute, out addlServerUri))
                    {
                        if (addlServerUri.Scheme == "http" || addlServerUri.Scheme == "https")
                        {
                            serverUris.Add(new UriBuilder(addlServerUri.Scheme, addlServerUri.Host, addlServerUri.Port, addlServerUri.AbsolutePath).Uri);
                        }
                    }
                }
            }
            // Parsing fails only when no server at all survived the checks above.
            if (serverUris.Count == 0)
            {
                return false;
            }

            MagHubConfigMode mode;
            if (!MagHubConfigModeEnums.TryGetValue(modeStr, out mode))
                return false;

            try
            {
                // The ID must decode to at least one byte; any exception thrown while decoding is
                // reported as false.
                if (Base32Encoding.ZBase32.ToBytes(id).Length == 0)
                    return false;
            }
            catch
            {
                return false;
            }

            try
            {
                if (Base32Encoding.ZBase32.ToBytes(key).Length == 0)
                    return false;
            }
            catch
            {
                return false;
            }

            // Stores the lowercased text of id and key, not their decoded bytes.
            config = new MagHubConfigUrl(mode, id, key, serverUris.ToArray());
            return true;
        }

        public static bool IsMagnetoConfigOrActivationUrl(string url)
        {
            MagHubConfigUrl config;
            MagHubConfigUrl.TryParse(url, out config);
            // A link parsed in any other mode still counts if it begins with the activation
            // command.
            return (config != null && config.Mode == MagHubConfigMode.Magneto) || url.StartsWith(MagHubConfigUrl.ENABLE_CONTROLLER_COMMAND, StringComparison.Ordinal);
        }
    }
}
