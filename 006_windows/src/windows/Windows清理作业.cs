/*
 * Runs Windows cleanup work behind IWindows磁盘清理作业 in one of two ways. The first polls a
 * scheduled-task run through Refresh and State, then checks the registered task's LastTaskResult.
 * The second waits on a process through the IWindows清理进程句柄 abstraction. Windows回收站清理器 empties one
 * root's recycle bin through shell32, checking first whether the bin is already empty. Both its
 * query and its empty step can be replaced through the internal constructor.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
namespace windows;

/// <summary>
/// All four objects are handed to 释放Com对象 together in Dispose. Only 运行任务 is refreshed and stopped,
/// and 注册任务 supplies LastTaskResult.
/// </summary>
internal sealed class Windows计划任务清理作业(
    System.Object 运行任务,
    System.Object 注册任务,
    System.Object 文件夹,
    System.Object 服务) : IWindows磁盘清理作业
{
    private const Int32 任务实例已结束 = unchecked((Int32)0x8004130B);
    private const Int32 已排队 = 2;
    private const Int32 正在运行 = 4;

    /// <summary>
    /// Each sleep is capped at 250 ms and floored at 1 ms. With 100 ms left it sleeps 100 ms, and
    /// with 1000 ms left it sleeps 250 ms. It returns false on timeout without reading the result.
    /// </summary>
    public System.Boolean 等待完成(System.TimeSpan 最长等待时间)
    {
        var 计时 = System.Diagnostics.Stopwatch.StartNew();
        while (仍在执行())
        {
            var 剩余 = 最长等待时间 - 计时.Elapsed;
            if (剩余 <= System.TimeSpan.Zero) return false;
            System.Threading.Thread.Sleep(
                (Int32)System.Math.Min(250, System.Math.Max(1, System.Math.Ceiling(剩余.TotalMilliseconds))));
        }
        // Going through Int64 before the UInt32 cast lets a negative result such as -1 print as
        // FFFFFFFF. The unchecked cast back restores the signed ErrorCode.
        var 结果码 = (System.UInt32)System.Convert.ToInt64(
            Windows系统磁盘清理启动器.读取属性(注册任务, "LastTaskResult"),
            System.Globalization.CultureInfo.InvariantCulture);
        if (结果码 != 0) throw new System.InvalidOperationException(
            "Windows 磁盘清理任务执行失败，结果码：0x" + 结果码.ToString(
                "X8", System.Globalization.CultureInfo.InvariantCulture),
            new System.Runtime.InteropServices.ExternalException("Windows 磁盘清理任务返回非零结果", unchecked((Int32)结果码)));
        return true;
    }

    public void 停止()
    {
        Windows系统磁盘清理启动器.调用方法(运行任务, "Stop");
    }

    public void Dispose()
    {
        Windows系统磁盘清理启动器.释放Com对象(运行任务, 注册任务, 文件夹, 服务);
    }

    /// <summary>
    /// Refresh must come before reading State, or a stale value is seen. If a COM call fails with
    /// 任务实例已结束, the task counts as finished, and any other exception propagates.
    /// </summary>
    private System.Boolean 仍在执行()
    {
        Int32 状态;
        try
        {
            Windows系统磁盘清理启动器.调用方法(运行任务, "Refresh");
            状态 = System.Convert.ToInt32(
                Windows系统磁盘清理启动器.读取属性(运行任务, "State"),
                System.Globalization.CultureInfo.InvariantCulture);
            return 状态 == 已排队 || 状态 == 正在运行;
        }
        catch (System.Exception 异常) when (
            异常.GetBaseException() is System.Runtime.InteropServices.COMException com &&
            com.ErrorCode == 任务实例已结束)
        {
            return false;
        }
    }
}

internal sealed class Windows清理进程作业(IWindows清理进程句柄 进程) : IWindows磁盘清理作业
{
    public System.Boolean 等待完成(System.TimeSpan 最长等待时间)
    {
        return 进程.等待退出(转换等待毫秒(最长等待时间));
    }

    /// <summary>
    /// Stopping escalates. It asks the process to close its main window and waits 2 s, then kills
    /// it and waits 2 s more. Every step swallows its exception, so these calls never throw out of
    /// 停止.
    /// </summary>
    public void 停止()
    {
        if (进程.已退出) return;
        try { 进程.关闭主窗口(); } catch { /* 忽略 */ }
        try
        {
            if (进程.等待退出(2000)) return;
        }
        catch { /* 忽略 */ }
        try { 进程.强制结束(); } catch { /* 忽略 */ }
        try { 进程.等待退出(2000); } catch { /* 忽略 */ }
    }

    public void Dispose()
    {
        进程.Dispose();
    }

    /// <summary>
    /// Ceiling keeps a 0.4 ms budget from becoming a 0 ms wait. A zero or negative budget gives 0,
    /// an immediate check. A budget at or above Int32.MaxValue ms is clamped to that value.
    /// </summary>
    private static System.Int32 转换等待毫秒(System.TimeSpan 最长等待时间)
    {
        if (最长等待时间 <= System.TimeSpan.Zero) return 0;
        if (最长等待时间.TotalMilliseconds >= System.Int32.MaxValue) return System.Int32.MaxValue;
        return (System.Int32)System.Math.Ceiling(最长等待时间.TotalMilliseconds);
    }
}

