/*
 * Verifies an RSA PKCS#1 SHA256 signature over the UTF-8 bytes of a job manifest, then parses the
 * manifest under a strict schema into 重装任务清单 and 重装驱动包. 验证并解析 checks its arguments, decodes the
 * Base64 signature and verifies under a lock. Only after that succeeds does it hand the text to
 * 严格重装任务清单解析器.解析. The parser rejects duplicate keys, trailing content, unknown or missing fields
 * at each object level, wrong token types and out-of-range numbers. Each rejection throws
 * InvalidDataException with a JSON path such as $.os.isoUri. Setters on the result types are
 * internal, so code outside the assembly cannot change parsed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace renvonix.系统重装;

/// <summary>
/// Built only by 解析; WinPe地址 and 首次启动地址 are typed nullable, yet 读取Https地址 either returns a Uri or
/// throws, so a parsed manifest always has both.
/// </summary>
public sealed class 重装任务清单
{
    public int 架构版本 { get; internal set; }
    public string 任务编号 { get; internal set; }
    public long 机器码 { get; internal set; }
    public DateTime 过期Utc { get; internal set; }
    public string 目标磁盘唯一Id { get; internal set; }
    public string 目标磁盘序列号 { get; internal set; }
    public long 目标磁盘字节数 { get; internal set; }
    public string 目标磁盘分区样式 { get; internal set; }
    public string 系统名称 { get; internal set; }
    public string 架构 { get; internal set; }
    public int 镜像索引 { get; internal set; }
    /// <summary>
    /// The only address checked against the Microsoft host list; WinPE, driver and bootstrap
    /// addresses need just HTTPS without user info.
    /// </summary>
    public Uri 安装包地址 { get; internal set; }
    public long 安装包字节数 { get; internal set; }
    public string 安装包Sha256 { get; internal set; }
    public Uri? WinPe地址 { get; internal set; }
    public long WinPe字节数 { get; internal set; }
    public string WinPeSha256 { get; internal set; }
    public string WinPeBuild { get; internal set; }
    public string Uefi证书颁发机构 { get; internal set; }
    public bool 使用BootEx { get; internal set; }
    public long 最小磁盘字节数 { get; internal set; }
    public long 最小内存字节数 { get; internal set; }
    public long 暂存冗余字节数 { get; internal set; }
    public bool 仅Uefi { get; internal set; }
    public IReadOnlyList<重装驱动包> 驱动包 { get; internal set; }
    public Uri? 首次启动地址 { get; internal set; }
    public long 首次启动字节数 { get; internal set; }
    public string 首次启动Sha256 { get; internal set; }
    public string 完成令牌 { get; internal set; }
}

public sealed class 重装驱动包
{
    public string 名称 { get; internal set; }
    public Uri 地址 { get; internal set; }
    public long 字节数 { get; internal set; }
    public string Sha256 { get; internal set; }
}

/// <summary>复制 RSA 公钥并串行进入非线程安全的 RSA 验签，避免释放期间复用被关闭的句柄。</summary>
public sealed class 重装任务签名验证器 : IDisposable
{
    /// <summary>
    /// A private copy holding only public parameters, created in the constructor and disposed by
    /// this instance.
    /// </summary>
    private readonly RSA 公钥;
    /// <summary>
    /// Read and written only under 验签锁, so Dispose cannot release the key while a verification is
    /// running.
    /// </summary>
    private bool 已释放;
    private readonly object 验签锁 = new();

    public 重装任务签名验证器(RSA 公钥)
    {
        if (公钥 == null) throw new ArgumentNullException(nameof(公钥));
        var 副本 = RSA.Create();
        try
        {
            // 只保存公钥参数投影，调用方传入的私钥或无关密钥仍不会被本地任务路径取得。
            副本.ImportParameters(公钥.ExportParameters(false));
            this.公钥 = 副本;
        }
        catch
        {
            // If export or import fails, the half-built copy is disposed before the exception is
            // rethrown.
            副本.Dispose();
            throw;
        }
    }

    public 重装任务清单 验证并解析(
        string 任务编号,
        string 清单Json,
        string 签名Base64,
        DateTime 当前Utc)
    {
        // Cheap argument checks come before Base64 decoding and any cryptographic work.
        if (string.IsNullOrWhiteSpace(任务编号))
            throw new InvalidDataException("任务编号不能为空。");
        if (string.IsNullOrEmpty(清单Json))
            throw new InvalidDataException("清单 JSON 不能为空。");
        if (当前Utc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("当前时间必须是 UTC。", nameof(当前Utc));

        byte[] 签名;
        // A null signature is treated as empty, so it reaches verification as a zero-length array
        // instead of throwing ArgumentNullException.
        try { 签名 = Convert.FromBase64String(签名Base64 ?? string.Empty); }
        catch (FormatException ex)
        {
            throw new InvalidDataException("清单签名不是有效的 Base64。", ex);
        }

        // The signature covers these exact bytes, so any change to whitespace, key order or
        // escaping in the JSON text makes verification fail.
        byte[] 清单字节 = Encoding.UTF8.GetBytes(清单Json);
        bool 已验签;
        try
        {
            lock (验签锁)
            {
                if (已释放)
                    throw new ObjectDisposedException(nameof(重装任务签名验证器));
                // 每次验签显式指定 SHA256 与 PKCS#1 填充。
                已验签 = 公钥.VerifyData(清单字节, 签名, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("清单签名验证失败。", ex);
        }
        if (!已验签)
            throw new InvalidDataException("清单签名验证失败。");
        // Parsing runs only on verified text, and it uses the same 当前Utc as the expiry reference.
        return 严格重装任务清单解析器.解析(任务编号, 清单Json, 当前Utc);
    }

    public void Dispose()
    {
        lock (验签锁)
        {
            // Repeated Dispose calls return here; later 验证并解析 calls throw ObjectDisposedException
            // inside the lock.
            if (已释放) return;
            已释放 = true;
            公钥.Dispose();
        }
    }
}

internal static class 严格重装任务清单解析器
{
    /// <summary>
    /// Lowercase only, stricter than the pattern in 微软官方系统介质, so an uppercase hash in the manifest
    /// is rejected.
    /// </summary>
    private static readonly Regex Sha256格式 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    public static 重装任务清单 解析(string 任务编号, string json, DateTime 当前Utc)
    {
        var 根 = 读取根对象(json);
        必须恰好包含(根, "$", "schemaVersion", "jobId", "machineCode", "expiresUtc",
            "targetDisk", "os", "winpe", "requirements", "bootPolicy", "drivers", "postInstall");
        int 架构版本 = 读取整数(根, "schemaVersion", "$", 1, 1);
        string 解析任务编号 = 读取非空字符串(根, "jobId", "$");
        // The job id in the package wrapper and the one inside the signed JSON must match
        // ordinally.
        if (!string.Equals(任务编号, 解析任务编号, StringComparison.Ordinal))
            throw new InvalidDataException("任务包与清单的任务编号不一致。");
        var 过期 = 读取Utc时间(根, "expiresUtc", "$");
        // Window check against the supplied time T: expiry at T is rejected, T+24h is accepted,
        // and T+24h plus one second is rejected.
        if (过期 <= 当前Utc)
            throw new InvalidDataException("系统重装任务已经过期。");
        if (过期 > 当前Utc.AddHours(24))
            throw new InvalidDataException("系统重装任务有效期超过 24 小时上限。");

        var 目标磁盘 = 读取对象(根, "targetDisk", "$");
        必须恰好包含(目标磁盘, "$.targetDisk", "diskUniqueId", "diskSerialNumber", "diskBytes", "partitionStyle");
        string 磁盘Id = 读取非空字符串(目标磁盘, "diskUniqueId", "$.targetDisk");
        string 磁盘序列号 = 读取非空字符串(目标磁盘, "diskSerialNumber", "$.targetDisk");
        // Each identifier is capped at 256 characters; the partition style must be exactly "GPT".
        if (磁盘Id.Length > 256 || 磁盘序列号.Length > 256)
            throw new InvalidDataException("签名目标磁盘标识超过 256 字符上限。");
        string 分区样式 = 读取非空字符串(目标磁盘, "partitionStyle", "$.targetDisk");
        if (!string.Equals(分区样式, "GPT", StringComparison.Ordinal))
            throw new InvalidDataException("签名目标磁盘必须是 GPT。");

        var 操作系统 = 读取对象(根, "os", "$");
        必须恰好包含(操作系统, "$.os", "name", "architecture", "imageIndex", "isoUri", "isoBytes", "isoSha256");
        string 架构 = 读取非空字符串(操作系统, "architecture", "$.os");
        if (!string.Equals(架构, "x64", StringComparison.Ordinal))
            throw new InvalidDataException("不支持的系统架构：" + 架构);
        Uri 安装包地址 = 读取Https地址(操作系统, "isoUri", "$.os");
        if (!微软官方系统介质.允许地址(安装包地址))
            throw new InvalidDataException("$.os.isoUri 必须指向微软官方 HTTPS 地址。");

        var winpe = 读取对象(根, "winpe", "$");
        必须恰好包含(winpe, "$.winpe", "uri", "bytes", "sha256", "build");
        var 硬件 = 读取对象(根, "requirements", "$");
        必须恰好包含(硬件, "$.requirements", "minDiskBytes", "minMemoryBytes", "stagingOverheadBytes", "uefiOnly");
        var 启动 = 读取对象(根, "bootPolicy", "$");
        必须恰好包含(启动, "$.bootPolicy", "uefiCertificateAuthority", "useBootEx");
        string 证书 = 读取非空字符串(启动, "uefiCertificateAuthority", "$.bootPolicy");
        bool useBootEx = 读取布尔值(启动, "useBootEx", "$.bootPolicy");
        // Only two pairs pass: "2011" with useBootEx false, or "2023" with true; "2023" with false
        // or "2011" with true is rejected.
        bool 受限 = string.Equals(证书, "2011", StringComparison.Ordinal) && !useBootEx;
        bool 完整 = string.Equals(证书, "2023", StringComparison.Ordinal) && useBootEx;
        if (!受限 && !完整)
            throw new InvalidDataException("签名 UEFI 证书与 BootEx 策略组合无效。");
        var postInstall = 读取对象(根, "postInstall", "$");
        必须恰好包含(postInstall, "$.postInstall", "bootstrapUri", "bootstrapBytes", "bootstrapSha256", "completionToken");

        // Initializer reads run in the written order and the first failure throws. machineCode and
        // every byte count must be at least 1, while stagingOverheadBytes may be 0.
        return new 重装任务清单
        {
            架构版本 = 架构版本,
            任务编号 = 解析任务编号,
            机器码 = 读取长整数(根, "machineCode", "$", 1, long.MaxValue),
            过期Utc = 过期,
            目标磁盘唯一Id = 磁盘Id,
            目标磁盘序列号 = 磁盘序列号,
            目标磁盘字节数 = 读取长整数(目标磁盘, "diskBytes", "$.targetDisk", 1, long.MaxValue),
            目标磁盘分区样式 = 分区样式,
            系统名称 = 读取非空字符串(操作系统, "name", "$.os"),
            架构 = 架构,
            镜像索引 = 读取整数(操作系统, "imageIndex", "$.os", 1, int.MaxValue),
            安装包地址 = 安装包地址,
            安装包字节数 = 读取长整数(操作系统, "isoBytes", "$.os", 1, long.MaxValue),
            安装包Sha256 = 读取Sha256(操作系统, "isoSha256", "$.os"),
            WinPe地址 = 读取Https地址(winpe, "uri", "$.winpe"),
            WinPe字节数 = 读取长整数(winpe, "bytes", "$.winpe", 1, long.MaxValue),
            WinPeSha256 = 读取Sha256(winpe, "sha256", "$.winpe"),
            WinPeBuild = 读取非空字符串(winpe, "build", "$.winpe"),
            Uefi证书颁发机构 = 证书,
            使用BootEx = useBootEx,
            最小磁盘字节数 = 读取长整数(硬件, "minDiskBytes", "$.requirements", 1, long.MaxValue),
            最小内存字节数 = 读取长整数(硬件, "minMemoryBytes", "$.requirements", 1, long.MaxValue),
            暂存冗余字节数 = 读取长整数(硬件, "stagingOverheadBytes", "$.requirements", 0, long.MaxValue),
            仅Uefi = 读取布尔值(硬件, "uefiOnly", "$.requirements"),
            驱动包 = 读取驱动包(根),
            首次启动地址 = 读取Https地址(postInstall, "bootstrapUri", "$.postInstall"),
            首次启动字节数 = 读取长整数(postInstall, "bootstrapBytes", "$.postInstall", 1, long.MaxValue),
            首次启动Sha256 = 读取Sha256(postInstall, "bootstrapSha256", "$.postInstall"),
            完成令牌 = 读取非空字符串(postInstall, "completionToken", "$.postInstall")
        };
    }

    private static JObject 读取根对象(string json)
    {
        try
        {
            using var 文本读取器 = new StringReader(json);
            // DateParseHandling.None keeps date text as a string so 读取Utc时间 can apply its own
            // format, and FloatParseHandling.Decimal reads non-integer numbers as decimals.
            using var reader = new JsonTextReader(文本读取器)
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            var root = JObject.Load(reader, new JsonLoadSettings
            {
                LineInfoHandling = LineInfoHandling.Load,
                CommentHandling = CommentHandling.Ignore,
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // Any token after the root object, such as a second object, makes the text invalid
            // instead of being ignored.
            if (reader.Read())
                throw new InvalidDataException("清单 JSON 根对象后存在多余内容。");
            return root;
        }
        catch (JsonReaderException ex)
        {
            // Newtonsoft reports a duplicate property with a message containing "already exists";
            // that text selects the duplicate-field message. All other reader errors, including a
            // root that is not an object, get the generic one.
            var message = ex.Message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0
                ? "清单 JSON 包含重复字段。"
                : "清单 JSON 格式错误。";
            throw new InvalidDataException(message, ex);
        }
    }

    private static void 必须恰好包含(JObject 对象, string 路径, params string[] 字段)
    {
        // Names are compared ordinally, so "JobId" counts as unknown. Unknown names are reported
        // before missing ones.
        var 允许字段 = new HashSet<string>(字段, StringComparer.Ordinal);
        foreach (var 属性 in 对象.Properties())
            if (!允许字段.Contains(属性.Name))
                throw new InvalidDataException(路径 + " 包含未知字段：" + 属性.Name);
        foreach (var 字段名 in 字段)
            if (对象.Property(字段名, StringComparison.Ordinal) == null)
                throw new InvalidDataException(路径 + " 缺少字段：" + 字段名);
    }

    private static JObject 读取对象(JObject 对象, string 名称, string 路径)
    {
        if (!(对象[名称] is JObject 值))
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是对象。");
        return 值;
    }

    private static string 读取非空字符串(JObject 对象, string 名称, string 路径)
    {
        // The token must be a JSON string; a number, boolean or null is rejected even where it
        // could be converted, and so is a whitespace-only string.
        if (!(对象[名称] is JValue 值) || 值.Type != JTokenType.String || string.IsNullOrWhiteSpace((string?)值))
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是非空字符串。");
        return (string)值!;
    }

    private static int 读取整数(JObject 对象, string 名称, string 路径, int 最小值, int 最大值)
    {
        // The range is checked against the int bounds before the checked cast, so the cast itself
        // cannot overflow.
        long 值 = 读取长整数(对象, 名称, 路径, 最小值, 最大值);
        return checked((int)值);
    }

    private static long 读取长整数(JObject 对象, string 名称, string 路径, long 最小值, long 最大值)
    {
        // Only integer tokens pass; 1.0 is a Float token and is rejected. An integer beyond long
        // range fails in Value<long> and is mapped to the range message.
        if (!(对象[名称] is JValue 原始) || 原始.Type != JTokenType.Integer)
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是整数。");
        long 值;
        try { 值 = 原始.Value<long>(); }
        catch (Exception ex) when (ex is OverflowException || ex is FormatException)
        {
            throw new InvalidDataException(路径 + "." + 名称 + " 超出整数范围。", ex);
        }
        if (值 < 最小值 || 值 > 最大值)
            throw new InvalidDataException(路径 + "." + 名称 + " 超出允许范围。");
        return 值;
    }

    private static bool 读取布尔值(JObject 对象, string 名称, string 路径)
    {
        if (!(对象[名称] is JValue 原始) || 原始.Type != JTokenType.Boolean)
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是布尔值。");
        return (bool)原始;
    }

    private static DateTime 读取Utc时间(JObject 对象, string 名称, string 路径)
    {
        string text = 读取非空字符串(对象, 名称, 路径);
        // The "O" pattern requires the full round-trip shape yyyy-MM-ddTHH:mm:ss.fffffffZ, and the
        // Z suffix check rejects offsets such as +08:00 that would otherwise parse.
        if (!DateTime.TryParseExact(text, "O", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ||
            !text.EndsWith("Z", StringComparison.Ordinal))
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是 ISO 8601 UTC 时间。");
        // Forces Kind to Utc so comparisons with 当前Utc are between UTC values.
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    private static Uri 读取Https地址(JObject 对象, string 名称, string 路径)
    {
        // The scheme check ignores case and the host is not restricted here; host checks are left
        // to callers such as the isoUri step.
        if (!Uri.TryCreate(读取非空字符串(对象, 名称, 路径), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是无用户信息的绝对 HTTPS 地址。");
        return uri;
    }

    private static string 读取Sha256(JObject 对象, string 名称, string 路径)
    {
        string value = 读取非空字符串(对象, 名称, 路径);
        if (!Sha256格式.IsMatch(value))
            throw new InvalidDataException(路径 + "." + 名称 + " 必须是 64 位小写十六进制 SHA256。");
        return value;
    }

    private static IReadOnlyList<重装驱动包> 读取驱动包(JObject 根)
    {
        if (!(根["drivers"] is JArray array))
            throw new InvalidDataException("$.drivers 必须是数组。");
        // An empty array is allowed and yields an empty list; more than 999 entries are rejected
        // before any item is read.
        if (array.Count > 999)
            throw new InvalidDataException("$.drivers 最多允许 999 个驱动包。");
        var 结果 = new List<重装驱动包>(array.Count);
        for (int i = 0; i < array.Count; i++)
        {
            if (!(array[i] is JObject item))
                throw new InvalidDataException("$.drivers[" + i.ToString(CultureInfo.InvariantCulture) + "] 必须是对象。");
            // Errors name the element index, for example $.drivers[3].uri for the fourth entry.
            string path = "$.drivers[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            必须恰好包含(item, path, "name", "uri", "bytes", "sha256");
            结果.Add(new 重装驱动包
            {
                名称 = 读取非空字符串(item, "name", path),
                地址 = 读取Https地址(item, "uri", path),
                字节数 = 读取长整数(item, "bytes", path, 1, long.MaxValue),
                Sha256 = 读取Sha256(item, "sha256", path)
            });
        }
        return 结果;
    }
}
