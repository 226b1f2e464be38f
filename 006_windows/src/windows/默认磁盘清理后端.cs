using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using windows.微信清理;

namespace windows;

/// <summary>
/// 系统盘的实际清理后端：临时文件、更新下载缓存、崩溃转储和微信缓存目标，删除前经 磁盘清理路径安全 复核；
/// 回收站、Windows 磁盘清理和组件清理作为兜底。
/// </summary>
public sealed class 默认磁盘清理后端 : I磁盘清理后端, I磁盘专项反馈后端, I磁盘清理系统兜底, I磁盘清理微信登录保留后端
{
    private readonly string 系统盘根目录, 临时目录, Windows目录, 本地应用数据目录;
    private readonly 微信4目录环境 微信环境;
    private readonly IReadOnlyList<string> 维护根;
    private readonly Windows回收站清理器 回收站;
    private readonly Func<string, IWindows磁盘清理作业> 启动磁盘清理;

    /// <summary>
    /// When SystemDirectory is empty, the drive of the temp folder is used as the system drive.
    /// </summary>
    public 默认磁盘清理后端() : this(
        Path.GetPathRoot(string.IsNullOrEmpty(Environment.SystemDirectory) ? Path.GetTempPath() : Environment.SystemDirectory),
        Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 微信4目录环境.当前系统(),
        磁盘清理维护存储.候选根(), new Windows回收站清理器(), Windows系统磁盘清理启动器.启动磁盘清理) { }

    internal 默认磁盘清理后端(string 系统盘根目录, string 临时目录, string Windows目录, string 本地应用数据目录,
        微信4目录环境 微信环境, IReadOnlyList<string> 维护根, Windows回收站清理器 回收站,
        Func<string, IWindows磁盘清理作业> 启动磁盘清理)
    {
        this.系统盘根目录 = 系统盘根目录; this.临时目录 = 临时目录; this.Windows目录 = Windows目录;
        this.本地应用数据目录 = 本地应用数据目录; this.微信环境 = 微信环境; this.维护根 = 维护根;
        this.回收站 = 回收站; this.启动磁盘清理 = 启动磁盘清理;
    }

    public 磁盘空间信息 读取系统盘空间()
    {
        var 驱动器 = new DriveInfo(系统盘根目录);
        return new 磁盘空间信息 { 根目录 = 系统盘根目录, 可用字节 = 驱动器.AvailableFreeSpace, 总字节 = 驱动器.TotalSize };
    }

    public IReadOnlyList<磁盘清理目标> 发现目标(bool 忽略年龄) => 发现目标(忽略年龄, null);

