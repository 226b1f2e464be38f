/*
 * Issues and checks signed location tokens that bind an app, device, account, key hash and version
 * to a millisecond timestamp. It also checks the shape of device location reports. A token has
 * eight dot-separated parts: a prefix marking a normal or device-self token, five base64url
 * fields, the timestamp and a standard base64 HMAC-SHA256 signature. DeviceLocationValidation
 * accepts a report only when its ids are non-empty GUIDs and each point is either a well-formed
 * success or a known failure status without coordinates.
 */
using System;
using System.Text;
using System.Linq;

namespace ElroVel
{
    public static class DeviceLocationAuthorization
    {
        public const string SelfAccount = "device-self";
        public const string SelfVersion = "device-self-v1";
        public static string IssueDeviceSelf(string app, string device, byte[] key, DateTimeOffset now)
        {
            // A device-self token uses the device id as its key hash, which TryValidate requires
            // for the self prefix.
            return Issue(new DeviceLocationIdentity { DeviceSelf = true, AppId = app, DeviceId = device, AccountId = SelfAccount, Version = SelfVersion, KeyHash = device }, key, now);
        }
        static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static string Decode(string value)
        {
            string encoded = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding; for example, 6 characters pad to 8. Invalid base64 or invalid
            // UTF-8 throws, and TryValidate catches it.
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded.PadRight((encoded.Length + 3) / 4 * 4, '=')));
        }
        public static string Issue(DeviceLocationIdentity identity, byte[] key, DateTimeOffset now)
        {
            // The base64url fields contain no '.', and neither does the standard base64 signature,
            // so Split('.') yields exactly eight parts.
            string unsigned = string.Join(".", new[] { identity.DeviceSelf ? "sqbb-location-self-v1" : "sqbb-location-v1", Encode(identity.AppId), Encode(identity.DeviceId), Encode(identity.AccountId), Encode(identity.KeyHash), Encode(identity.Version), now.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture) });
            using (var signer = new System.Security.Cryptography.HMACSHA256(key)) return unsigned + "." + Convert.ToBase64String(signer.ComputeHash(Encoding.UTF8.GetBytes(unsigned)));
        }
        public static bool TryValidate(string value, byte[] key, DateTimeOffset now, out DeviceLocationIdentity identity)
        {
            identity = null;
            if (value == null || value.Length > 2048 || key == null || key.Length < 32) return false;
            try
            {
                string[] parts = value.Split('.');
                // The window is in milliseconds. With now at 1,000,000, a token is accepted when
                // signed is above 400,000 and at most 1,030,000. A token exactly 600 seconds old
                // is refused.
                if (parts.Length != 8 || (parts[0] != "sqbb-location-v1" && parts[0] != "sqbb-location-self-v1") || !long.TryParse(parts[6], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long signed) || signed > now.ToUnixTimeMilliseconds() + 30000 || signed <= now.AddSeconds(-600).ToUnixTimeMilliseconds()) return false;
                using (var signer = new System.Security.Cryptography.HMACSHA256(key))
                {
                    byte[] actual = Convert.FromBase64String(parts[7]);
                    byte[] expected = signer.ComputeHash(Encoding.UTF8.GetBytes(string.Join(".", parts, 0, 7)));
                    // Bad base64 in the signature throws and is caught as a failure. A length
                    // mismatch returns before the byte-by-byte loop.
                    if (actual.Length != expected.Length) return false;
                    int diff = 0; for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
                    if (diff != 0) return false;
                }
                identity = new DeviceLocationIdentity { DeviceSelf = parts[0] == "sqbb-location-self-v1", AppId = Decode(parts[1]), DeviceId = Decode(parts[2]), AccountId = Decode(parts[3]), KeyHash = Decode(parts[4]), Version = Decode(parts[5]), IssuedAt = signed };
                // A self token must carry the fixed account and version and a key hash equal to
                // its device id. A normal token may not use the self account.
                if (identity.DeviceSelf ? identity.AccountId != SelfAccount || identity.Version != SelfVersion || identity.KeyHash != identity.DeviceId : identity.AccountId == SelfAccount) { identity = null; return false; }
                // All five decoded fields must be non-empty.
                return identity.AppId.Length > 0 && identity.DeviceId.Length > 0 && identity.AccountId.Length > 0 && identity.KeyHash.Length > 0 && identity.Version.Length > 0;
            }
            catch (Exception) { identity = null; return false; }
        }
    }

    public static class DeviceLocationValidation
    {
        public static bool Valid(DeviceLocationReport report, long now)
        {
            // The collection request id is optional and the epoch is required. A last success,
            // when present, must have success status and a sequence no greater than the last
            // attempt's.
            return report != null && (string.IsNullOrEmpty(report.CollectionRequestId) || Id(report.CollectionRequestId)) &&
                Id(report.Epoch) && Point(report.LastAttempt, now) && (report.LastSuccess == null || (report.LastSuccess.Status == "success" && Point(report.LastSuccess, now) && report.LastSuccess.Sequence <= report.LastAttempt.Sequence));
        }
        public static bool Id(string value)
        {
            Guid parsed;
            // Needs the 32-digit form without hyphens, and the all-zero GUID is refused.
            return Guid.TryParseExact(value, "N", out parsed) && parsed != Guid.Empty;
        }
        public static bool Point(DeviceLocationPoint point, long now)
        {
            // A null ErrorCode gives a null length, which compares as false, so a missing error
            // code passes.
            if (point == null || !Id(point.ObservationId) || point.Sequence <= 0 || point.AttemptedAt <= 0 || point.AttemptedAt > now + 120000 || (point.ErrorCode?.Length > 128) ||
                !DeviceWifiValidation.Valid(point.Wifi, now, point.AttemptedAt)) return false;
            if (point.Status == "success")
                return point.CoordinateSystem == "WGS84" && Finite(point.Latitude) && point.Latitude >= -90 && point.Latitude <= 90 && Finite(point.Longitude) && point.Longitude >= -180 && point.Longitude <= 180 && Finite(point.AccuracyMeters) && point.AccuracyMeters >= 0 && !string.IsNullOrWhiteSpace(point.PositionSource) && point.PositionSource.Length <= 32 && point.PositionTimestamp > 0 && point.PositionTimestamp <= now + 120000;
            // The eight failure statuses require both coordinates to be null, and the other
            // position fields are not checked.
            return (point.Status == "permission_denied" || point.Status == "service_disabled" || point.Status == "unsupported" || point.Status == "no_position" || point.Status == "timeout" || point.Status == "cancelled" || point.Status == "error" || point.Status == "disabled") && point.Latitude == null && point.Longitude == null;
        }
        /// <summary>
        /// Reads the point's members directly, so the point must be non-null.
        /// </summary>
        public static bool Weak(DeviceLocationPoint point) { return point.IsIpEstimate || point.PositionSource == "IPAddress" || point.PositionSource == "Unknown"; }
        static bool Finite(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value); }
    }
}
