/*
 * Defines plain message types for device status, test and forwarded requests, and test results,
 * plus two SHA-256 helpers that return Base64 digests over a fixed domain label and request data.
 * SensitiveOperationProof accepts only names from a fixed list. It writes every item as a 4-byte
 * big-endian length plus UTF-8 bytes, and each argument gets a type tag before its value, so field
 * boundaries stay unambiguous. ShopCommandHandler runs commands for one device inside a lock. It
 * validates a command, replays a stored result for a repeated request id and checks the deadline.
 * It then reads or renames the shop through injected delegates or passes other actions to Control,
 * and caches some results until a clock-based expiry.
 */
using System;
using System.Text;

namespace ElroVel
{
    public sealed class DeviceStatus
    {
        public string DeviceId { get; set; }
        public bool Online { get; set; }
        public long Revision { get; set; }
        public string ServerInstance { get; set; }
    }

    public sealed class TestRequest
    {
        public string RequestId { get; set; }
        public string Text { get; set; }
    }

    public sealed class ForwardRequest
    {
        public string RelayId { get; set; }
        public string RequestId { get; set; }
        public string Text { get; set; }
    }

    public sealed class TestResult
    {
        public string RequestId { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
    }

    public static class OperationsAccessProof
    {
        /// <summary>
        /// Joins the domain line, the issue time in invariant digits and the nonce with newlines,
        /// encodes the text as UTF-8 and hashes it, so the result is the 44-character Base64 form
        /// of a 32-byte digest.
        /// </summary>
        public static string Challenge(long issuedAt, string nonce)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(
                    Encoding.UTF8.GetBytes("sqbb-operations-access-v1\n" + issuedAt.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "\n" + nonce)));
        }
    }

    public static class SensitiveOperationProof
    {
        /// <summary>
        /// Hash rejects a longer argument list before writing anything.
        /// </summary>
        private const int MaximumArguments = 16;
        /// <summary>
        /// Counted in UTF-16 chars before encoding, so a 4096-char string of 3-byte characters
        /// still passes this check at 12288 bytes.
        /// </summary>
        private const int MaximumStringLength = 4096;
        /// <summary>
        /// Cap on the whole stream including every 4-byte prefix; Write checks it before each
        /// append.
        /// </summary>
        private const int MaximumEncodedBytes = 65536;
        /// <summary>
        /// No BOM, and invalid input throws: a string holding a lone surrogate makes GetBytes throw
        /// instead of hashing a substituted character.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Matching is exact and case-sensitive; a null name falls to default and returns false.
        /// </summary>
        public static bool IsOperation(string operation)
        {
            switch (operation)
            {
                case "取分享说明":
                case "取分享效果":
                case "取收益记录":
                case "取用户数量":
                case "查找用户们":
                case "索要充值码":
                case "查询用户":
                case "取用户s":
                case "取用户们":
                case "撤回天数":
                case "取推荐人数据":
                case "GetAgentUsersPage":
                case "GetLatestRecharge":
                case "GetAgentUserRefreshPage":
                case "RestoreWechatPermission":
                case "转天数":
                case "UndoRecharge":
                case "CreateWechatLoginCode":
                case "CreateWechatEntryCode":
                case "SetAgentUserNote":
                case "UploadMembershipRecovery":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes a domain label, the operation, the argument count, then a tag and value per
        /// argument, and hashes the whole stream. Both sides must pass equal values in the same
        /// order to get equal hashes.
        /// </summary>
        public static string Hash(string operation, params object[] arguments)
        {
            if (!IsOperation(operation))
                throw new ArgumentException("不支持的敏感操作。", "operation");
            // An explicit null array is rejected; an empty one is allowed and hashes just the
            // header with count "0".
            if (arguments == null || arguments.Length > MaximumArguments)
                throw new ArgumentException("敏感操作参数数量无效。", "arguments");
            using (var buffer = new System.IO.MemoryStream())
            {
                Write(buffer, "sqbb-sensitive-request-v1");
                Write(buffer, operation);
                // Writing the count first makes argument lists of different lengths differ from
                // the header onward.
                Write(buffer, arguments.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (object raw in arguments)
                {
                    // Null has its own tag and no value, so it differs from an empty string, which
                    // writes "string" then a zero-length value.
                    if (raw == null)
                    {
                        Write(buffer, "null");
                        continue;
                    }
                    if (raw is string)
                    {
                        Write(buffer, "string");
                        Write(buffer, (string)raw);
                        continue;
                    }
                    if (raw is DateTime)
                    {
                        DateTime value = (DateTime)raw;
                        // Unspecified values keep their raw ticks under their own tag; Local and
                        // Utc values are both converted to UTC ticks under "datetime-utc", so a
                        // Local time and the same instant in UTC hash alike.
                        Write(buffer, value.Kind == DateTimeKind.Unspecified ?
                            "datetime-unspecified" : "datetime-utc");
                        Write(buffer, (value.Kind == DateTimeKind.Unspecified ? value.Ticks :
                            new DateTimeOffset(value).UtcDateTime.Ticks)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture));
                        continue;
                    }
                    if (raw is double)
                    {
                        double value = (double)raw;
                        if (double.IsNaN(value) || double.IsInfinity(value))
                            throw new ArgumentException("敏感操作不接受非有限数值。", "arguments");
                        Write(buffer, "double");
                        // value == 0.0 is also true for -0.0, so negative zero becomes +0.0 and
                        // both hash as sixteen zeros; other values use their IEEE bit pattern in
                        // upper-case hex, e.g. 1.0 gives 3FF0000000000000.
                        Write(buffer, BitConverter.DoubleToInt64Bits(value == 0.0 ? 0.0 : value)
                            .ToString("X16", System.Globalization.CultureInfo.InvariantCulture));
                        continue;
                    }
                    // int, long and every enum share one tag with a decimal Int64, so 5, 5L and an
                    // enum member whose value is 5 produce identical bytes.
                    if (raw is int || raw is long || raw.GetType().IsEnum)
                    {
                        Write(buffer, "integer");
                        Write(buffer, Convert.ToInt64(raw,
                            System.Globalization.CultureInfo.InvariantCulture).ToString(
                            System.Globalization.CultureInfo.InvariantCulture));
                        continue;
                    }
                    // Any other type, such as float, decimal, short or bool, throws rather than
                    // being hashed in some assumed form.
                    throw new ArgumentException("敏感操作包含不支持的参数类型。", "arguments");
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(buffer.ToArray()));
            }
        }

        /// <summary>
        /// Frames one string as a big-endian length and its bytes, e.g. "null" becomes 00 00 00 04
        /// 6E 75 6C 6C. Both limits are checked before anything is appended.
        /// </summary>
        private static void Write(System.IO.MemoryStream buffer, string value)
        {
            if (value.Length > MaximumStringLength)
                throw new ArgumentException("敏感操作参数过长。");
            byte[] bytes = Utf8.GetBytes(value);
            // The 4 covers the length prefix about to be written.
            if (buffer.Length + 4 + bytes.Length > MaximumEncodedBytes)
                throw new ArgumentException("敏感操作参数总长度过长。");
            buffer.WriteByte((byte)(bytes.Length >> 24));
            buffer.WriteByte((byte)(bytes.Length >> 16));
            buffer.WriteByte((byte)(bytes.Length >> 8));
            buffer.WriteByte((byte)bytes.Length);
            buffer.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Execute maps this to the "unknown" code rather than "save_failed", so callers can tell it
    /// apart from an ordinary failure.
    /// </summary>
    public sealed class ShopSaveUnconfirmedException : Exception
    {
        public ShopSaveUnconfirmedException() : base("数据已写入，界面确认未完成，需要重新读取结果。")
        {
        }
    }

    public sealed class ShopCommandHandler
    {
        private readonly string deviceId;
        /// <summary>
        /// Returns the current shop name; Execute treats null as empty.
        /// </summary>
        private readonly Func<string> read;
        /// <summary>
        /// Gets the trimmed new name, the name read just before and the command deadline; returns
        /// whether the save succeeded.
        /// </summary>
        private readonly Func<string, string, long, bool> save;
        private readonly Func<long> clock;
        /// <summary>
        /// Maps each request id to its command, result and expiry; it is also the lock object for
        /// Execute, so all access to it is serialised.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Completed> completed =
            new System.Collections.Generic.Dictionary<string, Completed>();
        /// <summary>
        /// Handles every action other than shop.read and shop.rename; when it is null or returns
        /// null, those actions get "unsupported".
        /// </summary>
        public Func<ShopCommand, ShopResult> Control { get; set; }
        public string[] Features { get; set; }
        /// <summary>
        /// Set on read and rename results only while Control is assigned; otherwise those results
        /// carry 0.
        /// </summary>
        public int Capability { get; set; } = 1;

        /// <summary>
        /// Adapts a name-only save delegate by discarding the expected name and deadline.
        /// </summary>
        public ShopCommandHandler(string deviceId, Func<string> read, Func<string, bool> save, Func<long> clock = null)
            : this(deviceId, read, (name, expected, deadline) => save(name), clock)
        {
        }

        public ShopCommandHandler(string deviceId, Func<string> read, Func<string, string, long, bool> save, Func<long> clock = null)
        {
            this.deviceId = deviceId;
            this.read = read;
            this.save = save;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        public ShopResult Execute(ShopCommand command)
        {
            lock (completed)
            {
                // These checks run before purge and lookup, so an invalid command or one for
                // another device never reads or changes the cache.
                if (command == null || !command.IsValid() || command.DeviceId != deviceId)
                    return ShopResult.For(command, "invalid", null);
                long current = clock();
                var expired = new System.Collections.Generic.List<string>();
                // Purges on every call: at current 10000 an entry with Until 9999 goes, one with
                // Until 10000 stays.
                foreach (var entry in completed)
                    if (entry.Value.Until < current) expired.Add(entry.Key);
                foreach (var key in expired) completed.Remove(key);
                Completed previous;
                // This comes before the deadline check, so a retry of the same operation replays
                // its stored result even after its deadline; a reused id with a different
                // operation gets "invalid".
                if (completed.TryGetValue(command.RequestId, out previous))
                    return previous.Command.SameOperation(command) ? previous.Result
                        : ShopResult.For(command, "invalid", null);
                // The deadline must lie within the next 15 seconds: at current 1000, deadlines
                // 1001 to 16000 pass, and 1000 or 16001 get "expired".
                if (command.Deadline <= current || command.Deadline > current + 15000)
                    return ShopResult.For(command, "expired", null);
                // At 512 live entries new commands get "unavailable" until some expire, while
                // replays above still succeed.
                if (completed.Count >= 512)
                    return ShopResult.For(command, "unavailable", null);
                ShopResult result;
                try
                {
                    if (command.Action != "shop.read" && command.Action != "shop.rename")
                    {
                        result = Control == null ? ShopResult.For(command, "unsupported", null)
                            : Control(command) ?? ShopResult.For(command, "unsupported", null);
                    }
                    else
                    {
                        // For rename, the fresh name must equal ExpectedName ordinally, or
                        // "conflict" returns it. The deadline is then rechecked with a new clock
                        // reading, since read takes time, before the trimmed name is saved.
                        string currentName = read() ?? string.Empty;
                        // Over-long names make both read and rename return "unavailable".
                        if (currentName.Length > 256)
                            result = ShopResult.For(command, "unavailable", null);
                        else if (command.Action == "shop.read")
                            result = ShopResult.For(command, "ok", currentName);
                        else if (!string.Equals(currentName, command.ExpectedName, StringComparison.Ordinal))
                            result = ShopResult.For(command, "conflict", currentName);
                        else if (command.Deadline <= clock())
                            result = ShopResult.For(command, "expired", null);
                        else result = save(command.Name.Trim(), currentName, command.Deadline)
                            ? ShopResult.For(command, "ok", command.Name.Trim())
                            : ShopResult.For(command, "save_failed", null);
                        result.Capability = Control == null ? 0 : Capability;
                    }
                }
                catch (ShopSaveUnconfirmedException)
                {
                    result = ShopResult.For(command, "unknown", null);
                }
                catch (Exception)
                {
                    // Any other exception from read, save or Control becomes "save_failed" and the
                    // exception itself is dropped.
                    result = ShopResult.For(command, "save_failed", null);
                }
                result.Features = Features;
                // Only non-read commands with no Video and ControlledVersion 0 are cached: pointer
                // moves for 2 seconds, others for 120. Failures such as "conflict" are cached too,
                // so a retry with the same id replays them instead of running again.
                if (!command.IsRead && command.Video == null && command.ControlledVersion == 0)
                    completed.Add(command.RequestId, new Completed
                    {
                        Command = command,
                        Result = result,
                        Until = current + (command.IsPointerMove ? 2000 : 120000)
                    });
                return result;
            }
        }

        private sealed class Completed
        {
            public ShopCommand Command;
            public ShopResult Result;
            public long Until;
        }
    }
}
