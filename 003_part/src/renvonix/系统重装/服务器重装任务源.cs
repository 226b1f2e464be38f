/*
 * Fetches a signed reinstall job for an account and machine through I服务器重装任务通道 and verifies it
 * with 重装任务签名验证器. It then cross-checks the parsed manifest against the capabilities the client
 * reported. 获取已验证任务 runs in a fixed order: input checks, channel fetch, clock read, verification
 * and parsing, then machine, disk and BootEx comparisons. 上报 and 消费完成令牌 pass status and completion
 * tokens through the same channel after their own argument checks. 已验证重装任务 keeps the parsed
 * manifest together with the raw JSON and signature it came from.
 */
using System;
using System.IO;

namespace renvonix.系统重装;

/// <summary>记录无盘或本地 PE 上报的真实硬件和系统盘能力。</summary>
public sealed class 重装客户端能力
{
    /// <summary>
    /// 验证身份和能力 requires 架构 to be exactly "x64" and 系统盘分区样式 exactly "GPT", compared ordinally and
    /// case-sensitively.
    /// </summary>
    public string 架构 { get; set; }
    public long 系统盘字节数 { get; set; }
    public string 系统盘唯一Id { get; set; }
    public string 系统盘序列号 { get; set; }
    public string 系统盘分区样式 { get; set; }
    public long 内存字节数 { get; set; }
    public bool 是Uefi { get; set; }
    public bool 支持BootEx { get; set; }
}

/// <summary>表示服务器返回的签名重装任务包。</summary>
public sealed class 服务器重装任务包
{
    public string 任务编号 { get; set; }
    public string 清单Json { get; set; }
    public string 清单签名Base64 { get; set; }
}

/// <summary>保存同一次验证解析出的清单对象和原始签名包。</summary>
public sealed class 已验证重装任务
{
    /// <summary>
    /// Keeps the raw JSON and signature exactly as received next to the parsed manifest; any null
    /// argument throws ArgumentNullException.
    /// </summary>
    public 已验证重装任务(重装任务清单 清单, string 清单Json, string 清单签名Base64)
    {
        this.清单 = 清单 ?? throw new ArgumentNullException(nameof(清单));
        this.清单Json = 清单Json ?? throw new ArgumentNullException(nameof(清单Json));
        this.清单签名Base64 = 清单签名Base64 ?? throw new ArgumentNullException(nameof(清单签名Base64));
    }

    public 重装任务清单 清单 { get; }
    public string 清单Json { get; }
    public string 清单签名Base64 { get; }
}

/// <summary>校验身份与客户端能力后从服务器通道获取重装任务并验签。</summary>
public sealed class 服务器重装任务源
{
    private readonly I服务器重装任务通道 通道;
    private readonly 重装任务签名验证器 验证器;
    /// <summary>
    /// Injected clock; it must return a DateTime whose Kind is Utc, or 获取已验证任务 throws
    /// InvalidOperationException after the package was already fetched.
    /// </summary>
    private readonly Func<DateTime> 当前Utc;

    public 服务器重装任务源(I服务器重装任务通道 通道, 重装任务签名验证器 验证器, Func<DateTime> 当前Utc)
    {
        this.通道 = 通道 ?? throw new ArgumentNullException(nameof(通道));
        this.验证器 = 验证器 ?? throw new ArgumentNullException(nameof(验证器));
        this.当前Utc = 当前Utc ?? throw new ArgumentNullException(nameof(当前Utc));
    }

    /// <summary>
    /// Same checks and exceptions as 获取已验证任务; only the parsed manifest is returned.
    /// </summary>
    public 重装任务清单 获取(string 账号, long 机器码, 重装客户端能力 能力)
    {
        return 获取已验证任务(账号, 机器码, 能力).清单;
    }

