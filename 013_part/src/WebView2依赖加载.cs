/*
 * Loads the verified WebView2 assemblies from the prepared cache folder, at most once per process.
 * 准备Async awaits 确保可用Async, then under a lock loads the two managed assemblies, hooks assembly
 * resolution so that later requests get those instances, and points the native loader at the same
 * folder. 客服依赖工厂 bundles these preparation steps and browser construction into delegates on a 客服依赖
 * instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
namespace 浏览器组件 {
    public static class WebView2依赖加载 {
        private static readonly object 加载锁 = new object();
        private static bool 已加载;
        private static Assembly 核心程序集; private static Assembly 控件程序集;
        /// <summary>
        /// Preparation runs before the lock on every call. Once a call has loaded the assemblies,
        /// later calls still verify the cache but return without loading again.
        /// </summary>
        public static async Task 准备Async(CancellationToken 取消, Action<string> 更新状态 = null, System.Collections.Generic.IEnumerable<string> 可复用目录 = null) {
            string 目录 = await WebView2依赖准备.确保可用Async(取消, 更新状态, 可复用目录).ConfigureAwait(false);
            取消.ThrowIfCancellationRequested();
            lock (加载锁) {
                if (已加载) return;
                取消.ThrowIfCancellationRequested();
                核心程序集 = Assembly.LoadFrom(Path.Combine(目录, "Microsoft.Web.WebView2.Core.dll"));
                控件程序集 = Assembly.LoadFrom(Path.Combine(目录, "Microsoft.Web.WebView2.WinForms.dll"));
                // Removing before adding keeps exactly one subscription.
                AppDomain.CurrentDomain.AssemblyResolve -= 解析已校验依赖;
                AppDomain.CurrentDomain.AssemblyResolve += 解析已校验依赖;
                // 只使用经官方同包哈希校验的原生加载器
                核心程序集.GetType("Microsoft.Web.WebView2.Core.CoreWebView2Environment", true)
                    .GetMethod("SetLoaderDllFolderPath", BindingFlags.Public | BindingFlags.Static)
                    .Invoke(null, new object[] { 目录 });
                // Set last, so if any load or invoke step throws, the flag stays false and a later
                // call retries the whole sequence.
                已加载 = true;
            }
        }
        private static Assembly 解析已校验依赖(object sender, ResolveEventArgs 请求) {
            // Returns an already loaded assembly when its full name is requested; null leaves the
            // request to other handlers.
            if (string.Equals(请求.Name, 核心程序集?.FullName, StringComparison.OrdinalIgnoreCase)) return 核心程序集;
            if (string.Equals(请求.Name, 控件程序集?.FullName, StringComparison.OrdinalIgnoreCase)) return 控件程序集;
            return null;
        }
    }
    internal static class 客服依赖工厂 {
        /// <summary>
        /// NoInlining keeps each of these in its own method body, so the code inside is compiled
        /// only when that method runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static 客服依赖 创建生产() {
            return new 客服依赖 { 准备网页依赖 = 准备依赖Async, 准备运行时 = 准备运行时Async, 创建浏览器 = () => 创建实际客服浏览器(), 打开固定页面 = 客服系统浏览器.打开固定客服页, 用户数据目录 = 客服浏览器目录.默认路径(), 观察超时 = TimeSpan.FromSeconds(30) };
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Task 准备依赖Async(CancellationToken 取消, Action<string> 进度) { return WebView2依赖加载.准备Async(取消, 进度); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Task 准备运行时Async(CancellationToken 取消) { return 浏览器运行时准备.确保可用Async(取消); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static I客服浏览器 创建实际客服浏览器() { return new 实际客服浏览器(); }
    }
}
