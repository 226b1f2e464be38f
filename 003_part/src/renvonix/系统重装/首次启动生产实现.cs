using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    /// <summary>
    /// 新系统里的本地收尾后端：提取内嵌安装包并静默安装正式程序，完成证据和上报写在配置目录，
    /// 重试交给计划任务。
    /// </summary>
    public sealed class 首次启动生产后端 : I首次启动收尾后端
    {
        private readonly 首次启动生产配置 配置;
        private readonly I首次启动安装包准备器 安装包准备器;
        private readonly I首次启动进程执行器 进程执行器;
        private readonly I首次启动正式程序探测器 正式程序探测器;
        private readonly I首次启动计划任务调度器 调度器;

        public 首次启动生产后端(首次启动生产配置 配置, I首次启动安装包准备器 安装包准备器, I首次启动进程执行器 进程执行器, I首次启动正式程序探测器 正式程序探测器, I首次启动计划任务调度器 调度器)
        {
            this.配置 = 配置 ?? throw new ArgumentNullException(nameof(配置));
            this.安装包准备器 = 安装包准备器 ?? throw new ArgumentNullException(nameof(安装包准备器));
            this.进程执行器 = 进程执行器 ?? throw new ArgumentNullException(nameof(进程执行器));
            this.正式程序探测器 = 正式程序探测器 ?? throw new ArgumentNullException(nameof(正式程序探测器));
            this.调度器 = 调度器 ?? throw new ArgumentNullException(nameof(调度器));
        }

        /// <summary>
        /// The installer always goes to this fixed name in the working directory, so preparing it,
        /// running it and cleaning it up all refer to the same file.
        /// </summary>
        private string 安装包路径 => Path.Combine(配置.工作目录, "renvonix-setup.exe");

        /// <summary>
        /// A missing file returns false. The hash is turned into lowercase hex with no separators
        /// and compared ordinally, so an expected value in uppercase never matches.
        /// </summary>
        public bool 验证文件Sha256(string 路径, string 预期Sha256)
        {
            if (!File.Exists(路径)) return false;
            using (var 算法 = SHA256.Create())
            using (var 文件 = File.OpenRead(路径))
                return string.Equals(BitConverter.ToString(算法.ComputeHash(文件)).Replace("-", "").ToLowerInvariant(), 预期Sha256, StringComparison.Ordinal);
        }

        /// <summary>没有正式程序就不会有有效的完成证据。</summary>
        public bool 完成证据有效(string 任务编号) { return 正式程序探测器.存在(配置.正式程序路径) && 首次启动完成证据写入器.验证(配置.配置路径, 任务编号, 配置.正式程序路径); }

        public void 开始安装尝试(int 当前尝试次数)
        {
            // Overwrites the file on each attempt with an invariant-culture number, so attempt 3
            // is stored as "3".
            File.WriteAllText(Path.Combine(配置.工作目录, "attempt.txt"), 当前尝试次数.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public async Task 安装正式版本Async(string 完成令牌, CancellationToken 取消令牌)
        {
            // The package must be prepared before it is run. A nonzero exit code throws, and so
            // does a zero exit that leaves no program behind.
            await 安装包准备器.准备Async(安装包路径, 取消令牌).ConfigureAwait(false);
            int 退出码 = await 进程执行器.执行Async(安装包路径, "/quiet /norestart", 取消令牌).ConfigureAwait(false);
            if (退出码 != 0) throw new InvalidOperationException("正式程序安装失败，退出码 " + 退出码 + "。");
            if (!正式程序探测器.存在(配置.正式程序路径)) throw new InvalidOperationException("安装完成后没有找到正式程序。");
        }

        public void 写入完成证据(string 任务编号) { 首次启动完成证据写入器.写入(配置.配置路径, 任务编号, 配置.正式程序路径); }

        public void 上报(string 任务编号, string 阶段, string 结果摘要)
        {
            // Line breaks become spaces so each report is exactly one line, and a null summary is
            // written as empty text. The file is UTF-8 without a BOM.
            File.AppendAllText(Path.Combine(配置.工作目录, "report.log"), DateTime.UtcNow.ToString("O") + " " + 任务编号 + " " + 阶段 + " " + (结果摘要 ?? "").Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>删除含完成令牌的配置和提取出的安装包；完成证据和上报日志保留。</summary>
        public void 清理敏感材料()
        {
            // Only files that exist are deleted, so running cleanup again later does nothing.
            foreach (var 文件 in new[] { 配置.配置路径, 安装包路径 }) if (File.Exists(文件)) File.Delete(文件);
        }

        public void 安排重试(int 下一次尝试次数) { 调度器.安排安装重试(下一次尝试次数); }
        public void 安排清理重试() { 调度器.安排清理重试(); }
        public void 取消重试() { 调度器.取消全部(); }
    }

    public sealed class 首次启动进程执行器 : I首次启动进程执行器
    {
        public async Task<int> 执行Async(string 文件路径, string 参数, CancellationToken 取消令牌)
        {
            // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
            // Exited.
            var 退出 = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var 进程 = new Process { StartInfo = new ProcessStartInfo(文件路径, 参数) { UseShellExecute = false, CreateNoWindow = true }, EnableRaisingEvents = true })
            {
                // The handler is attached before Start, so an early exit is still caught.
                进程.Exited += (s, e) => 退出.TrySetResult(进程.ExitCode);
                进程.Start();
                // Kill throws InvalidOperationException once the process has exited. It is
                // swallowed so cancellation still completes the task. The registration is disposed
                // before the process.
                using (取消令牌.Register(() => { try { 进程.Kill(); } catch (InvalidOperationException) { } 退出.TrySetCanceled(); }))
                    return await 退出.Task.ConfigureAwait(false);
            }
        }
    }

    public sealed class 首次启动正式程序探测器 : I首次启动正式程序探测器
    {
        public bool 存在(string 路径)
        {
            // A reparse point at the path does not count as an installed program.
            return File.Exists(路径) && (File.GetAttributes(路径) & FileAttributes.ReparsePoint) == 0;
        }
    }

    /// <summary>用 Windows 任务计划（schtasks）在下次开机时以 SYSTEM 重新运行收尾器。</summary>
    public sealed class 首次启动计划任务调度器 : I首次启动计划任务调度器
    {
        private const string 安装任务名 = @"\renvonix\首次启动安装重试";
        private const string 清理任务名 = @"\renvonix\首次启动清理重试";
        private readonly I首次启动计划任务命令执行器 执行器;
        private readonly string 自身路径;
        private readonly string 配置路径;

        public 首次启动计划任务调度器(I首次启动计划任务命令执行器 执行器, string 自身路径, string 配置路径)
        {
            this.执行器 = 执行器 ?? throw new ArgumentNullException(nameof(执行器));
            this.自身路径 = 自身路径;
            this.配置路径 = 配置路径;
        }

        /// <summary>
        /// The inner quotes are escaped as \" because /TR wraps the whole command in quotes. For
        /// example, a config at C:\a b.json with attempt 2 gives --config \"C:\a b.json\" --attempt
        /// 2.
        /// </summary>
        public void 安排安装重试(int 下一次尝试次数) { 创建(安装任务名, "--config \\\"" + 配置路径 + "\\\" --attempt " + 下一次尝试次数); }
        public void 安排清理重试() { 创建(清理任务名, "--cleanup --config \\\"" + 配置路径 + "\\\""); }

        public void 取消全部()
        {
            // Delete exit codes are ignored, so removing a task that does not exist never throws.
            foreach (var 任务 in new[] { 安装任务名, 清理任务名 }) 执行器.执行("/Delete /TN \"" + 任务 + "\" /F");
        }

        private void 创建(string 任务名, string 参数)
        {
            // /F overwrites a task of the same name, so scheduling again replaces the task rather
            // than adding a second one.
            int 结果 = 执行器.执行("/Create /TN \"" + 任务名 + "\" /SC ONSTART /RU SYSTEM /RL HIGHEST /F /TR \"\\\"" + 自身路径 + "\\\" " + 参数 + "\"");
            if (结果 != 0) throw new InvalidOperationException("计划任务创建失败，退出码 " + 结果 + "。");
        }
    }

    public sealed class 首次启动计划任务命令执行器 : I首次启动计划任务命令执行器
    {
        public int 执行(string 命令行参数)
        {
            using (var 进程 = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), 命令行参数) { UseShellExecute = false, CreateNoWindow = true }))
            {
                进程.WaitForExit();
                return 进程.ExitCode;
            }
        }
    }
}
