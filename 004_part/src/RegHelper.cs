/*
 * Reads installed-program entries from the Uninstall registry key of the local-machine and
 * current-user hives, in both the 32- and 64-bit registry views. It filters those entries and
 * merges them by display name into SoftModel records. 取软件路径 scans those records and guesses an
 * executable path from the install location of the first usable match. ProcessKiller ends every
 * process with each given name, printing per-process failures to the console and carrying on with
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

public static class RegHelper
{
    /// <summary>
    /// Relative path opened under every hive and view base key that FindSoft reads.
    /// </summary>
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// 输入软件名称关键词
    /// </summary>
    /// <param name="名称关键词"></param>
    /// <returns>返回可执行文件路径，无法确定时返回 null</returns>
    public static string 取软件路径(string 名称关键词)
    {
        // The list order is local-machine 32-bit, local-machine 64-bit, current-user 32-bit, then
        // current-user 64-bit. Contains is case-sensitive, so the first match with a non-blank
        // InstallLocation decides the result, and later matches are never looked at.
        var list = FindSoft();
        foreach (var item in list)
        {
            if (item.Name.Contains(名称关键词))
            {
                var 路径 = item.InstallLocation;
                if (string.IsNullOrWhiteSpace(路径))
                {
                    continue;
                }
                // A location that already names a file ending in ".exe" (case-sensitive) is
                // returned as is.
                if (路径.EndsWith(".exe")) return 路径;

                // A stale InstallLocation whose folder is missing or unreadable is treated as
                // undecidable.
                if (!System.IO.Directory.Exists(路径)) return null;
                var di = new System.IO.DirectoryInfo(路径);
                // Tries the exe named after the folder itself, e.g. C:\Tools\Foo gives
                // C:\Tools\Foo\Foo.exe.
                var 预期文件名 = di.Name;
                预期文件名 = System.IO.Path.Combine(路径, 预期文件名 + ".exe");
                if (System.IO.File.Exists(预期文件名)) return 预期文件名;
                var exe = di.GetFiles("*.exe").ToList();
                // Drops files whose names start with "unins"; the index only advances when nothing
                // was removed, so the element that shifts into slot j is still checked.
                for (int j = 0; j < exe.Count;)
                {
                    var fi = exe[j];
                    if (fi.Name.StartsWith("unins"))
                    {
                        exe.RemoveAt(j);
                    }
                    else j++;
                }
                // Only an unambiguous single remaining exe is returned; zero or several candidates
                // give null.
                if (exe.Count == 0) return null;
                if (exe.Count == 1) return exe[0].FullName;
                return null;
            }
        }
        return null;
    }

    public static List<SoftModel> FindSoft()
    {
        List<SoftModel> lst = new List<SoftModel>();
        // Call order matters: when the same display name appears in several places, the entry seen
        // first supplies every field except a missing date.
        FindSoft(RegistryHive.LocalMachine, RegistryView.Registry32, ref lst);
        FindSoft(RegistryHive.LocalMachine, RegistryView.Registry64, ref lst);
        FindSoft(RegistryHive.CurrentUser, RegistryView.Registry32, ref lst);
        FindSoft(RegistryHive.CurrentUser, RegistryView.Registry64, ref lst);
        return lst;
    }

    /// <summary>
    /// Converts a REG_DWORD (int), a REG_QWORD (long) or a numeric string to long; anything else,
    /// including null, becomes 0.
    /// </summary>
    private static long 读取注册表整数(object 值)
    {
        if (值 is int intValue) return intValue;
        if (值 is long longValue) return longValue;
        if (值 is string text && long.TryParse(text, out long parsedValue)) return parsedValue;
        return 0;
    }

    private static void FindSoft(RegistryHive registryHive, RegistryView registryView, ref List<SoftModel> lst)
    {
        using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(registryHive, registryView))
        {
            // OpenSubKey returns null when the key is absent; the overload below then returns
            // without adding anything.
            using (RegistryKey uninstallKey = softwareKey.OpenSubKey(UninstallKey, false))
            {
                FindSoft(uninstallKey, ref lst, registryView);
            }
        }
    }
    /// <summary>
    /// 获取系统已安装的软件
    /// </summary>
    private static void FindSoft(RegistryKey regUninstall, ref List<SoftModel> lst, RegistryView registryView)
    {
        if (regUninstall == null || lst == null) return;
        var names = regUninstall.GetSubKeyNames();
        foreach (var item in names)
        {
            // Each entry is opened read-only; entries that can't be opened are skipped.
            using (RegistryKey regUninstallLeaf = regUninstall.OpenSubKey(item, false))
            {
                string displayName = string.Empty;
                if (regUninstallLeaf == null)
                {
                    continue;
                }
                displayName = regUninstallLeaf.GetValue("DisplayName") as string;
                var 安装位置 = regUninstallLeaf.GetValue("InstallLocation") as string;
                var 卸载程序 = regUninstallLeaf.GetValue("UninstallString") as string;
                var 软件版本 = regUninstallLeaf.GetValue("DisplayVersion") as string;
                var 安装日期 = regUninstallLeaf.GetValue("InstallDate") as string;
                var 发行公司 = regUninstallLeaf.GetValue("Publisher") as string;
                var 软件图标 = regUninstallLeaf.GetValue("DisplayIcon") as string;
                // A default of 0 is passed so that a missing value reads as 0.
                var 预安装大小Long = 读取注册表整数(regUninstallLeaf.GetValue("EstimatedSize", 0));
                var 是否为系统组件 = 读取注册表整数(regUninstallLeaf.GetValue("SystemComponent", 0));

                // An entry is kept only if it has a display name and an uninstall command, plus a
                // version or an icon.
                if (string.IsNullOrWhiteSpace(displayName)) continue;
                if (string.IsNullOrWhiteSpace(卸载程序)) continue;
                if (string.IsNullOrWhiteSpace(软件版本) && string.IsNullOrWhiteSpace(软件图标)) continue;
                // 不显示系统组件
                if (是否为系统组件 == 1) continue;

                // Fallback date: an icon value like "C:\App\app.exe,0" is cut at the comma to
                // "C:\App\app.exe", and that file's creation date is used as a culture-formatted
                // short date. Any exception from the path is swallowed, leaving the date empty.
                if (string.IsNullOrWhiteSpace(安装日期) && !string.IsNullOrWhiteSpace(软件图标))
                {
                    try
                    {

                        var strs = 软件图标.Split(',');
                        if (strs.Length >= 2)
                        {
                            软件图标 = strs[0];
                        }
                        var fi = new System.IO.FileInfo(软件图标);
                        安装日期 = fi.CreationTime.ToShortDateString();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Duplicates are matched by exact display name with a linear search over
                // everything collected so far.
                var possibleExisting = lst.FirstOrDefault(item1 => item1.Name == displayName);
                if (possibleExisting == null)
                {
                    // EstimatedSize is in kilobytes, so dividing by 1024 gives megabytes, e.g.
                    // 2048 becomes "2.00M". A value of 0, or a missing or unparsable value, shows
                    // "未知". RegKey holds the entry key's full name.
                    var findModel = new SoftModel()
                    {
                        Name = displayName,
                        Version = 软件版本,
                        DateTime = 安装日期,
                        UninstallString = 卸载程序,
                        Publisher = 发行公司,
                        EstimatedSize = 预安装大小Long == 0
                            ? "未知"
                            : ((double)预安装大小Long / 1024).ToString("0.00M"),
                        RegKey = regUninstallLeaf.ToString(),
                        InstallLocation = 安装位置,
                        RegistryView = registryView
                    };
                    lst.Add(findModel);
                }
                else
                {
                    // 软件已存在
                    if (string.IsNullOrWhiteSpace(possibleExisting.DateTime) &&
                        !string.IsNullOrWhiteSpace(安装日期))
                    {
                        // A duplicate only fills in a date that the first entry lacked; all its
                        // other fields are ignored.
                        possibleExisting.DateTime = 安装日期;
                    }
                }
            }
        }
    }
}

public class SoftModel
{
    public string Name;
    public string Version;
    /// <summary>
    /// 安装日期（如果为空，尝试获取图标路径的文件创建日期）
    /// </summary>
    public string DateTime;
    /// <summary>
    /// 卸载程序
    /// </summary>
    public string UninstallString;
    /// <summary>
    /// 发行公司
    /// </summary>
    public string Publisher;
    /// <summary>
    /// 预估大小
    /// </summary>
    public string EstimatedSize;
    /// <summary>
    /// 注册表位置
    /// </summary>
    public string RegKey;
    /// <summary>
    /// 安装位置
    /// </summary>
    public string InstallLocation;

    /// <summary>
    /// Registry view the record came from; for merged duplicates this is the view of the first
    /// entry seen.
    /// </summary>
    public RegistryView RegistryView;
}


public class ProcessKiller
{
    // 结束数组中的所有程序
    public static void ClearProcesses(params string[] processNames)
    {
        // A failure while looking up one name is caught by the outer handler, so the remaining
        // names are still processed.
        foreach (string processName in processNames)
        {
            try
            {
                // 获取所有匹配名称的进程
                Process[] processes = Process.GetProcessesByName(processName);

                foreach (Process process in processes)
                {
                    try
                    {
                        if (process == null) continue;
                        // Processes that already ended are skipped rather than killed.
                        if (process.HasExited) continue;

                        // Waits up to 10 seconds for the exit without checking whether it
                        // happened, then disposes the handle.
                        process.Kill();

                        // 等待进程退出（最多等待10秒）
                        process.WaitForExit(10000);
                        process.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // 忽略个别进程无法结束的情况
                        Console.WriteLine($"无法结束进程 {process.ProcessName}({process.Id}): {ex.Message}");
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"处理进程名 {processName} 时出错: {ex.Message}");
                continue;
            }
        }
    }
}
