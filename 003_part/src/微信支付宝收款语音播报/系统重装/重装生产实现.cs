using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using renvonix.系统重装;
using windows.系统重装;

namespace 微信支付宝收款语音播报.系统重装
{
    /// <summary>把现有各部分连成生产用的重装系统协调器。</summary>
    public static class 生产重装系统协调器工厂
    {
        /// <summary>
        /// Builds the whole chain from the channel and the key. Both are required because every
        /// task is fetched over the channel and checked against the key.
        /// </summary>
        public static I重装系统协调器 创建(I服务器重装任务通道 通道, RSA 公钥)
        {
            if (通道 == null) throw new ArgumentNullException(nameof(通道));
            if (公钥 == null) throw new ArgumentNullException(nameof(公钥));
            var 路径服务 = new Windows重装受保护路径服务();
            // The ISO reuse getter, the directory preparer and the protected-path service all work
            // under this one root, so they must keep getting the same value.
            var 任务根目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix", "系统重装");
            // The staging service and the boot service share this one executor instance.
            var 命令执行器 = new PowerShell重装系统命令执行器();
            return new 重装系统协调器(
                new 重装运行环境适配器(new Windows重装运行环境数据源(new 重装外部进程运行器())),
                new 服务器重装任务获取器(new 服务器重装任务源(通道, new 重装任务签名验证器(公钥), () => DateTime.UtcNow)),
                new 重装ISO失败任务复用文件获取器(new 重装镜像文件获取器(new 重装镜像下载器()), 路径服务, 任务根目录),
                new Windows重装任务目录准备器(路径服务, 任务根目录),
                new Json重装任务文件写入器(),
                new 重装本地制品验证器(路径服务),
                new Windows重装事务门禁(),
                new 重装暂存事务适配器(new 重装暂存区服务(命令执行器)),
                new 重装启动事务适配器(new 重装启动服务(命令执行器)),
                new Windows系统重启请求器(new Windows系统重启Api()));
        }
    }

    /// <summary>I重装运行环境 over a Windows data source, checking what the source reports.</summary>
    public sealed class 重装运行环境适配器 : I重装运行环境
    {
        private readonly IWindows重装运行环境数据源 数据源;

        public 重装运行环境适配器(IWindows重装运行环境数据源 数据源) { this.数据源 = 数据源 ?? throw new ArgumentNullException(nameof(数据源)); }

        public 系统盘探测结果 探测系统盘()
        {
            // A null probe result and an incomplete identity both become data errors. The disk
            // number, size and unique ID are later matched against the signed task and used to
            // pick the target disk.
            var 结果 = 数据源.探测系统盘() ?? throw new InvalidDataException("没有探测到系统盘。");
            if (结果.磁盘号 < 0 || 结果.字节数 <= 0 || string.IsNullOrWhiteSpace(结果.唯一Id)) throw new InvalidDataException("系统盘身份不完整。");
            return 结果;
        }

        public long 读取内存字节数() { return 数据源.读取内存字节数(); }
        /// <summary>
        /// A negative value from the source is reported as zero, so callers never see negative
        /// shrinkable space.
        /// </summary>
        public long 读取系统卷可收缩字节数() { return Math.Max(0, 数据源.读取系统卷可收缩字节数()); }
        public int 读取物理扇区字节数() { return 数据源.读取物理扇区字节数(); }

        public string 读取系统卷盘符()
        {
            var 盘符 = 数据源.读取系统卷盘符();
            // Only the two-character form such as "c:" is accepted. It is upper-cased to "C:", so
            // later ordinal comparisons do not depend on letter case.
            if (盘符 == null || 盘符.Length != 2 || 盘符[1] != ':') throw new InvalidDataException("系统卷盘符无效。");
            return 盘符.ToUpperInvariant();
        }
    }

    /// <summary>Reads the system disk through the Windows Storage cmdlets (PowerShell 5.1).</summary>
    public sealed class Windows重装运行环境数据源 : IWindows重装运行环境数据源
    {
        private readonly I重装外部进程运行器 运行器;

        public Windows重装运行环境数据源(I重装外部进程运行器 运行器) { this.运行器 = 运行器 ?? throw new ArgumentNullException(nameof(运行器)); }

        private System.Collections.Generic.Dictionary<string, object> 查询(string 脚本)
        {
            // PowerShell is started by its full path under the system directory, with no profile
            // and a two-minute limit. Each script emits a single object, so the compressed JSON is
            // one object that maps onto a dictionary.
            var 结果 = 运行器.运行(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"), new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", 脚本 + " | ConvertTo-Json -Compress" }, TimeSpan.FromMinutes(2));
            if (结果.退出码 != 0) throw new InvalidOperationException("读取系统盘信息失败：" + 结果.标准错误);
            return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(结果.标准输出);
        }

