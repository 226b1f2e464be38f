/*
 * Data shapes and final checks for a disk cleanup run: a request built through factory methods,
 * volume space figures, a progress record copied out with 克隆, target descriptions carrying filters
 * and protection lists, candidate and per-file result records, and 磁盘清理路径安全. Most path checks
 * normalise through 规范化路径, which refuses blank or relative input, then compare case-insensitively
 * against a prefix ending in a separator. When a path cannot be resolved or read, the containment
 * and reparse-chain checks answer false and 是重解析点 answers true; the exclusion, protection and keep
 * checks answer false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace windows;

public sealed class 磁盘清理请求
{
    public 磁盘清理模式 模式 { get; set; }
    public long 目标释放字节 { get; set; }
    public bool 排除微信数据 { get; set; }
    public bool 跳过Windows组件清理 { get; set; }
    public bool 手动清理Windows组件 { get; set; }
    public IReadOnlyList<磁盘清理安装包候选>? 手动安装包 { get; set; }
    public string 触发原因 { get; set; }

    /// <summary>
    /// Defaults the reason; every factory leaves the boolean flags false and 手动安装包 null.
    /// </summary>
    public static 磁盘清理请求 自动请求()
    {
        return 自动请求("自动检查");
    }

    public static 磁盘清理请求 自动请求(string 触发原因)
    {
        return new 磁盘清理请求
        {
            模式 = 磁盘清理模式.自动,
            触发原因 = 触发原因
        };
    }

    /// <summary>
    /// The amount is stored unchecked; 磁盘清理策略.手动请求可执行 is where an amount under 1 GiB is turned
    /// down. 触发原因 stays null here and in 最大清理.
    /// </summary>
    public static 磁盘清理请求 按释放量(long 目标释放字节)
    {
        return new 磁盘清理请求
        {
            模式 = 磁盘清理模式.按释放量,
            目标释放字节 = 目标释放字节
        };
    }

    public static 磁盘清理请求 最大清理()
    {
        return new 磁盘清理请求 { 模式 = 磁盘清理模式.最大清理 };
    }
}

public sealed class 磁盘空间信息
{
    public string 根目录 { get; set; }
    public long 可用字节 { get; set; }
    public long 总字节 { get; set; }
}

public sealed class 磁盘清理进度
{
    public string 触发原因 { get; set; }
    public string 系统盘根目录 { get; set; }
    public long 总字节 { get; set; }
    public bool 空间已读取 { get; set; }
    public 磁盘清理模式 模式 { get; set; }
    public string 当前阶段 { get; set; }
    public string 专项清理说明 { get; set; }
    public 磁盘专项反馈? 专项反馈 { get; set; }
    public bool 专项待恢复 { get; set; }
    public bool 正在续接专项 { get; set; }
    public bool 专项计数已拆分 { get; set; }
    public bool 专项仅核验 { get; set; }
    public long 专项本轮删除文件数 { get; set; }
    public long 专项累计删除文件数 { get; set; }
    public long 专项本轮逻辑字节 { get; set; }
    public long 专项累计逻辑字节 { get; set; }
    public string 专项未完成原因 { get; set; }
    public string 专项后续说明 { get; set; }
    public string 扩容说明 { get; set; }
    public string Windows组件清理说明 { get; set; }
    public string 当前处理路径 { get; set; }
    public long 开始可用字节 { get; set; }
    public long 当前可用字节 { get; set; }
    public long 已检查文件数 { get; set; }
    public long 已删除文件数 { get; set; }
    public long 已检查目录数 { get; set; }
    public long 已删除目录数 { get; set; }
    /// <summary>
    /// 清理器删除过程中累计核算的逻辑字节数，它不是卷可用空间差值；
    /// 实际释放量见实际释放字节数。
    /// </summary>
    public long 已删除逻辑字节数 { get; set; }
    public long 实际释放字节数 { get; set; }
    public long 失败文件数 { get; set; }
    public long 占用跳过数 { get; set; }
    public long 权限跳过数 { get; set; }
    public long 消失跳过数 { get; set; }
    public long 非空目录跳过数 { get; set; }
    /// <summary>
    /// Counts only the four skip reasons; 失败文件数 is kept apart.
    /// </summary>
    public long 可跳过项目数 => 占用跳过数 + 权限跳过数 + 消失跳过数 + 非空目录跳过数;
    public 磁盘清理文件问题? 首个阻断问题 { get; set; }
    public int? 首个阻断错误码 { get; set; }
    public bool 正在运行 { get; set; }
    public 磁盘清理停止原因 停止原因 { get; set; }
    public string? 错误 { get; set; }
    public string? 错误详情 { get; set; }

    public 磁盘清理进度 克隆()
    {
        // MemberwiseClone copies fields shallowly, so only 专项反馈 gets its own copy via its 克隆;
        // other reference members are shared with the source.
        var 副本 = (磁盘清理进度)MemberwiseClone();
        副本.专项反馈 = 专项反馈?.克隆();
        return 副本;
    }
}

public sealed class 磁盘清理目标
{
    public string 根目录 { get; set; }
    public string 名称 { get; set; }
    public TimeSpan? 最小文件年龄 { get; set; }
    public bool 是微信数据 { get; set; }
    public bool 删除空目录 { get; set; }
    /// <summary>
    /// Unlike the other flags this one starts true.
    /// </summary>
    public bool 包含子目录 { get; set; } = true;
    public IReadOnlyList<string> 排除路径关键词 { get; set; }
    public IReadOnlyList<string> 保留根目录下的目录名称 { get; set; }
    public IReadOnlyList<string> 受保护目录 { get; set; }
    internal Func<string, bool>? 历史文件名筛选 { get; set; }
    internal string? 精确文件路径 { get; set; }
    internal Func<System.IO.Stream, bool>? 历史文件内容筛选 { get; set; }
    internal Func<IDisposable>? 删除前打开保留文件 { get; set; }
    internal Func<bool>? 删除前允许清理 { get; set; }
    internal bool 仅保留微信登录 { get; set; }
}

public sealed class 磁盘清理候选文件
{
    public string 路径 { get; set; }
    public long 字节数 { get; set; }
    public DateTime 最后写入时间Utc { get; set; }
    public bool 是目录 { get; set; }
}

public sealed class 磁盘清理文件结果
{
    public bool 已删除 { get; set; }
    public long 字节数 { get; set; }
    public string? 错误 { get; set; }
    public 磁盘清理文件问题 问题分类 { get; set; }
    public int? 错误码 { get; set; }
}

/// <summary>
/// 删除前重新执行的最终路径安全校验，避免枚举后目录链被替换。
/// </summary>
public static class 磁盘清理路径安全
{
    /// <summary>
    /// A path equal to the root is rejected, and the separator added by 目录前缀 keeps C:\Temp2\a out
    /// of root C:\Temp. For a volume root C:\ the prefix is still C:\.
    /// </summary>
    public static bool 候选位于根目录下(string 根目录, string 候选路径)
    {
        var 根 = 规范化目录(根目录);
        var 候选 = 规范化路径(候选路径);
        if (string.IsNullOrEmpty(根) || string.IsNullOrEmpty(候选)) return false;
        if (string.Equals(根, 候选, StringComparison.OrdinalIgnoreCase)) return false;
        return 候选.StartsWith(目录前缀(根), StringComparison.OrdinalIgnoreCase);
    }

    public static bool 是重解析点(string 路径)
    {
        try
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // path that no longer exists is also reported as a reparse point.
            return (System.IO.File.GetAttributes(路径) & System.IO.FileAttributes.ReparsePoint) != 0;
        }
        catch (System.IO.IOException)
        {
            // 路径存在竞态或 ACL 阻断时无法证明它不是重解析点；必须阻断删除。
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>
    /// Checks the candidate and each ancestor up to and including the root itself, stopping at the
    /// root; directories above the root are not examined.
    /// </summary>
    public static bool 路径链没有重解析点(string 根目录, string 候选路径)
    {
        if (!候选位于根目录下(根目录, 候选路径)) return false;
        try
        {
            var 根 = 规范化目录(根目录)!.TrimEnd('\\', '/');
            var 当前 = 规范化路径(候选路径);
            while (!string.IsNullOrWhiteSpace(当前))
            {
                if (是重解析点(当前)) return false;
                if (string.Equals(当前.TrimEnd('\\', '/'), 根, StringComparison.OrdinalIgnoreCase)) return true;
                // GetDirectoryName returns null past the volume root, which ends the loop with
                // false.
                当前 = System.IO.Path.GetDirectoryName(当前);
            }
        }
        catch (System.ArgumentException)
        {
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
        return false;
    }

    /// <summary>
    /// 只接受绝对路径，并从完整路径逐级校验到卷根；相对路径直接拒绝。
    /// </summary>
    public static bool 完整路径链没有重解析点(string 路径)
    {
        if (string.IsNullOrWhiteSpace(路径) || !System.IO.Path.IsPathRooted(路径)) return false;
        try
        {
            var 完整路径 = System.IO.Path.GetFullPath(路径);
            var 根 = System.IO.Path.GetPathRoot(完整路径);
            var 当前 = 完整路径.TrimEnd('\\', '/');
            // Without this a path naming the volume root would be checked as bare C:, which
            // Windows reads as the current directory on drive C, so the root form with its
            // separator is restored.
            if (string.Equals(当前, 根.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) 当前 = 根;
            while (!string.IsNullOrWhiteSpace(当前))
            {
                if (是重解析点(当前)) return false;
                if (string.Equals(当前.TrimEnd('\\', '/'), 根.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return true;
                var 父目录 = System.IO.Directory.GetParent(当前);
                // A null parent means the top was reached with no reparse point found.
                if (父目录 is null) return true;
                当前 = 父目录.FullName;
            }
        }
        catch (ArgumentException)
        {
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
        return false;
    }

    public static bool 路径命中排除关键词(
        string 根目录,
        string 候选路径,
        IEnumerable<string>? 关键词列表)
    {
        if (关键词列表 is null || !候选位于根目录下(根目录, 候选路径)) return false;
        try
        {
            var 根 = 规范化目录(根目录)!;
            var 候选 = 规范化路径(候选路径)!;
            // Slicing cannot fail here because 候选位于根目录下 already proved the prefix; only segments
            // below the root are matched, so keywords in the root path itself never count.
            var 相对路径 = 候选.Substring(根.Length).TrimStart('\\', '/');
            var 分段 = 相对路径.Split(
                new[] { '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var 名称 in 分段)
            {
                foreach (var 关键词 in 关键词列表)
                {
                    // Substring match, case-insensitive: keyword cache hits both Cache and
                    // MyCacheFiles; blank keywords are ignored.
                    if (!string.IsNullOrWhiteSpace(关键词)
                        && 名称.IndexOf(关键词, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
        }
        catch (ArgumentException) { }
        catch (System.IO.IOException) { }
        return false;
    }

    public static bool 路径位于受保护目录(string 候选路径, IEnumerable<string>? 受保护目录列表)
    {
        if (受保护目录列表 is null) return false;
        // Unlike the other checks no root is involved: a path equal to or below any protected
        // directory matches, and unusable entries are skipped.
        var 候选 = 规范化目录(候选路径);
        if (string.IsNullOrEmpty(候选)) return false;
        foreach (var 受保护目录 in 受保护目录列表)
        {
            var 受保护 = 规范化目录(受保护目录);
            if (string.IsNullOrEmpty(受保护)) continue;
            if (string.Equals(候选, 受保护, StringComparison.OrdinalIgnoreCase)
                || 候选.StartsWith(目录前缀(受保护), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static bool 是根目录下保留目录(
        string 根目录,
        string 候选路径,
        IEnumerable<string>? 目录名称列表)
    {
        if (目录名称列表 is null || !候选位于根目录下(根目录, 候选路径)) return false;
        try
        {
            var 根 = 规范化目录(根目录)!;
            var 候选 = 规范化路径(候选路径)!.TrimEnd('\\', '/');
            // Only direct children qualify: with root C:\Data and name keep, C:\Data\Keep matches
            // but C:\Data\Keep\sub does not. The comparison works because 规范化目录 and
            // GetDirectoryName both keep the separator only on a volume root.
            if (!string.Equals(System.IO.Path.GetDirectoryName(候选), 根, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var 名称 = System.IO.Path.GetFileName(候选);
            return 目录名称列表.Any(目录名称 =>
                string.Equals(目录名称, 名称, StringComparison.OrdinalIgnoreCase));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    private static string? 规范化目录(string? 路径)
    {
        var 规范化 = 规范化路径(路径);
        if (string.IsNullOrEmpty(规范化)) return null;
        var 卷根 = System.IO.Path.GetPathRoot(规范化);
        // A volume root keeps its trailing separator because bare C: means the drive's current
        // directory; every other directory loses it so comparisons line up.
        if (string.Equals(卷根, 规范化, StringComparison.OrdinalIgnoreCase)) return 规范化;
        return 规范化.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
    }

    private static string 目录前缀(string 目录)
    {
        var 标准目录 = 目录.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        return 标准目录 + System.IO.Path.DirectorySeparatorChar;
    }

    private static string? 规范化路径(string? 路径)
    {
        if (string.IsNullOrWhiteSpace(路径)) return null;
        if (!System.IO.Path.IsPathRooted(路径)) return null;
        try
        {
            // GetFullPath collapses . and .. segments, so C:\Data\..\Windows is compared as
            // C:\Windows and cannot pass a prefix check on C:\Data.
            return System.IO.Path.GetFullPath(路径);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }
}