    /// <summary>只返回位于系统盘且存在的目标；应停止为真时不再发现微信缓存目录。</summary>
    public IReadOnlyList<磁盘清理目标> 发现目标(bool 忽略年龄, Func<bool>? 应停止)
    {
        IReadOnlyList<string> 受保护;
        // 无法确定微信数据位置时不清理普通目标，以免碰到聊天记录。
        try { 受保护 = 微信登录信息保护.发现保护目录(微信环境); }
        catch { return Array.Empty<磁盘清理目标>(); }
        var 目标 = new List<磁盘清理目标>
        {
            普通目标(临时目录, "用户临时文件", TimeSpan.FromDays(1), 受保护),
            普通目标(Path.Combine(Windows目录 ?? "", "Temp"), "Windows 临时文件", TimeSpan.FromDays(1), 受保护),
            普通目标(Path.Combine(Windows目录 ?? "", "SoftwareDistribution", "Download"), "Windows 更新下载缓存", TimeSpan.FromDays(10), 受保护),
            普通目标(Path.Combine(本地应用数据目录 ?? "", "CrashDumps"), "崩溃转储", null, 受保护)
        };
        if (应停止?.Invoke() != true)
        {
            try
            {
                // Any failure while finding WeChat accounts is swallowed, and the ordinary targets
                // are still returned.
                foreach (var 账号 in 微信4目录发现器.发现账号目录(微信4目录发现器.发现数据根目录(微信环境), 微信环境.安装目录))
                    if (!账号.是共享目录)
                        foreach (var 子目录 in new[] { "cache", "temp" })
                            目标.Add(new 磁盘清理目标 { 根目录 = Path.Combine(账号.账号根目录, 子目录), 名称 = "微信缓存（" + 账号.账号标识 + "）",
                                最小文件年龄 = TimeSpan.FromDays(1), 是微信数据 = true, 删除空目录 = true });
            }
            catch { }
        }
        // A target built from an empty folder setting becomes a relative path such as "Temp", and
        // IsPathRooted drops it. The drive match ignores case, so "c:\" matches "C:\".
        return 目标.Where(x => !string.IsNullOrWhiteSpace(x.根目录) && Path.IsPathRooted(x.根目录) && Directory.Exists(x.根目录)
            && string.Equals(Path.GetPathRoot(Path.GetFullPath(x.根目录)), 系统盘根目录, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static 磁盘清理目标 普通目标(string 根目录, string 名称, TimeSpan? 最小文件年龄, IReadOnlyList<string> 受保护目录)
        => new 磁盘清理目标 { 根目录 = 根目录, 名称 = 名称, 最小文件年龄 = 最小文件年龄, 删除空目录 = true, 受保护目录 = 受保护目录 };

    /// <summary>
    /// 先列文件，再由深到浅列子目录，服务按此顺序删除时目录已被清空；不进入重解析点。
    /// </summary>
    public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc)
    {
        var 文件 = new List<磁盘清理候选文件>();
        var 目录 = new List<磁盘清理候选文件>();
        if (目标 is null || string.IsNullOrWhiteSpace(目标.根目录) || !Directory.Exists(目标.根目录) || 磁盘清理路径安全.是重解析点(目标.根目录))
            return 文件;
        var 栈 = new Stack<string>();
        栈.Push(目标.根目录);
        while (栈.Count > 0)
        {
            var 当前 = 栈.Pop();
            string[] 文件列表, 子目录列表;
            // An unreadable directory is skipped, and the walk continues with the rest of the
            // stack.
            try { 文件列表 = Directory.GetFiles(当前); 子目录列表 = Directory.GetDirectories(当前); }
            catch (Exception 异常) when (异常 is IOException || 异常 is UnauthorizedAccessException) { continue; }
            foreach (var 路径 in 文件列表)
            {
                if (!可清理(目标, 路径) || 磁盘清理路径安全.是重解析点(路径)) continue;
                try
                {
                    var 信息 = new FileInfo(路径);
                    // Age is taken from the last write time. Example: with a 1-day minimum, a file
                    // written 23 hours ago is not listed.
                    if (!忽略年龄 && 目标.最小文件年龄 is { } 年龄 && 当前时间Utc - 信息.LastWriteTimeUtc < 年龄) continue;
                    文件.Add(new 磁盘清理候选文件 { 路径 = 路径, 字节数 = 信息.Length, 最后写入时间Utc = 信息.LastWriteTimeUtc });
                }
                catch (IOException) { }
            }
            if (!目标.包含子目录) continue;
            foreach (var 子目录 in 子目录列表)
            {
                if (!可清理(目标, 子目录) || 磁盘清理路径安全.是重解析点(子目录)) continue;
                栈.Push(子目录);
                // A retained directory is still walked into; only the directory itself is kept off
                // the deletion list.
                if (目标.删除空目录 && !磁盘清理路径安全.是根目录下保留目录(目标.根目录, 子目录, 目标.保留根目录下的目录名称))
                    目录.Add(new 磁盘清理候选文件 { 路径 = 子目录, 是目录 = true });
            }
        }
        // Each directory is added before any directory beneath it, so reversing the list puts
        // children ahead of their parents.
        目录.Reverse();
        文件.AddRange(目录);
        return 文件;
    }

    private static bool 可清理(磁盘清理目标 目标, string 路径)
    {
        if (!磁盘清理路径安全.候选位于根目录下(目标.根目录, 路径)
            || 磁盘清理路径安全.路径位于受保护目录(路径, 目标.受保护目录)
            || 磁盘清理路径安全.路径命中排除关键词(目标.根目录, 路径, 目标.排除路径关键词)) return false;
        if (!目标.仅保留微信登录) return true;
        // Example: root C:\x\ and path C:\x\cache\a.dat give "cache\a.dat". Trimming the root's
        // trailing separator first keeps the leading character of the relative part.
        var 相对路径 = Path.GetFullPath(路径).Substring(Path.GetFullPath(目标.根目录).TrimEnd('\\', '/').Length).TrimStart('\\', '/');
        return 微信仅保留登录清理.允许清理(相对路径);
    }

    /// <summary>删除前复核候选仍在目标内、路径链上没有重解析点，并再次询问目标是否允许清理。</summary>
    public 磁盘清理文件结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 候选)
    {
        if (目标 is null || 候选 is null) return new 磁盘清理文件结果 { 错误 = "清理目标无效" };
        if (!File.Exists(候选.路径) && !Directory.Exists(候选.路径))
            return new 磁盘清理文件结果 { 错误 = "文件已不存在", 问题分类 = 磁盘清理文件问题.已不存在 };
        // These checks are repeated here because the file system can change between enumeration
        // and deletion.
        if (!可清理(目标, 候选.路径) || !磁盘清理路径安全.路径链没有重解析点(目标.根目录, 候选.路径)
            || (目标.删除前允许清理 is not null && !目标.删除前允许清理()))
            return new 磁盘清理文件结果 { 错误 = "删除前安全校验未通过", 问题分类 = 磁盘清理文件问题.访问受限 };
        return 删除路径(候选.路径, 候选.是目录);
    }

    /// <summary>
    /// These are the Win32 sharing violation (0x20) and lock violation (0x21) in HRESULT form.
    /// </summary>
    private const int 共享冲突 = unchecked((int)0x80070020), 锁定冲突 = unchecked((int)0x80070021);

    /// <summary>目录只在为空时删除；共享或锁定冲突归为文件占用并带上错误码。</summary>
    internal static 磁盘清理文件结果 删除路径(string 路径, bool 是目录)
    {
        try
        {
            // With recursive set to false, Delete throws IOException for a directory that still
            // has entries.
            if (是目录) { Directory.Delete(路径, false); return new 磁盘清理文件结果 { 已删除 = true }; }
            // The size is read before deletion, because it cannot be read afterwards.
            var 字节数 = new FileInfo(路径).Length;
            File.Delete(路径);
            return new 磁盘清理文件结果 { 已删除 = true, 字节数 = 字节数 };
        }
        catch (Exception 异常) when (异常 is IOException || 异常 is UnauthorizedAccessException)
        {
            // The order matters here. FileNotFoundException and DirectoryNotFoundException are
            // IOExceptions, so they are tested before the HResult and non-empty checks.
            var 问题 = 异常 is FileNotFoundException || 异常 is DirectoryNotFoundException ? 磁盘清理文件问题.已不存在
                : 异常 is UnauthorizedAccessException ? 磁盘清理文件问题.访问受限
                : 异常.HResult == 共享冲突 || 异常.HResult == 锁定冲突 ? 磁盘清理文件问题.文件占用
                : 是目录 && Directory.Exists(路径) && Directory.EnumerateFileSystemEntries(路径).Any() ? 磁盘清理文件问题.目录非空
                : 磁盘清理文件问题.未分类;
            return new 磁盘清理文件结果 { 错误 = 异常.Message, 问题分类 = 问题, 错误码 = 异常.HResult };
        }
    }

    public 磁盘专项反馈 读取专项反馈() => 磁盘专项反馈存储.读取(维护根);

    public void 清空回收站(string 根目录) => 回收站.清空(根目录);

    /// <summary>超时未完成时停止该作业。</summary>
    public void 运行Windows磁盘清理(string 根目录, TimeSpan 最长时间)
    {
        using var 作业 = 启动磁盘清理(根目录);
        if (!作业.等待完成(最长时间)) 作业.停止();
    }

    public void 启动Windows组件清理()
    {
        // The task is started and its job is disposed at once, without waiting for it to finish.
        using var 作业 = Windows系统磁盘清理启动器.启动计划任务(@"\Microsoft\Windows\Servicing", "StartComponentCleanup");
    }

    public IReadOnlyList<磁盘清理目标> 发现仅保留登录的微信目标(string 根目录) => 微信仅保留登录清理.发现目标(微信环境, 根目录);
}

/// <summary>手动清理时可删除的安装包缓存：ProgramData\Package Cache 中 30 天未改动的安装程序。</summary>
internal static class 磁盘清理安装包
{
    private static readonly string[] 扩展名 = { ".msi", ".msp", ".exe" };

