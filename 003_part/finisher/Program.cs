using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace renvonix.系统重装
{
    /// <summary>
    /// 新 Windows 首次启动时运行的收尾器：ixlavio-bootstrap.exe --config 配置 [--attempt 次数]，
    /// 或 --cleanup --config 配置。安装包随本程序内嵌（资源名与预期大小、SHA256 写在程序集元数据里）。
    /// </summary>
    public static class 首次启动程序
    {
        public static int Main(string[] 参数)
        {
            return 运行(参数, 创建生产后端工厂, Assembly.GetEntryAssembly().Location);
        }

        internal static int 运行(string[] 参数, Func<string, I首次启动收尾后端工厂> 后端工厂, string 自身路径)
        {
            string 配置路径 = 取值(参数, "--config");
            // 87 is the Windows invalid-parameter code.
            if (string.IsNullOrWhiteSpace(配置路径)) { Console.Error.WriteLine("用法：--config 配置路径 [--attempt 次数] | --cleanup --config 配置路径"); return 87; }
            try
            {
                var 宿主 = new 首次启动宿主(后端工厂(配置路径));
                // --cleanup wins over --attempt and never runs the installer.
                if (参数.Contains("--cleanup"))
                {
                    宿主.执行清理(配置路径);
                    return 0;
                }
                string 次数文本 = 取值(参数, "--attempt");
                // NumberStyles.None allows only digits. A sign, spaces or other text throw, which
                // leads to the failure state and exit code 1.
                int? 次数 = 次数文本 == null ? (int?)null : int.Parse(次数文本, NumberStyles.None, CultureInfo.InvariantCulture);
                var 结果 = 宿主.执行Async(配置路径, 自身路径, 次数, CancellationToken.None).GetAwaiter().GetResult();
                Console.WriteLine(结果.成功 ? "首次启动收尾完成。" : 结果.结果摘要);
                return 结果.成功 ? 0 : 1;
            }
            catch (Exception 异常)
            {
                // A failure while writing the final state is swallowed so the original message is
                // still printed and 1 is returned.
                try { 首次启动完成证据写入器.写入失败终态(配置路径, "首次启动收尾器崩溃：" + 异常.GetType().Name + "：" + 异常.Message); } catch (Exception) { }
                Console.Error.WriteLine(异常.Message);
                return 1;
            }
        }

        private static string 取值(string[] 参数, string 名称)
        {
            int i = Array.IndexOf(参数, 名称);
            // Takes the token after the first occurrence of the name; a name that is the last
            // token gives null.
            return i >= 0 && i + 1 < 参数.Length ? 参数[i + 1] : null;
        }

        private static I首次启动收尾后端工厂 创建生产后端工厂(string 配置路径)
        {
            var 程序集 = typeof(首次启动程序).Assembly;
            string 元数据(string 键) => 程序集.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == 键)?.Value;
            // The installer resource is built only when an install is attempted, so --cleanup and the config checks run without one.
            I首次启动安装包准备器 创建安装包准备器() => new 嵌入资源首次启动安装包准备器(new 嵌入资源首次启动安装包资源(程序集, 元数据("InstallerResource") ?? "renvonix-setup.exe", long.Parse(元数据("InstallerBytes") ?? "0", CultureInfo.InvariantCulture), 元数据("InstallerSha256")));
            string 自身 = 程序集.Location;
            return new 首次启动本地后端工厂(new 按需安装包准备器(创建安装包准备器), new 首次启动进程执行器(), new 首次启动正式程序探测器(),
                new 首次启动计划任务调度器(new 首次启动计划任务命令执行器(), 自身, System.IO.Path.GetFullPath(配置路径)));
        }

        /// <summary>
        /// Calls the factory on every 准备Async, so each call gets a new inner preparer.
        /// </summary>
        private sealed class 按需安装包准备器 : I首次启动安装包准备器
        {
            private readonly Func<I首次启动安装包准备器> 创建;

            public 按需安装包准备器(Func<I首次启动安装包准备器> 创建) { this.创建 = 创建; }

            public System.Threading.Tasks.Task 准备Async(string 目标路径, CancellationToken 取消令牌) { return 创建().准备Async(目标路径, 取消令牌); }
        }
    }
}