internal sealed class Windows清理进程句柄(System.Diagnostics.Process 进程) : IWindows清理进程句柄
{
    /// <summary>
    /// Any failure reading HasExited is treated as exited, so 停止 returns early instead of trying to
    /// close the process.
    /// </summary>
    public System.Boolean 已退出
    {
        get
        {
            try
            {
                return 进程.HasExited;
            }
            catch
            {
                return true;
            }
        }
    }

    public System.Boolean 等待退出(System.Int32 毫秒)
    {
        return 进程.WaitForExit(毫秒);
    }

    public System.Boolean 关闭主窗口()
    {
        return 进程.CloseMainWindow();
    }

    public void 强制结束()
    {
        进程.Kill();
    }

    public void Dispose()
    {
        进程.Dispose();
    }
}

internal sealed class Windows回收站清理器
{
    private const Int32 意外错误 = unchecked((Int32)0x8000FFFF);
    private const UInt32 不显示确认 = 0x00000001u;
    private const UInt32 不显示进度 = 0x00000002u;
    private const UInt32 不播放声音 = 0x00000004u;

    private readonly 查询回收站 查询;
    private readonly Func<String, Int32> 执行清空;

    public Windows回收站清理器()
        : this(查询系统回收站, 根目录 => SHEmptyRecycleBin(
            System.IntPtr.Zero, 根目录, 不显示确认 | 不显示进度 | 不播放声音))
    {
    }

    internal Windows回收站清理器(
        查询回收站 查询,
        Func<String, Int32> 执行清空)
    {
        this.查询 = 查询 ?? throw new ArgumentNullException(nameof(查询));
        this.执行清空 = 执行清空 ?? throw new ArgumentNullException(nameof(执行清空));
    }

    /// <summary>
    /// Skips the shell call when the bin is already empty. Any non-negative HRESULT is success.
    /// </summary>
    public void 清空(String 根目录)
    {
        if (已确认为空(根目录)) return;

        var 结果 = 执行清空(根目录);
        if (结果 >= 0) return;
        // Shell 偶尔返回 E_UNEXPECTED，但随后的查询已确认回收站为空；此时不再形成误报。
        if (结果 == 意外错误 && 已确认为空(根目录)) return;
        throw new COMException(
            $"回收站清理失败：{根目录}；HRESULT=0x{结果:X8}，未确认清空完成",
            结果);
    }

    /// <summary>
    /// A failed query, one with a non-zero return, counts as not empty, so 清空 still attempts the
    /// empty.
    /// </summary>
    private Boolean 已确认为空(String 根目录)
    {
        return 查询(根目录, out var 字节数, out var 项目数) == 0 &&
            字节数 == 0 && 项目数 == 0;
    }

    /// <summary>
    /// Pointer size picks the struct layout; the fields are the same in both. With Pack=1, 字节数
    /// follows 大小 directly at offset 4, 20 bytes in total. With Pack=8 it is padded to offset 8, 24
    /// bytes in total.
    /// </summary>
    private static Int32 查询系统回收站(String 根目录, out Int64 字节数, out Int64 项目数)
    {
        if (IntPtr.Size == 8)
        {
            var 信息 = new 回收站信息64
            {
                大小 = (UInt32)Marshal.SizeOf(typeof(回收站信息64)),
            };
            var 结果 = SHQueryRecycleBin64(根目录, ref 信息);
            字节数 = 信息.字节数;
            项目数 = 信息.项目数;
            return 结果;
        }

        var 兼容信息 = new 回收站信息32
        {
            大小 = (UInt32)Marshal.SizeOf(typeof(回收站信息32)),
        };
        var 兼容结果 = SHQueryRecycleBin32(根目录, ref 兼容信息);
        字节数 = 兼容信息.字节数;
        项目数 = 兼容信息.项目数;
        return 兼容结果;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern Int32 SHEmptyRecycleBin(
        IntPtr hwnd,
        String pszRootPath,
        UInt32 dwFlags);

    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    private static extern Int32 SHQueryRecycleBin32(
        String pszRootPath,
        ref 回收站信息32 信息);

    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    private static extern Int32 SHQueryRecycleBin64(
        String pszRootPath,
        ref 回收站信息64 信息);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct 回收站信息32
    {
        public UInt32 大小;
        public Int64 字节数;
        public Int64 项目数;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct 回收站信息64
    {
        public UInt32 大小;
        public Int64 字节数;
        public Int64 项目数;
    }

    /// <summary>
    /// Has the same shape as 查询系统回收站, whose return value 0 means the query succeeded.
    /// </summary>
    internal delegate Int32 查询回收站(String 根目录, out Int64 字节数, out Int64 项目数);
}