    internal static IReadOnlyList<磁盘清理安装包候选> 发现(string 根目录, string 公共数据目录, DateTime 当前时间Utc)
    {
        var 缓存 = Path.Combine(公共数据目录 ?? "", "Package Cache");
        if (!Path.IsPathRooted(缓存) || !Directory.Exists(缓存) || !磁盘清理路径安全.完整路径链没有重解析点(缓存)
            || !string.Equals(Path.GetPathRoot(Path.GetFullPath(缓存)), 根目录, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<磁盘清理安装包候选>();
        try
        {
            // One unreadable subfolder makes GetFiles throw, and the whole result is then empty.
            // Example: a file last written 29 days ago is not offered.
            return Directory.GetFiles(缓存, "*", SearchOption.AllDirectories)
                .Where(x => 是安装包(x) && !磁盘清理路径安全.是重解析点(x) && 当前时间Utc - File.GetLastWriteTimeUtc(x) >= TimeSpan.FromDays(30))
                .Select(x => new 磁盘清理安装包候选 { 名称 = Path.GetFileName(x), 路径 = x }).ToArray();
        }
        catch (Exception 异常) when (异常 is IOException || 异常 is UnauthorizedAccessException)
        {
            return Array.Empty<磁盘清理安装包候选>();
        }
    }

    /// <summary>
    /// GetExtension keeps the dot and the match ignores case, so "SETUP.MSI" counts.
    /// </summary>
    private static bool 是安装包(string 路径) => 扩展名.Contains(Path.GetExtension(路径), StringComparer.OrdinalIgnoreCase);

    internal static 磁盘清理文件结果 删除(磁盘清理安装包候选 候选)
    {
        if (!File.Exists(候选.路径)) return new 磁盘清理文件结果 { 错误 = "安装包已不存在", 问题分类 = 磁盘清理文件问题.已不存在 };
        if (!是安装包(候选.路径) || !磁盘清理路径安全.完整路径链没有重解析点(候选.路径))
            return new 磁盘清理文件结果 { 错误 = "删除前安全校验未通过", 问题分类 = 磁盘清理文件问题.访问受限 };
        return 默认磁盘清理后端.删除路径(候选.路径, false);
    }
}

/// <summary>启动 Windows 自带的磁盘清理：计划任务（Task Scheduler COM）优先，失败时运行 cleanmgr。</summary>
internal static class Windows系统磁盘清理启动器
{
    internal static IWindows磁盘清理作业 启动磁盘清理(string 根目录)
    {
        try { return 启动计划任务(@"\Microsoft\Windows\DiskCleanup", "SilentCleanup"); }
        catch
        {
            // cleanmgr /d takes only the drive letter: "C:\" gives "C".
            var 进程 = Process.Start(new ProcessStartInfo("cleanmgr.exe", "/autoclean /d " + 根目录.Substring(0, 1))
                { UseShellExecute = false, CreateNoWindow = true });
            return new Windows清理进程作业(new Windows清理进程句柄(进程));
        }
    }

    internal static IWindows磁盘清理作业 启动计划任务(string 文件夹路径, string 任务名)
    {
        // throwOnError is true, so a missing Schedule.Service class throws here, and 启动磁盘清理 falls
        // back to cleanmgr.
        var 类型 = Type.GetTypeFromProgID("Schedule.Service", true);
        object 服务 = Activator.CreateInstance(类型), 文件夹 = null, 任务 = null;
        try
        {
            调用方法(服务, "Connect", null, null, null, null);
            文件夹 = 调用方法(服务, "GetFolder", 文件夹路径);
            任务 = 调用方法(文件夹, "GetTask", 任务名);
            // On success the task, folder and service belong to the returned job. On failure they
            // are released here before the exception is rethrown.
            return new Windows计划任务清理作业(调用方法(任务, "Run", new object[] { null }), 任务, 文件夹, 服务);
        }
        catch
        {
            释放Com对象(任务, 文件夹, 服务);
            throw;
        }
    }

    internal static object 读取属性(object 对象, string 名称)
        => 对象.GetType().InvokeMember(名称, BindingFlags.GetProperty, null, 对象, null);

    internal static object 调用方法(object 对象, string 名称, params object[] 参数)
        => 对象.GetType().InvokeMember(名称, BindingFlags.InvokeMethod, null, 对象, 参数);

    internal static void 释放Com对象(params object[] 对象列表)
    {
        // Null entries and objects that are not COM objects are skipped.
        foreach (var 对象 in 对象列表)
            if (对象 is not null && Marshal.IsComObject(对象)) Marshal.FinalReleaseComObject(对象);
    }
}