    /// <summary>返回已验证清单及其原始签名包；清单继续携带完成令牌。</summary>
    public 已验证重装任务 获取已验证任务(string 账号, long 机器码, 重装客户端能力 能力)
    {
        // Argument checks run first, so invalid input throws before the channel is contacted.
        验证身份和能力(账号, 机器码, 能力);
        var 任务包 = 通道.获取任务(账号, 机器码, 能力) ??
                    throw new InvalidDataException("服务器未返回系统重装任务包。");
        // 取得任务包之后再读取时钟并验签，过期检查使用领取后的时间。
        var 当前时间 = 当前Utc();
        if (当前时间.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("系统重装任务时钟必须返回 UTC。");
        var 清单 = 验证器.验证并解析(任务包.任务编号, 任务包.清单Json, 任务包.清单签名Base64, 当前时间);
        // The signature proves where the manifest came from, not that it targets this machine, so
        // the machine code, disk identity and BootEx need these separate checks against what the
        // caller reported.
        if (清单.机器码 != 机器码)
            throw new InvalidDataException("签名清单机器码与当前机器不一致。");
        // All four must match exactly; string != is ordinal, so a serial number differing only in
        // case is rejected.
        if (清单.目标磁盘唯一Id != 能力.系统盘唯一Id ||
            清单.目标磁盘序列号 != 能力.系统盘序列号 ||
            清单.目标磁盘字节数 != 能力.系统盘字节数 ||
            清单.目标磁盘分区样式 != 能力.系统盘分区样式)
            throw new InvalidDataException("签名清单目标磁盘与当前系统盘身份不一致。");
        // A manifest without BootEx is accepted whether or not the client supports it.
        if (清单.使用BootEx && !能力.支持BootEx)
            throw new InvalidDataException("签名清单要求 BootEx，但当前客户端未声明支持。");
        return new 已验证重装任务(清单, 任务包.清单Json, 任务包.清单签名Base64);
    }

    public void 上报(string 账号, long 机器码, string 任务编号, string 阶段, string 结果摘要)
    {
        if (string.IsNullOrWhiteSpace(账号)) throw new ArgumentException("账号不能为空。", nameof(账号));
        if (机器码 <= 0) throw new ArgumentOutOfRangeException(nameof(机器码), "机器码必须大于零。");
        if (string.IsNullOrWhiteSpace(任务编号)) throw new ArgumentException("任务编号不能为空。", nameof(任务编号));
        if (string.IsNullOrWhiteSpace(阶段)) throw new ArgumentException("阶段不能为空。", nameof(阶段));
        // 阶段 is cut to 64 characters and 结果摘要 to 1024, and a null or empty summary is sent as an
        // empty string; for example, a 1500-character summary arrives as its first 1024
        // characters.
        通道.上报状态(账号, 机器码, 任务编号, 截断(阶段, 64), 截断(结果摘要, 1024));
    }

    public bool 消费完成令牌(string 账号, long 机器码, string 任务编号, string 完成令牌)
    {
        // Unlike 上报, bad arguments yield false instead of an exception, so callers get one boolean
        // both for invalid input and for whatever the channel returns.
        if (string.IsNullOrWhiteSpace(账号) ||
            机器码 <= 0 ||
            string.IsNullOrWhiteSpace(任务编号) ||
            string.IsNullOrWhiteSpace(完成令牌))
        {
            return false;
        }
        return 通道.消费完成令牌(账号, 机器码, 任务编号, 完成令牌);
    }

    private static void 验证身份和能力(string 账号, long 机器码, 重装客户端能力 能力)
    {
        if (string.IsNullOrWhiteSpace(账号)) throw new ArgumentException("账号不能为空。", nameof(账号));
        if (机器码 <= 0) throw new ArgumentOutOfRangeException(nameof(机器码), "机器码必须大于零。");
        if (能力 == null) throw new ArgumentNullException(nameof(能力));
        if (!string.Equals(能力.架构, "x64", StringComparison.Ordinal))
            throw new ArgumentException("系统重装只支持 x64 架构。", nameof(能力));
        if (能力.系统盘字节数 <= 0 || 能力.内存字节数 <= 0)
            throw new ArgumentException("系统盘和内存容量必须大于零。", nameof(能力));
        if (string.IsNullOrWhiteSpace(能力.系统盘唯一Id) || string.IsNullOrWhiteSpace(能力.系统盘序列号))
            throw new ArgumentException("系统盘稳定身份不能为空。", nameof(能力));
        if (!string.Equals(能力.系统盘分区样式, "GPT", StringComparison.Ordinal))
            throw new ArgumentException("系统盘必须是 GPT。", nameof(能力));
    }

    private static string 截断(string 值, int 最大长度)
    {
        if (string.IsNullOrEmpty(值)) return string.Empty;
        return 值.Length <= 最大长度 ? 值 : 值.Substring(0, 最大长度);
    }
}
