using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace windows.系统重装
{
    /// <summary>
    /// 直接启动外部程序（不经命令解释器、不显示窗口），每个参数单独加引号，捕获输出，超时即结束进程。
    /// </summary>
    public sealed class 重装外部进程运行器 : I重装外部进程运行器
    {
        public 重装外部进程结果 运行(string 文件名, IReadOnlyList<string> 参数, TimeSpan 超时)
        {
            if (string.IsNullOrWhiteSpace(文件名)) throw new ArgumentException("程序路径不能为空。", nameof(文件名));
            var 信息 = new ProcessStartInfo(文件名, string.Join(" ", (参数 ?? new string[0]).Select(加引号)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var 进程 = Process.Start(信息))
            {
                // Both pipes are read asynchronously before the wait, so a child that fills one
                // pipe cannot stall while the other is being read.
                var 输出 = 进程.StandardOutput.ReadToEndAsync();
                var 错误 = 进程.StandardError.ReadToEndAsync();
                // The timeout is capped at int.MaxValue milliseconds (about 24.8 days), so a
                // larger TimeSpan does not overflow the cast.
                if (!进程.WaitForExit((int)Math.Min(int.MaxValue, 超时.TotalMilliseconds)))
                {
                    try { 进程.Kill(); } catch (InvalidOperationException) { }
                    // Waits after Kill so the process is gone before the exception leaves.
                    进程.WaitForExit();
                    throw new TimeoutException("外部进程超时，已结束：" + Path.GetFileName(文件名));
                }
                // The parameterless wait lets the redirected output finish before Result is read.
                进程.WaitForExit();
                return new 重装外部进程结果 { 退出码 = 进程.ExitCode, 标准输出 = 输出.Result, 标准错误 = 错误.Result };
            }
        }

        /// <summary>按 Windows 命令行规则加引号：引号前的反斜杠加倍，引号转义。</summary>
        internal static string 加引号(string 参数)
        {
            if (参数 == null) throw new ArgumentNullException(nameof(参数));
            var 结果 = new StringBuilder("\"");
            int 反斜杠 = 0;
            foreach (char 字 in 参数)
            {
                // Backslashes are held back until the next character decides how they are written.
                // They are doubled before a quote or at the end, and left as they are otherwise.
                if (字 == '\\') { 反斜杠++; continue; }
                if (字 == '"') { 结果.Append('\\', 反斜杠 * 2 + 1); 结果.Append('"'); }
                else { 结果.Append('\\', 反斜杠); 结果.Append(字); }
                反斜杠 = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\", and a"b becomes "a\"b".
            结果.Append('\\', 反斜杠 * 2);
            return 结果.Append('"').ToString();
        }
    }

    /// <summary>
    /// 目录和文件只允许 SYSTEM 和 Administrators 访问（不继承上级权限），并拒绝重解析点。
    /// </summary>
    public sealed class Windows重装受保护路径服务 : I重装受保护路径服务
    {
        private static readonly SecurityIdentifier 系统 = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier 管理员 = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        public void 创建并保护目录(string 路径)
        {
            // The check runs before anything is created, so a link anywhere in the path stops the
            // call with nothing changed.
            拒绝重解析点(路径);
            Directory.CreateDirectory(路径);
            保护单个目录(路径);
        }

        public void 保护目录树(string 路径)
        {
            创建并保护目录(路径);
            // Each subdirectory goes through the same reparse-point check and protection, down to
            // every file.
            foreach (var 子目录 in Directory.GetDirectories(路径)) 保护目录树(子目录);
            foreach (var 文件 in Directory.GetFiles(路径)) 保护文件(文件);
        }

        public void 保护文件(string 路径)
        {
            拒绝重解析点(路径);
            var 安全 = new FileSecurity();
            // Inherited rules are dropped, so only the two rules added below remain.
            安全.SetAccessRuleProtection(true, false);
            安全.SetOwner(管理员);
            安全.AddAccessRule(new FileSystemAccessRule(系统, FileSystemRights.FullControl, AccessControlType.Allow));
            安全.AddAccessRule(new FileSystemAccessRule(管理员, FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(路径, 安全);
        }

        private static void 保护单个目录(string 路径)
        {
            var 安全 = new DirectorySecurity();
            安全.SetAccessRuleProtection(true, false);
            安全.SetOwner(管理员);
            // Subfolders and files created later inherit the same two rules.
            var 继承 = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            安全.AddAccessRule(new FileSystemAccessRule(系统, FileSystemRights.FullControl, 继承, PropagationFlags.None, AccessControlType.Allow));
            安全.AddAccessRule(new FileSystemAccessRule(管理员, FileSystemRights.FullControl, 继承, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(路径, 安全);
        }

        private static void 拒绝重解析点(string 路径)
        {
            // Walks from the full path up to the root. Path segments that do not exist yet are
            // skipped.
            for (var 当前 = Path.GetFullPath(路径); !string.IsNullOrEmpty(当前); 当前 = Path.GetDirectoryName(当前))
            {
                if ((File.Exists(当前) || Directory.Exists(当前)) && (File.GetAttributes(当前) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("受保护路径包含重解析点：" + 当前);
            }
        }
    }

    /// <summary>已锁定的脚本必须与程序集内嵌的固定脚本逐字节一致（比较 SHA-256）。</summary>
    public sealed class 嵌入资源重装固定脚本验证器 : I重装固定脚本验证器
    {
        public void 验证(Stream 已锁定脚本流)
        {
            if (已锁定脚本流 == null) throw new ArgumentNullException(nameof(已锁定脚本流));
            using (var 摘要 = SHA256.Create())
            {
                // Rewinds before hashing and again afterwards, so the caller reads the script from
                // the start.
                已锁定脚本流.Position = 0;
                var 实际 = 摘要.ComputeHash(已锁定脚本流);
                已锁定脚本流.Position = 0;
                if (!实际.SequenceEqual(摘要.ComputeHash(重装命令脚本部署器.读取嵌入脚本())))
                    throw new InvalidDataException("系统重装固定命令脚本与内嵌版本不一致。");
            }
        }
    }
}
