using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElroVel
{
    [DataContract] public sealed class SettingActor
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "source")] public string Source { get; set; }
        /// <summary>
        /// Each field must be non-blank. Id and name may have up to 128 characters, and source up
        /// to 40.
        /// </summary>
        public bool Valid() { return !string.IsNullOrWhiteSpace(Id) && Id.Length <= 128 && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 128 && !string.IsNullOrWhiteSpace(Source) && Source.Length <= 40; }
    }

    /// <summary>
    /// One piece of a video upload; only video.chunk carries data.
    /// </summary>
    public sealed class VideoTransfer
    {
        public string UploadId { get; set; }
        public long Offset { get; set; }
        public string Data { get; set; }
        public bool Valid(string action)
        {
            Guid id;
            // UploadId must be 32 hex digits without hyphens ("N" format) and not Guid.Empty. The
            // offset is never negative.
            if (!Guid.TryParseExact(UploadId, "N", out id) || id == Guid.Empty || Offset < 0) return false;
            // Any action other than video.chunk must carry no data and an offset of 0.
            if (action != "video.chunk") return Data == null && Offset == 0;
            // A chunk holds from 1 to 262144 characters of data.
            return !string.IsNullOrEmpty(Data) && Data.Length <= 262144;
        }
        /// <summary>
        /// Compares all three fields with ordinal string equality. Two null Data values count as
        /// equal.
        /// </summary>
        public bool Same(VideoTransfer other) { return other != null && UploadId == other.UploadId && Offset == other.Offset && Data == other.Data; }
    }

    public static class ChangeTopics
    {
        /// <summary>
        /// Up to 16 distinct topics of lowercase letters, digits, '.' and '-', each at most 64 characters.
        /// </summary>
        public static bool Valid(string[] topics, bool requireAny)
        {
            if (topics == null || topics.Length > 16 || (requireAny && topics.Length == 0)) return false;
            // Duplicates are compared ordinally. ["a", "a"] fails here, while ["a", "A"] passes
            // this check and then fails on the uppercase letter.
            if (topics.Distinct(StringComparer.Ordinal).Count() != topics.Length) return false;
            return topics.All(t => !string.IsNullOrEmpty(t) && t.Length <= 64 && t.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-'));
        }
    }

    public sealed class ScreenSetting
    {
        static readonly string[] ActionKeys = { "restart", "testVoice", "clearCache" };
        public string Key { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// A setting key is one that DeviceFieldPolicy knows but that is not among its basic keys.
        /// </summary>
        public static bool IsSettingKey(string key) { return DeviceFieldPolicy.Known(key) && !DeviceFieldPolicy.BasicKeys.Contains(key); }
        public static bool IsActionKey(string key) { return ActionKeys.Contains(key); }
    }

    public static class ShopWire
    {
        /// <summary>
        /// DataContract JSON of the value; null gives "null", so two absent values compare equal.
        /// </summary>
        public static string Json<T>(T value)
        {
            if (value == null) return "null";
            using (var stream = new MemoryStream())
            {
                // The serializer is built for the declared type T, not the runtime type of the
                // value.
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }

    public sealed class DeviceLocationIdentity
    {
        public bool DeviceSelf { get; set; }
        public string AppId { get; set; }
        public string DeviceId { get; set; }
        public string AccountId { get; set; }
        public string KeyHash { get; set; }
        public string Version { get; set; }
        public long IssuedAt { get; set; }
    }

    public sealed class DeviceLocationReport
    {
        public string CollectionRequestId { get; set; }
        public string Epoch { get; set; }
        public DeviceLocationPoint LastAttempt { get; set; }
        public DeviceLocationPoint LastSuccess { get; set; }
    }

    public sealed class DeviceLocationPoint
    {
        public string ObservationId { get; set; }
        public long Sequence { get; set; }
        public long AttemptedAt { get; set; }
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string CoordinateSystem { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? AccuracyMeters { get; set; }
        public string PositionSource { get; set; }
        public long PositionTimestamp { get; set; }
        public bool IsIpEstimate { get; set; }
        public DeviceWifiAccessPoint[] Wifi { get; set; }
    }

    public sealed class DeviceWifiAccessPoint
    {
        public string Bssid { get; set; }
        public int Rssi { get; set; }
        public long ObservedAt { get; set; }
    }

    public static class DeviceWifiValidation
    {
        /// <summary>
        /// No scan is valid; a scan holds at most 64 access points with a "aa:bb:cc:dd:ee:ff" BSSID,
        /// a signal from -120 to 0 dBm, seen no later than the attempt and not in the future.
        /// </summary>
        public static bool Valid(DeviceWifiAccessPoint[] wifi, long now, long attemptedAt)
        {
            if (wifi == null) return true;
            if (wifi.Length > 64) return false;
            foreach (var point in wifi)
            {
                // A BSSID of 17 characters is six hex pairs and five colons. ObservedAt may be at
                // most 120000 past now.
                if (point == null || point.Bssid == null || point.Bssid.Length != 17 || point.Rssi < -120 || point.Rssi > 0 ||
                    point.ObservedAt <= 0 || point.ObservedAt > attemptedAt || point.ObservedAt > now + 120000) return false;
                for (int i = 0; i < 17; i++)
                    if (i % 3 == 2 ? point.Bssid[i] != ':' : !Uri.IsHexDigit(point.Bssid[i])) return false;
            }
            return true;
        }
    }

    public sealed class DeviceLocationEnvelope { }
    public sealed class VideoUploadState { }
    public sealed class VolumeState { }
    public sealed class VolumeChange { }
    public sealed class ReceiptPage { }
    public sealed class ReceiptItem { }
    public sealed class ChangeTicket { }
    public sealed class SettingChange { }
}
