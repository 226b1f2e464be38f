/*
 * Defines the request and result for a GetOrAssignDisplayCode call and the rules each must meet. A
 * request carries a 32-character lowercase hex request id and an optional machine code and device
 * id. A success echoes those, reports rule version 3 and holds a display code that is a prefix of
 * the device id. A failure carries one of seven codes, rule version 0 and no display code. Success
 * and Fail build results, while ValidSuccess and ValidFailure check a result against its request.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ElroVel
{
    [DataContract]
    public sealed class DisplayCodeRequest
    {
        [DataMember(Name = "request_id", EmitDefaultValue = false)] public string RequestId { get; set; }
        [DataMember(Name = "machine_code", EmitDefaultValue = false)] public string MachineCode { get; set; }
        [DataMember(Name = "device_id", EmitDefaultValue = false)] public string DeviceId { get; set; }
    }

    [DataContract]
    public sealed class DisplayCodeResult
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "request_id", EmitDefaultValue = false)] public string RequestId { get; set; }
        [DataMember(Name = "machine_code", EmitDefaultValue = false)] public string MachineCode { get; set; }
        [DataMember(Name = "device_id", EmitDefaultValue = false)] public string DeviceId { get; set; }
        [DataMember(Name = "display_code", EmitDefaultValue = false)] public string DisplayCode { get; set; }
        [DataMember(Name = "rule_version", EmitDefaultValue = false)] public int RuleVersion { get; set; }
    }

    public static class DisplayCodeWire
    {
        public const string RpcName = "GetOrAssignDisplayCode";
        public const int RuleVersion = 3;
        /// <summary>
        /// This is long.MaxValue in decimal, so a machine code must fit in a signed 64-bit integer.
        /// </summary>
        public const string MaximumMachineCode = "9223372036854775807";

        public const string Accepted = "ok";
        public const string Invalid = "invalid";
        public const string Forbidden = "forbidden";
        public const string Superseded = "superseded";
        public const string RateLimited = "rate_limited";
        public const string Busy = "busy";
        public const string Unavailable = "unavailable";
        public const string Unsupported = "unsupported";
        /// <summary>
        /// Accepted is not among these codes, so ValidSuccess and ValidFailure never both accept
        /// the same result.
        /// </summary>
        public static bool IsFailureCode(string code) { return code == Invalid || code == Forbidden || code == Superseded || code == RateLimited || code == Busy || code == Unavailable || code == Unsupported; }
        public static bool ValidRequestId(string value)
        {
            if (value == null || value.Length != 32) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Allows only '0'-'9' and 'a'-'f' (ASCII 48-57 and 97-102), while Guid parsing
                // alone would also take uppercase.
                if (!((c >= 48 && c <= 57) || (c >= 97 && c <= 102))) return false;
            }
            Guid parsed;
            // The all-zero id is refused.
            return Guid.TryParseExact(value, "N", out parsed) && parsed != Guid.Empty;
        }
        public static bool ValidMachineCode(string value)
        {
            if (value == null || value.Length < 1 || value.Length > MaximumMachineCode.Length) return false;
            if (value[0] < '1' || value[0] > '9') return false;
            for (int i = 1; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            // Shorter codes always fit. At 19 digits, an ordinal compare of equal-length digit
            // strings matches numeric order, so "9223372036854775808" is refused.
            return value.Length < MaximumMachineCode.Length || string.CompareOrdinal(value, MaximumMachineCode) <= 0;
        }
        public static bool ValidDeviceId(string value) { return CanonicalPositive(value, 64); }
        public static bool ValidDisplayCode(string value) { return CanonicalPositive(value, 64); }
        public static bool ValidRequest(DisplayCodeRequest request)
        {
            // The machine code and device id may be null or empty, but when present they must be
            // canonical.
            return request != null && ValidRequestId(request.RequestId) &&
                (string.IsNullOrEmpty(request.MachineCode) || ValidMachineCode(request.MachineCode)) &&
                (string.IsNullOrEmpty(request.DeviceId) || ValidDeviceId(request.DeviceId));
        }
        public static bool IsAssignedShape(string deviceId, string displayCode)
        {
            if (!ValidDeviceId(deviceId) || !ValidDisplayCode(displayCode)) return false;
            // Example: device "12345678" needs a display code of 6 to 8 characters that starts it,
            // such as "123456", while "12345" is too short. For device "1234" the minimum drops to
            // 4, so only "1234" fits.
            int minimum = Math.Min(deviceId.Length, 6);
            return displayCode.Length >= minimum && displayCode.Length <= deviceId.Length && deviceId.StartsWith(displayCode, StringComparison.Ordinal);
        }
        public static bool ValidSuccess(DisplayCodeResult result, DisplayCodeRequest request)
        {
            // The result must echo the request's request id, machine code and device id exactly,
            // with null matching null. The request itself must also carry a valid device id.
            return result != null && request != null && result.Code == Accepted && result.RuleVersion == RuleVersion && result.RequestId == request.RequestId && result.MachineCode == request.MachineCode && ValidDeviceId(request.DeviceId) && result.DeviceId == request.DeviceId && IsAssignedShape(request.DeviceId, result.DisplayCode);
        }
        public static bool ValidFailure(DisplayCodeResult result) { return result != null && IsFailureCode(result.Code) && result.RuleVersion == 0 && string.IsNullOrEmpty(result.DisplayCode); }
        public static DisplayCodeResult Success(DisplayCodeRequest request, string displayCode) { return new DisplayCodeResult { Code = Accepted, RequestId = request.RequestId, MachineCode = request.MachineCode, DeviceId = request.DeviceId, DisplayCode = displayCode, RuleVersion = RuleVersion }; }
        /// <summary>
        /// With a null request, ?. yields null and the validator rejects it, so the member stays
        /// null. Invalid request fields are dropped the same way. The code argument is used as
        /// given.
        /// </summary>
        public static DisplayCodeResult Fail(string code, DisplayCodeRequest request) { return new DisplayCodeResult { Code = code, RequestId = ValidRequestId(request?.RequestId) ? request.RequestId : null, MachineCode = ValidMachineCode(request?.MachineCode) ? request.MachineCode : null, DeviceId = ValidDeviceId(request?.DeviceId) ? request.DeviceId : null, DisplayCode = null, RuleVersion = 0 }; }
        /// <summary>
        /// Produces lowercase hex without hyphens, the form ValidRequestId accepts.
        /// </summary>
        public static string NewRequestId() { return Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture); }
        static bool CanonicalPositive(string value, int maxLength)
        {
            // Accepts 1 to maxLength digits with no leading zero, so "0" and "007" are refused.
            if (value == null || value.Length < 1 || value.Length > maxLength || value[0] < '1' || value[0] > '9') return false;
            for (int i = 1; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            return true;
        }
    }
}
