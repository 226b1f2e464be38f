/*
 * Defines the JSON request and result messages of a membership transfer protocol with prepare,
 * commit and query actions. MembershipTransferWire serialises them with DataContractJsonSerializer
 * under a 16384-byte cap and validates their fields. ValidRequest holds the shared and per-action
 * rules, which QueryChallenge and RecordId check before hashing. RequestHash, QueryChallenge and
 * RecordId derive SHA-256 values from newline-joined or length-prefixed fields. Fail builds a
 * result that echoes a request's identifiers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace ElroVel
{
    [DataContract]
    public sealed class MembershipTransferRequest
    {
        /// <summary>
        /// ValidRequest rejects any value other than ProtocolVersion.
        /// </summary>
        [DataMember(Order = 1)] public int Version { get; set; } = 1;
        [DataMember(Order = 2)] public string Action { get; set; }
        [DataMember(Order = 3)] public string RequestId { get; set; }
        [DataMember(Order = 4)] public string SourceId { get; set; }
        [DataMember(Order = 5)] public string ConnectionId { get; set; }
        [DataMember(Order = 6)] public string TargetInput { get; set; }
        [DataMember(Order = 7)] public string ResolvedMachine { get; set; }
        [DataMember(Order = 8)] public string TargetId { get; set; }
        /// <summary>
        /// ValidRequest accepts only finite values above 0 and at most int.MaxValue.
        /// </summary>
        [DataMember(Order = 9)] public double Days { get; set; }
        [DataMember(Order = 10)] public string PublicKey { get; set; }
        [DataMember(Order = 11)] public string Signature { get; set; }
        [DataMember(Order = 12)] public long DeadlineUtcTicks { get; set; }
    }

    [DataContract]
    public sealed class MembershipTransferResult
    {
        [DataMember(Order = 1)] public int Version { get; set; } = 1;
        [DataMember(Order = 2)] public string Code { get; set; }
        [DataMember(Order = 3)] public string Message { get; set; }
        [DataMember(Order = 4)] public string RequestId { get; set; }
        [DataMember(Order = 5)] public string SourceId { get; set; }
        [DataMember(Order = 6)] public string TargetId { get; set; }
        [DataMember(Order = 7)] public double Days { get; set; }
        [DataMember(Order = 8)] public string Challenge { get; set; }
        [DataMember(Order = 9)] public int? SourceTransferDays { get; set; }
        [DataMember(Order = 10)] public long SourceExpiresUtcTicks { get; set; }
    }

    public static class MembershipTransferWire
    {
        public const int ProtocolVersion = 1;
        /// <summary>
        /// Applied to both serialised output and parsed input.
        /// </summary>
        public const int MaxBytes = 16 * 1024;
        public const string PipeName = "evtelix-membership-transfer-v1";
        public const string RpcName = "MembershipTransfer";
        public const string ProtocolRpcName = "MembershipTransferProtocol";
        /// <summary>
        /// The only Action values ValidRequest accepts.
        /// </summary>
        public const string Prepare = "prepare";
        public const string Commit = "commit";
        public const string Query = "query";
        public const string Prepared = "prepared";
        public const string Committed = "committed";
        public const string NotCommitted = "not_committed";
        public const string Pending = "pending";
        public const string Rejected = "rejected";
        public const string Invalid = "invalid";
        public const string Forbidden = "forbidden";
        public const string Ambiguous = "ambiguous";
        public const string NotFound = "not_found";
        public const string Unavailable = "unavailable";
        public const string Superseded = "superseded";
        public const string Unsupported = "unsupported";
        /// <summary>
        /// Put first in the hashed text of QueryChallenge and RecordId, which keeps their inputs
        /// apart.
        /// </summary>
        public const string QueryDomain = "evtelix-membership-query-v1";
        public const string RecordDomain = "evtelix-membership-record-v1";
        public const string RecordPrefix = "dmt_";
        public const string RefPrefix = "ref_";
        private const int MaxAccountLength = 64;
        private const int MaxConnectionLength = 256;
        private const int MaxTargetInputLength = 128;
        private const int MaxPublicKeyLength = 8192;
        private const int MaxSignatureLength = 2048;
        /// <summary>
        /// No BOM, and invalid input throws, so bad UTF-8 or lone surrogates fail instead of being
        /// replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 =
            new UTF8Encoding(false, true);

        /// <summary>
        /// The size is checked on the stream, the array and the re-encoded text, and any of them
        /// over the cap throws InvalidDataException. The whole object is written to memory before
        /// the first check.
        /// </summary>
        public static string Json<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                if (stream.Length > MaxBytes)
                    throw new InvalidDataException("会员转让报文超过上限。");
                byte[] bytes = stream.ToArray();
                if (bytes.Length > MaxBytes)
                    throw new InvalidDataException("会员转让报文超过上限。");
                string text = Decode(bytes);
                if (Utf8.GetByteCount(text) > MaxBytes)
                    throw new InvalidDataException("会员转让报文超过上限。");
                return text;
            }
        }

        /// <summary>
        /// Encoding faults, such as an unpaired surrogate, surface as InvalidDataException, the
        /// same type as size faults.
        /// </summary>
        public static T Parse<T>(string json)
        {
            if (json == null)
                throw new InvalidDataException("会员转让报文无效。");
            int length;
            try { length = Utf8.GetByteCount(json); }
            catch (ArgumentException) { throw new InvalidDataException("会员转让报文无效。"); }
            if (length > MaxBytes)
                throw new InvalidDataException("会员转让报文超过上限。");
            byte[] bytes;
            try { bytes = Utf8.GetBytes(json); }
            catch (ArgumentException)
            { throw new InvalidDataException("会员转让报文无效。"); }
            if (bytes.Length > MaxBytes)
                throw new InvalidDataException("会员转让报文超过上限。");
            return Parse<T>(bytes);
        }

        /// <summary>
        /// Decode rejects malformed UTF-8 before the serializer runs; the serializer then reads the
        /// original bytes, and its own exceptions pass through unchanged.
        /// </summary>
        public static T Parse<T>(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new InvalidDataException("会员转让报文无效。");
            if (bytes.Length > MaxBytes)
                throw new InvalidDataException("会员转让报文超过上限。");
            string text = Decode(bytes);
            int length;
            try { length = Utf8.GetByteCount(text); }
            catch (ArgumentException) { throw new InvalidDataException("会员转让报文无效。"); }
            if (length > MaxBytes)
                throw new InvalidDataException("会员转让报文超过上限。");
            using (MemoryStream stream = new MemoryStream(bytes, false))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>
        /// 1 to 64 ASCII letters, digits, underscore or hyphen: "user_01" passes, while "user.01"
        /// and "" fail.
        /// </summary>
        public static bool ValidAccount(string value)
        {
            if (value == null || value.Length < 1 || value.Length > MaxAccountLength)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char item = value[i];
                if (!((item >= '0' && item <= '9') || (item >= 'A' && item <= 'Z') ||
                    (item >= 'a' && item <= 'z') || item == '_' || item == '-'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Requires exactly 32 lower-case hex digits in Guid "N" form, not equal to Guid.Empty.
        /// Upper-case hex is refused by the loop even though TryParseExact would accept it.
        /// </summary>
        public static bool ValidRequestId(string value)
        {
            if (value == null || value.Length != 32)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char item = value[i];
                if (!((item >= '0' && item <= '9') || (item >= 'a' && item <= 'f')))
                    return false;
            }
            Guid guid;
            return Guid.TryParseExact(value, "N", out guid) && guid != Guid.Empty;
        }

        /// <summary>
        /// Only an ordinal prefix test; the rest of the value is not checked.
        /// </summary>
        public static bool Ref(string value)
        {
            return value != null && value.StartsWith(RefPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prepare needs a TargetInput and allows an empty TargetId. Commit and query need a valid
        /// TargetId and allow an empty TargetInput. PublicKey and Signature are only
        /// length-limited.
        /// </summary>
        public static bool ValidRequest(MembershipTransferRequest request)
        {
            if (request == null || request.Version != ProtocolVersion)
                return false;
            if (request.Action != Prepare && request.Action != Commit && request.Action != Query)
                return false;
            if (!ValidRequestId(request.RequestId) || !ValidAccount(request.SourceId))
                return false;
            if (!ValidText(request.ConnectionId, MaxConnectionLength, false))
                return false;
            if (!ValidDays(request.Days))
                return false;
            if (request.PublicKey != null && request.PublicKey.Length > MaxPublicKeyLength)
                return false;
            if (request.Signature != null && request.Signature.Length > MaxSignatureLength)
                return false;
            if (request.Action == Prepare)
            {
                if (!ValidText(request.TargetInput, MaxTargetInputLength, true))
                    return false;
                return string.IsNullOrEmpty(request.TargetId) || ValidAccount(request.TargetId);
            }
            return ValidAccount(request.TargetId) &&
                ValidText(request.TargetInput, MaxTargetInputLength, false);
        }

        /// <summary>
        /// Uses a whitelisted SensitiveOperationProof name with the arguments in the order source,
        /// target, days, request id, connection id. Changing that order changes every hash. A null
        /// target or connection id hashes under the null tag, which differs from an empty string.
        /// </summary>
        public static string RequestHash(MembershipTransferRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            return SensitiveOperationProof.Hash("转天数", request.SourceId, request.TargetId,
                request.Days, request.RequestId, request.ConnectionId);
        }

        /// <summary>
        /// Hashes the domain, source, request id, target and the Days bit pattern as lower-case hex
        /// joined by newlines; e.g. Days 1.0 contributes "3ff0000000000000". Negative zero is not
        /// normalised, but ValidDays already excludes zero.
        /// </summary>
        public static string QueryChallenge(MembershipTransferRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (!ValidRequest(request) || request.Action != Query)
                throw new ArgumentException("查询挑战参数无效。", "request");
            string value = Convert.ToBase64String(Sha256(Canonical(QueryDomain,
                request.SourceId, request.RequestId, request.TargetId,
                BitConverter.DoubleToInt64Bits(request.Days).ToString("x16",
                    CultureInfo.InvariantCulture))));
            // A 32-byte digest always encodes to 44 Base64 characters.
            if (value.Length != 44)
                throw new InvalidOperationException("查询挑战长度异常。");
            return value;
        }

        /// <summary>
        /// The same source and request id always give the same id: "dmt_" plus 64 lower-case hex
        /// digits, 68 characters in all.
        /// </summary>
        public static string RecordId(string source, string requestId)
        {
            if (!ValidAccount(source) || !ValidRequestId(requestId))
                throw new ArgumentException("转让记录号参数无效。");
            byte[] hash = Sha256(Canonical(RecordDomain, source, requestId));
            char[] hex = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
            {
                // High nibble, then low nibble: byte 0xA7 becomes "a7".
                hex[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                hex[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0x0F];
            }
            return RecordPrefix + new string(hex);
        }

        /// <summary>
        /// With a null request only Code and Message are set and Days is 0.
        /// </summary>
        public static MembershipTransferResult Fail(
            string code, MembershipTransferRequest request, string message = null)
        {
            return new MembershipTransferResult
            {
                Code = code,
                Message = message,
                RequestId = request == null ? null : request.RequestId,
                SourceId = request == null ? null : request.SourceId,
                TargetId = request == null ? null : request.TargetId,
                Days = request == null ? 0 : request.Days
            };
        }

        /// <summary>
        /// 0.5 and int.MaxValue pass; 0, -1 and 2147483648 fail.
        /// </summary>
        private static bool ValidDays(double days)
        {
            return !double.IsNaN(days) && !double.IsInfinity(days) &&
                days > 0 && days <= int.MaxValue;
        }

        /// <summary>
        /// Null or empty counts as absent. Length is measured in chars, and any control character,
        /// including tab and newline, fails.
        /// </summary>
        private static bool ValidText(string value, int max, bool required)
        {
            if (string.IsNullOrEmpty(value))
                return !required;
            if (value.Length > max)
                return false;
            for (int i = 0; i < value.Length; i++)
                if (char.IsControl(value[i])) return false;
            return true;
        }

        /// <summary>
        /// Joins the parts with "\n" and no escaping, so Canonical("a", "b") gives "a\nb".
        /// </summary>
        private static string Canonical(params string[] parts)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i != 0) b.Append('\n');
                b.Append(parts[i]);
            }
            return b.ToString();
        }

        private static byte[] Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Utf8.GetBytes(text));
        }

        /// <summary>
        /// Turns the strict decoder's ArgumentException into InvalidDataException, the type Parse
        /// and Json throw.
        /// </summary>
        private static string Decode(byte[] bytes)
        {
            try { return Utf8.GetString(bytes); }
            catch (ArgumentException)
            { throw new InvalidDataException("会员转让报文无效。"); }
        }
    }
}
