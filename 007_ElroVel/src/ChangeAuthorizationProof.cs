/*
 * Builds and checks HMAC-SHA256 proofs and dot-separated device tickets. ChangeAuthorizationProof
 * signs a fixed label, a time string, a 64-hex token and a device name into a 64-character hex
 * proof, and Matches compares two such proofs. DeviceAccessTicket issues five-part tickets of the
 * form purpose.device.issued.until.signature, where the device is base64url-encoded. It also
 * issues a six-part recovery form that adds a public key hash. Each validator checks the ticket's
 * shape and its 600-second window, then the signature, and decodes the device only after the
 * signature matches. Issuing and validating must use the same key, and both refuse keys shorter
 * than 32 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElroVel
{
    public static class ChangeAuthorizationProof
    {
        /// <summary>
        /// Accepts exactly 64 characters, each 0-9, a-f or A-F, so Sign's uppercase output passes.
        /// </summary>
        public static bool ValidToken(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        public static string Sign(byte[] key, string token, string device, string time)
        {
            // The key must be exactly 32 bytes. A newline is refused in the device because
            // newlines separate the fields in the signed text.
            if (key == null || key.Length != 32 || !ValidToken(token) || string.IsNullOrWhiteSpace(device) || device.Length > 128 || device.IndexOf('\n') >= 0 || string.IsNullOrWhiteSpace(time))
                throw new ArgumentException("变化授权签名参数无效。");
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                // The signed text is the label, time, token and device joined by newlines. The
                // time string is used exactly as given, so signer and checker must format it
                // identically.
                byte[] hash = h.ComputeHash(Encoding.UTF8.GetBytes("sqbb-mobile-change-authorization-v1\n" + time + "\n" + token + "\n" + device));
                // BitConverter gives pairs such as "AB-12-..."; removing the dashes leaves 64
                // uppercase hex characters for the 32-byte hash.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Both values must pass ValidToken, so both are 64 characters and the loop never indexes
        /// past either. Differences are ORed across every position rather than returning at the
        /// first mismatch. The compare is case-sensitive: a lowercase copy of an uppercase proof
        /// does not match.
        /// </summary>
        public static bool Matches(string expected, string actual)
        {
            if (!ValidToken(expected) || !ValidToken(actual)) return false;
            int diff = 0;
            for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }
    }

    public static class DeviceAccessTicket
    {
        /// <summary>
        /// Every ticket's until value is the issued value plus exactly this many seconds, and the
        /// validators reject any other gap.
        /// </summary>
        public const int LifetimeSeconds = 600;
        const string Purpose = "sqbb-mobile-device-v1";
        const string OperationsPurpose = "sqbb-operations-device-v1";
        const string RecoveryPurpose = "sqbb-operations-recovery-v1";
        const string FactoryStationPurpose = "sqbb-factory-station-v1";
        /// <summary>
        /// The three issuers differ only in the purpose prefix. Each validator accepts only its own
        /// prefix, so a ticket issued for one purpose fails the others.
        /// </summary>
        public static string Issue(string deviceId, byte[] key, DateTimeOffset now) { return IssueForPurpose(deviceId, key, now, Purpose); }
        public static string IssueOperations(string deviceId, byte[] key, DateTimeOffset now) { return IssueForPurpose(deviceId, key, now, OperationsPurpose); }
        public static string IssueFactoryStation(string deviceId, byte[] key, DateTimeOffset now) { return IssueForPurpose(deviceId, key, now, FactoryStationPurpose); }
        /// <summary>
        /// Builds a stable id from the device and key hash. It takes the SHA-256 of "device\nhash",
        /// keeps the first 48 of its 64 lowercase hex characters and adds the "recovery:" prefix,
        /// giving 57 characters. The same pair always yields the same id.
        /// </summary>
        public static string RecoveryDeviceId(string claimedDevice, string publicKeyHash)
        {
            if (!ValidDevice(claimedDevice) || !ValidHash(publicKeyHash)) throw new ArgumentException("恢复设备身份无效。");
            using (SHA256 h = SHA256.Create())
            {
                byte[] hash = h.ComputeHash(Encoding.UTF8.GetBytes(claimedDevice + "\n" + publicKeyHash));
                return "recovery:" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 48);
            }
        }
        public static string IssueOperationsRecovery(string claimedDevice, string publicKeyHash, byte[] key, DateTimeOffset now)
        {
            if (!ValidDevice(claimedDevice) || !ValidHash(publicKeyHash) || key == null || key.Length < 32)
                throw new ArgumentException("恢复票据参数无效。");
            long issued = now.ToUnixTimeSeconds();
            // The unsigned text is purpose, base64url device, lowercase hex key hash, issued and
            // until, joined by dots. The signature becomes the sixth part. No field can contain a
            // dot, so Split recovers them.
            string unsigned = RecoveryPurpose + "." + Encode(Encoding.UTF8.GetBytes(claimedDevice)) + "." + publicKeyHash + "." + issued.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + (issued + LifetimeSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
            using (HMACSHA256 h = new HMACSHA256(key)) return unsigned + "." + Encode(h.ComputeHash(Encoding.UTF8.GetBytes(unsigned)));
        }
        public static bool TryValidateOperationsRecovery(string token, byte[] key, DateTimeOffset now, out string claimedDevice, out string publicKeyHash, out DateTimeOffset expires)
        {
            claimedDevice = null; publicKeyHash = null; expires = default(DateTimeOffset);
            if (token == null || token.Length > 256 || key == null || key.Length < 32) return false;
            string[] parts = token.Split('.');
            long issued, until;
            // NumberStyles.None accepts digits only, so signs, spaces and values beyond long are
            // refused. The key hash must be 64 lowercase hex characters.
            if (parts.Length != 6 || parts[0] != RecoveryPurpose || !ValidHash(parts[2]) || !long.TryParse(parts[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out issued) || !long.TryParse(parts[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out until)) return false;
            long ts = now.ToUnixTimeSeconds();
            // Window check with now = 1000: a ticket issued at 1000 has until = 1600. It passes up
            // to now = 1599 and fails at 1600, because until must be after now. Issued times more
            // than 30 seconds ahead are refused.
            if (issued < ts - LifetimeSeconds || issued > ts + 30 || until <= ts || until - issued != LifetimeSeconds) return false;
            // The signature covers the first five parts exactly as received, rejoined with dots.
            string unsigned = string.Join(".", parts, 0, 5);
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                string expected = Encode(h.ComputeHash(Encoding.UTF8.GetBytes(unsigned))), actual = parts[5];
                // A 32-byte HMAC encodes to 43 base64url characters. The length check runs before
                // the loop so the loop cannot index past actual.
                if (actual.Length != expected.Length) return false;
                int diff = 0; for (int i = 0; i < expected.Length; i++) diff |= actual[i] ^ expected[i];
                if (diff != 0) return false;
            }
            try
            {
                string encoded = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores the standard alphabet and padding; for example, 43 characters pad to
                // 44. The strict UTF8Encoding throws on invalid bytes, and that exception is an
                // ArgumentException, which is caught below.
                string value = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '=')));
                // Re-encoding the decoded device and comparing it with the received text refuses
                // other spellings of the same bytes. Each device therefore has exactly one
                // accepted form.
                if (!ValidDevice(value) || Encode(Encoding.UTF8.GetBytes(value)) != parts[1]) return false;
                expires = DateTimeOffset.FromUnixTimeSeconds(until); claimedDevice = value; publicKeyHash = parts[2]; return true;
            }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Shared issuer for the five-part tickets. It throws for a device outside ValidDevice or a
        /// key under 32 bytes, where the validators return false for the same cases.
        /// </summary>
        static string IssueForPurpose(string deviceId, byte[] key, DateTimeOffset now, string purpose)
        {
            if (!ValidDevice(deviceId) || key == null || key.Length < 32) throw new ArgumentException("设备票据参数无效。");
            long issued = now.ToUnixTimeSeconds();
            string unsigned = purpose + "." + Encode(Encoding.UTF8.GetBytes(deviceId)) + "." + issued.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + (issued + LifetimeSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
            using (HMACSHA256 h = new HMACSHA256(key)) return unsigned + "." + Encode(h.ComputeHash(Encoding.UTF8.GetBytes(unsigned)));
        }
        public static bool TryValidate(string token, byte[] key, DateTimeOffset now, out string deviceId, out DateTimeOffset expires) { return TryValidatePurpose(token, key, now, Purpose, out deviceId, out expires); }
        public static bool TryValidateOperations(string token, byte[] key, DateTimeOffset now, out string deviceId, out DateTimeOffset expires) { return TryValidatePurpose(token, key, now, OperationsPurpose, out deviceId, out expires); }
        public static bool TryValidateFactoryStation(string token, byte[] key, DateTimeOffset now, out string deviceId, out DateTimeOffset expires) { return TryValidatePurpose(token, key, now, FactoryStationPurpose, out deviceId, out expires); }
        static bool TryValidatePurpose(string token, byte[] key, DateTimeOffset now, string purpose, out string deviceId, out DateTimeOffset expires)
        {
            deviceId = null; expires = default(DateTimeOffset);
            // The 256-character cap bounds the work done before splitting.
            if (token == null || token.Length > 256 || key == null || key.Length < 32) return false;
            string[] parts = token.Split('.');
            long issued, until;
            if (parts.Length != 5 || parts[0] != purpose || !long.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out issued) || !long.TryParse(parts[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out until)) return false;
            long ts = now.ToUnixTimeSeconds();
            if (issued < ts - LifetimeSeconds || issued > ts + 30 || until <= ts || until - issued != LifetimeSeconds) return false;
            string unsigned = string.Join(".", parts, 0, 4);
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                string expected = Encode(h.ComputeHash(Encoding.UTF8.GetBytes(unsigned))), actual = parts[4];
                if (actual.Length != expected.Length) return false;
                int diff = 0; for (int i = 0; i < expected.Length; i++) diff |= actual[i] ^ expected[i];
                if (diff != 0) return false;
            }
            try
            {
                string value = parts[1].Replace('-', '+').Replace('_', '/');
                value = value.PadRight((value.Length + 3) / 4 * 4, '=');
                string decoded = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value));
                if (!ValidDevice(decoded) || Encode(Encoding.UTF8.GetBytes(decoded)) != parts[1]) return false;
                expires = DateTimeOffset.FromUnixTimeSeconds(until);
                deviceId = decoded;
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Requires 1 to 64 letters, digits, underscores or hyphens. \A and \z anchor the whole
        /// string, so a trailing newline fails.
        /// </summary>
        static bool ValidDevice(string value) { return value != null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,64}\\z"); }
        static bool ValidHash(string value) { return value != null && Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z"); }
        /// <summary>
        /// Produces base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is
        /// dropped. For example, "ab" becomes "YWI".
        /// </summary>
        static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}
