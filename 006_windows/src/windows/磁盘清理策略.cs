/*
 * Pure threshold and scheduling rules for disk cleanup, all in bytes with 1 GiB = 1024^3; none of
 * these methods read the disk themselves.
 */
using System;

namespace windows;

public enum 磁盘清理模式
{
    自动,
    按释放量,
    最大清理
}

public static class 磁盘清理策略
{
    public const long 一GiB = 1024L * 1024 * 1024;
    public const long 自动停止可用空间 = 10 * 一GiB;
    public const long 自动清理最大容量 = 128L * 一GiB;
    public const long 自动扩容容量上限 = 60L * 一GiB;
    public static readonly TimeSpan 自动清理窗口期 = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 容量超过 128 GiB 或未知容量的系统盘禁止自动清理，必须要求用户明确选择。
    /// </summary>
    public static bool 自动清理需要用户选择(long 总字节)
    {
        // Unknown size (0 or negative) also needs a choice; exactly 128 GiB still counts as
        // automatic.
        return 总字节 <= 0 || 总字节 > 自动清理最大容量;
    }

    /// <summary>
    /// 自动清理只看系统盘绝对剩余空间：剩余低于 1 GiB 时触发。
    /// </summary>
    public static bool 自动请求应触发(long 可用字节)
    {
        return 可用字节 < 一GiB;
    }

    /// <summary>
    /// 60 GiB 及以上不修改系统分区，因此没有自动扩容资格。
    /// </summary>
    public static bool 应检查自动扩容(long 总字节)
    {
        return 总字节 > 0 && 总字节 < 自动扩容容量上限;
    }

    public static bool 手动请求可执行(
        磁盘清理模式 模式,
        long 目标释放字节)
    {
        // 自动 mode is never accepted here; 按释放量 needs at least 1 GiB.
        return 模式 == 磁盘清理模式.最大清理
               || (模式 == 磁盘清理模式.按释放量
                   && 目标释放字节 >= 一GiB);
    }

    public static bool 已达到定量目标(
        long 基线可用字节,
        long 当前可用字节,
        long 目标释放字节)
    {
        if (目标释放字节 <= 0) return true;
        // Free space that shrank counts as 0 released; baseline 5 GiB, now 7 GiB, target 2 GiB
        // gives true.
        long 已释放 = Math.Max(0, 当前可用字节 - 基线可用字节);
        return 已释放 >= 目标释放字节;
    }

    /// <summary>
    /// 下一次检查固定为本地时间凌晨 3:00。
    /// </summary>
    public static DateTime 计算下一次三点(DateTime 当前时间)
    {
        var 今天 = 当前时间.Date.AddHours(3);
        // At exactly 03:00 this returns tomorrow's 03:00; at 02:59 it returns today's.
        return 当前时间 < 今天 ? 今天 : 今天.AddDays(1);
    }
}
