/*
 * Holds what a license grants and its dates, and converts them to and from the line-based
 * key=value text that TokenCodec signs and verifies byte for byte. ToPayload writes the fields in
 * a fixed order with dates as Unix seconds. FromPayload reads them back by key name, so the two
 * must agree on key names and on the version number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OBNEVAN.Licensing
{
    /// <summary>
    /// What a license grants. The signature makes it unforgeable.
    /// DeviceHash locks it to one machine.
    /// </summary>
    public sealed class LicenseToken
    {
        /// <summary>
        /// Written as the v= line; FromPayload rejects any payload whose v value is not exactly
        /// this number, including one with no v line at all.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Unix epoch in UTC; both Unix and FromPayload count seconds from it, so parsed dates come
        /// back with UTC kind.
        /// </summary>
        private static readonly DateTime Epoch =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string   Email      = "";
        public string   LicenseId  = "";   // serial / key id
        public string   Type       = "";   // e.g. "yearly", "monthly", "trial"
        public string   DeviceHash = "";   // bound machine
        public DateTime IssuedAt;
        /// <summary>After this, the token asks for an online refresh (sync).</summary>
        public DateTime RefreshDue;
        /// <summary>Hard ceiling: after this, offline use is no longer allowed.</summary>
        public DateTime ValidUntil;
        /// <summary>The entitlement end date (license expiry). Null = no end date.</summary>
        public DateTime? ExpiresAt;
        public string[] Features = new string[0];

        /// <summary>
        /// Matches ignoring case, and a "*" entry grants every name; an empty Features array grants
        /// nothing.
        /// </summary>
        public bool HasFeature(string f) =>
            Features.Any(x => x == "*" || string.Equals(x, f, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Converts to UTC first, then truncates to whole seconds: 1.9 seconds after the epoch
        /// becomes 1, so a round trip drops fractions of a second.
        /// </summary>
        static long Unix(DateTime d) => (long)(d.ToUniversalTime() - Epoch).TotalSeconds;

        /// <summary>Canonical payload — what gets signed (independent of JSON).</summary>
        public string ToPayload()
        {
            // Strips CR and LF so no field can end its line early or add an extra key line; null
            // becomes empty.
            Func<string, string> e = s => (s ?? "").Replace("\r", "").Replace("\n", "");
            var sb = new StringBuilder();
            sb.Append("v=").Append(FormatVersion).Append('\n');
            sb.Append("email=").Append(e(Email).ToLowerInvariant()).Append('\n');
            sb.Append("license=").Append(e(LicenseId)).Append('\n');
            sb.Append("type=").Append(e(Type)).Append('\n');
            sb.Append("device=").Append(e(DeviceHash)).Append('\n');
            sb.Append("iat=").Append(Unix(IssuedAt).ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("refresh=").Append(Unix(RefreshDue).ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("valid=").Append(Unix(ValidUntil).ToString(CultureInfo.InvariantCulture)).Append('\n');
            // A null ExpiresAt is written as an empty value, which FromPayload reads back as null.
            sb.Append("exp=").Append(ExpiresAt.HasValue
                ? Unix(ExpiresAt.Value).ToString(CultureInfo.InvariantCulture) : "").Append('\n');
            // Names are comma-joined without escaping, and FromPayload drops empty entries when it
            // splits them again.
            sb.Append("features=").Append(string.Join(",", Features.Select(e))).Append('\n');
            return sb.ToString();
        }

        public static LicenseToken FromPayload(string payload)
        {
            var map = new Dictionary<string, string>();
            // Splits on LF only. Each key is the text before the first '=', so values may
            // themselves contain '='. Lines with no key, such as the trailing empty line, are
            // skipped, and a repeated key keeps its last value.
            foreach (var line in payload.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
            }
            Func<string, string> get = k => map.TryGetValue(k, out var v) ? v : null;
            // A missing date key yields null, which long.Parse rejects by throwing, so iat,
            // refresh and valid are required.
            Func<string, DateTime> t = k => Epoch.AddSeconds(
                long.Parse(get(k), CultureInfo.InvariantCulture));

            if (get("v") != FormatVersion.ToString(CultureInfo.InvariantCulture))
                throw new FormatException("unknown license format");
            var exp = get("exp");
            return new LicenseToken
            {
                Email = get("email") ?? "", LicenseId = get("license") ?? "",
                Type = get("type") ?? "",   DeviceHash = get("device") ?? "",
                IssuedAt = t("iat"), RefreshDue = t("refresh"), ValidUntil = t("valid"),
                ExpiresAt = string.IsNullOrEmpty(exp) ? (DateTime?)null : t("exp"),
                Features = (get("features") ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
            };
        }
    }
}