        /// <summary>
        /// For example, a system directory of C:\Windows\system32 has the root C:\ and gives "C:".
        /// Index 0 is the letter passed to -DriveLetter.
        /// </summary>
        private static string 系统卷 => Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2);

        public 系统盘探测结果 探测系统盘()
        {
            // The serial number is cast to string before Trim, so a missing serial does not stop
            // the script and surrounding spaces never reach the identity comparison.
            var 盘 = 查询("$d = Get-Partition -DriveLetter " + 系统卷[0] + " | Get-Disk; [pscustomobject]@{ Number = $d.Number; Size = $d.Size; UniqueId = $d.UniqueId; SerialNumber = ([string]$d.SerialNumber).Trim(); PartitionStyle = [string]$d.PartitionStyle }");
            // Convert is used because the serializer returns numbers as int, long or decimal
            // depending on their size.
            return new 系统盘探测结果 { 磁盘号 = Convert.ToInt32(盘["Number"]), 字节数 = Convert.ToInt64(盘["Size"]), 唯一Id = (string)盘["UniqueId"], 规范化序列号 = (string)盘["SerialNumber"], 分区样式 = (string)盘["PartitionStyle"] };
        }

        public long 读取内存字节数() { return Convert.ToInt64(查询("[pscustomobject]@{ Bytes = (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory }")["Bytes"]); }

        public long 读取系统卷可收缩字节数()
        {
            // Shrinkable bytes are the partition size minus its minimum supported size. For
            // example, a 500,000,000,000-byte partition with a minimum of 120,000,000,000 gives
            // 380,000,000,000.
            var 值 = 查询("$p = Get-Partition -DriveLetter " + 系统卷[0] + "; $s = Get-PartitionSupportedSize -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber; [pscustomobject]@{ Bytes = $p.Size - $s.SizeMin }");
            return Convert.ToInt64(值["Bytes"]);
        }

        public int 读取物理扇区字节数() { return Convert.ToInt32(查询("[pscustomobject]@{ Bytes = (Get-Partition -DriveLetter " + 系统卷[0] + " | Get-Disk).PhysicalSectorSize }")["Bytes"]); }

        public string 读取系统卷盘符() { return 系统卷; }
    }

    /// <summary>正常重启（计划内），失败时带系统错误码抛出。</summary>
    public sealed class Windows系统重启请求器 : I系统重启请求器
    {
        /// <summary>
        /// EWX_FORCE is not set, so running applications are asked to close instead of being
        /// forced. A true return only means the restart has started.
        /// </summary>
        private const uint EWX_REBOOT = 0x02;
        /// <summary>SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_MAJOR_OPERATINGSYSTEM | SHTDN_REASON_MINOR_RECONFIG.</summary>
        private const uint 计划内重装原因 = 0x80000000 | 0x00020000 | 0x00000004;
        private readonly IWindows系统重启Api api;

        public Windows系统重启请求器(IWindows系统重启Api api) { this.api = api ?? throw new ArgumentNullException(nameof(api)); }

        public void 请求正常重启()
        {
            if (!api.ExitWindowsEx(EWX_REBOOT, 计划内重装原因)) throw new Win32Exception(api.读取最后错误码(), "请求系统重启失败。");
        }
    }

    public sealed class Windows系统重启Api : IWindows系统重启Api
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x08, SE_PRIVILEGE_ENABLED = 0x02;

        [DllImport("user32.dll", EntryPoint = "ExitWindowsEx", SetLastError = true)]
        private static extern bool 退出Windows(uint 标志, uint 原因);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr 进程, uint 访问, out IntPtr 令牌);

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string 系统名, string 特权名, out long 标识);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr 令牌, bool 全部禁用, ref 令牌特权 新状态, int 长度, IntPtr 旧状态, IntPtr 返回长度);

        /// <summary>
        /// CloseHandle is imported without SetLastError, so the call in the finally below does not
        /// replace the error that 读取最后错误码 returns.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr 句柄);

        /// <summary>TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct 令牌特权 { public int 数量; public long 标识; public uint 属性; }

        /// <summary>Windows refuses ExitWindowsEx until SeShutdownPrivilege is enabled in the process token.</summary>
        public bool ExitWindowsEx(uint 标志, uint 原因) { return 启用关机特权() && 退出Windows(标志, 原因); }
        public int 读取最后错误码() { return Marshal.GetLastWin32Error(); }

        private static bool 启用关机特权()
        {
            // If the token cannot be opened there is nothing to close, so this returns before the
            // try.
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr 令牌)) return false;
            try
            {
                // With Pack = 4 the LUID sits at offset 4, right after the count, as in
                // TOKEN_PRIVILEGES. The struct is 16 bytes.
                var 特权 = new 令牌特权 { 数量 = 1, 属性 = SE_PRIVILEGE_ENABLED };
                if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out 特权.标识)) return false;
                // AdjustTokenPrivileges also succeeds when the privilege is not held; the last error (ERROR_NOT_ALL_ASSIGNED) tells.
                return AdjustTokenPrivileges(令牌, false, ref 特权, Marshal.SizeOf(typeof(令牌特权)), IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(令牌); }
        }
    }
}
