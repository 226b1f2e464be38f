using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace 浏览器组件 {
    /// <summary>确认本机装有 WebView2 运行时；没有时抛出 WebView2RuntimeNotFoundException。</summary>
    public static class 浏览器运行时准备 {
        /// <summary>
        /// Cancellation is checked only once, before the version lookup; the returned task is
        /// already complete.
        /// </summary>
        public static Task 确保可用Async(CancellationToken 取消) {
            取消.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                throw new WebView2RuntimeNotFoundException();
            return Task.CompletedTask;
        }
    }
}
