/*
 * Defines the JSON messages for device field changes and the rules a field's key, scope and value
 * must meet. DeviceFieldPolicy decides which keys exist and what values each accepts.
 * DeviceFieldChange.Valid combines those rules with checks on the request id and expected version.
 * The data contract classes carry changes, per-field state, receipts, device observations and
 * paged responses. DeviceFieldWire converts any of them to and from JSON under a 65536-byte limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElroVel
{
    public static class DeviceFieldPolicy
    {
        /// <summary>
        /// These four keys are the only ones with per-key value rules and the only ones that take
        /// an empty scope.
        /// </summary>
        public static readonly string[] BasicKeys = { "shopName", "supportPhone", "remoteCode", "remotePassword" };
        static readonly string[] Settings = { "announcement", "autoFullscreen", "sleepMinutes", "playVideo", "trueScreenOff", "videoVolume", "scheduledSleep", "sleepTime", "scheduledShutdown", "shutdownTime", "speakName", "speakRegular", "speakPayment", "camera", "amountColor", "skin", "font", "bold", "minRows", "maxRows", "showIndex", "showVisits", "showAvatar", "blurAvatar", "hideName", "maskName", "orientation", "layout" };
        /// <summary>
        /// Besides the fixed lists, any key of "catalog." plus 64 lowercase hex characters is
        /// known, 8 + 64 = 72 characters in all. Uppercase hex is refused. A null key matches
        /// neither list and fails the null check.
        /// </summary>
        public static bool Known(string key) { return BasicKeys.Contains(key) || Settings.Contains(key) || (key != null && key.Length == 72 && key.StartsWith("catalog.", StringComparison.Ordinal) && key.Skip(8).All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))); }
        public static bool ServerOwned(string key) { return key == "shopName" || key == "supportPhone"; }
        public static bool Sensitive(string key) { return key == "remotePassword"; }
        /// <summary>
        /// A scope may be empty but not null, is at most 80 characters and contains no control
        /// characters.
        /// </summary>
        public static bool ValidScope(string scope) { return scope != null && scope.Length <= 80 && !scope.Any(char.IsControl); }
        public static bool ValidFieldScope(string key, string scope)
        {
            if (!Known(key) || !ValidScope(scope)) return false;
            // Basic keys need an empty scope, and every other key, catalog keys included, needs a
            // non-empty one. So ("skin", "") fails, and so does ("shopName", "x").
            return BasicKeys.Contains(key) ? scope.Length == 0 : scope.Length > 0;
        }
        public static bool ValidValue(string key, string value)
        {
            // Every value must be non-null and at most 512 characters. Keys outside BasicKeys get
            // no further checks, so their values may contain control characters.
            if (!Known(key) || value == null || value.Length > 512) return false;
            if (!BasicKeys.Contains(key)) return true;
            if (value.Any(char.IsControl)) return false;
            if (key == "shopName") return !string.IsNullOrWhiteSpace(value) && value.Length <= 60;
            // The phone must be empty, or exactly 11 ASCII digits whose first digit is 1.
            if (key == "supportPhone") return value == "" || (value.Length == 11 && value[0] == '1' && value.All(c => c >= '0' && c <= '9'));
            if (key == "remoteCode") return value.Length >= 5 && value.Length <= 32 && value.All(c => c >= '0' && c <= '9');
            // Only printable ASCII from '!' to '~' is allowed, so spaces and non-ASCII characters
            // are refused.
            if (key == "remotePassword") return value.Length >= 4 && value.Length <= 32 && value.All(c => c >= '!' && c <= '~');
            return true;
        }
    }

    [DataContract] public sealed class DeviceFieldActor
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "source")] public string Source { get; set; }
        /// <summary>
        /// All three fields must be non-blank. Id and name may be at most 128 characters and source
        /// at most 40.
        /// </summary>
        public bool Valid() { return !string.IsNullOrWhiteSpace(Id) && Id.Length <= 128 && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 128 && !string.IsNullOrWhiteSpace(Source) && Source.Length <= 40; }
    }

    [DataContract] public sealed class DeviceFieldChange
    {
        [DataMember(Name = "request_id")] public string RequestId { get; set; }
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
        [DataMember(Name = "key")] public string Key { get; set; }
        /// <summary>
        /// The "" initializer applies only to objects built in code. The data contract serializer
        /// does not run initializers when reading, so a parsed change with no "scope" member holds
        /// null, which ValidFieldScope refuses.
        /// </summary>
        [DataMember(Name = "scope")] public string Scope { get; set; } = "";
        [DataMember(Name = "value")] public string Value { get; set; }
        [DataMember(Name = "expected_version")] public long ExpectedVersion { get; set; }
        [DataMember(Name = "version")] public long Version { get; set; }
        /// <summary>
        /// With EmitDefaultValue = false the member is left out of written JSON when it holds its
        /// default: null here, and 0 for ExpiresAt.
        /// </summary>
        [DataMember(Name = "expected_value", EmitDefaultValue = false)] public string ExpectedValue { get; set; }
        [DataMember(Name = "actor")] public DeviceFieldActor Actor { get; set; }
        [DataMember(Name = "app_id", EmitDefaultValue = false)] public string AppId { get; set; }
        [DataMember(Name = "authorization_version", EmitDefaultValue = false)] public string AuthorizationVersion { get; set; }
        [DataMember(Name = "expires_at", EmitDefaultValue = false)] public long ExpiresAt { get; set; }
        /// <summary>
        /// The request id must be a hyphenated GUID ("D" format), and the device id must be
        /// non-blank and at most 64 characters. The key and scope must pair correctly, the expected
        /// version must be non-negative, and the value must meet its key's rules.
        /// </summary>
        public bool Valid() { Guid id; return Guid.TryParseExact(RequestId, "D", out id) && !string.IsNullOrWhiteSpace(DeviceId) && DeviceId.Length <= 64 && DeviceFieldPolicy.ValidFieldScope(Key, Scope) && ExpectedVersion >= 0 && DeviceFieldPolicy.ValidValue(Key, Value); }
    }

    [DataContract] public sealed class DeviceFieldState
    {
        [DataMember(Name = "key")] public string Key { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
        [DataMember(Name = "desired_value")] public string DesiredValue { get; set; }
        [DataMember(Name = "version")] public long Version { get; set; }
        [DataMember(Name = "applied_version")] public long AppliedVersion { get; set; }
        [DataMember(Name = "request_id", EmitDefaultValue = false)] public string RequestId { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "code", EmitDefaultValue = false)] public string Code { get; set; }
        [DataMember(Name = "actor")] public DeviceFieldActor Actor { get; set; }
        [DataMember(Name = "changed_at")] public long ChangedAt { get; set; }
        [DataMember(Name = "sensitive")] public bool Sensitive { get; set; }
    }

    [DataContract] public sealed class DeviceFieldReceipt
    {
        [DataMember(Name = "request_id")] public string RequestId { get; set; }
        [DataMember(Name = "key")] public string Key { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; } = "";
        [DataMember(Name = "version")] public long Version { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "actual_value", EmitDefaultValue = false)] public string ActualValue { get; set; }
    }

    [DataContract] public sealed class DeviceFieldObservation
    {
        [DataMember(Name = "key")] public string Key { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; } = "";
        [DataMember(Name = "value")] public string Value { get; set; }
        [DataMember(Name = "base_version")] public long BaseVersion { get; set; }
    }

    [DataContract] public sealed class DeviceFieldMessage
    {
        [DataMember(Name = "operation")] public string Operation { get; set; }
        [DataMember(Name = "cursor")] public string Cursor { get; set; }
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
        [DataMember(Name = "request_id", EmitDefaultValue = false)] public string RequestId { get; set; }
        [DataMember(Name = "actor", EmitDefaultValue = false)] public DeviceFieldActor Actor { get; set; }
        [DataMember(Name = "change", EmitDefaultValue = false)] public DeviceFieldChange Change { get; set; }
        [DataMember(Name = "scope")] public string Scope { get; set; } = "";
        [DataMember(Name = "receipt", EmitDefaultValue = false)] public DeviceFieldReceipt Receipt { get; set; }
        [DataMember(Name = "observations", EmitDefaultValue = false)] public System.Collections.Generic.List<DeviceFieldObservation> Observations { get; set; }
    }

    [DataContract] public sealed class DeviceFieldResponse
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "fields")] public System.Collections.Generic.List<DeviceFieldState> Fields { get; set; } = new System.Collections.Generic.List<DeviceFieldState>();
        [DataMember(Name = "changes")] public System.Collections.Generic.List<DeviceFieldChange> Changes { get; set; } = new System.Collections.Generic.List<DeviceFieldChange>();
        /// <summary>
        /// The type is nullable so that false is still written; only null is omitted.
        /// </summary>
        [DataMember(Name = "desktop_receipt_supported", EmitDefaultValue = false)] public bool? DesktopReceiptSupported { get; set; }
        [DataMember(Name = "own_request_ids", EmitDefaultValue = false)] public string[] OwnRequestIds { get; set; }
        [DataMember(Name = "receipt_request_ids", EmitDefaultValue = false)] public string[] ReceiptRequestIds { get; set; }
        [DataMember(Name = "suggested_shop_names", EmitDefaultValue = false)] public string[] SuggestedShopNames { get; set; }
        [DataMember(Name = "next_cursor")] public string NextCursor { get; set; }
    }

    public static class DeviceFieldWire
    {
        /// <summary>
        /// The limit is in UTF-8 bytes and applies both when writing and before reading.
        /// </summary>
        public const int MaxBytes = 65536;
        public static string Json<T>(T value)
        {
            using (MemoryStream input = new MemoryStream())
            {
                // The whole object is serialized before the size check, so an oversized message is
                // fully built and then rejected with InvalidDataException.
                new DataContractJsonSerializer(typeof(T)).WriteObject(input, value);
                if (input.Length > MaxBytes) throw new InvalidDataException("设备字段报文超过上限。");
                return Encoding.UTF8.GetString(input.ToArray());
            }
        }
        public static T Parse<T>(string value)
        {
            // Bytes are counted, not characters: 30000 three-byte characters make 90000 bytes and
            // are refused.
            if (value == null || Encoding.UTF8.GetByteCount(value) > MaxBytes) throw new InvalidDataException("设备字段报文无效。");
            using (MemoryStream output = new MemoryStream(Encoding.UTF8.GetBytes(value))) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(output);
        }
    }
}
