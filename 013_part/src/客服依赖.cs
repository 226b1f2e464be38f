/*
 * Bundles the delegates and values a support browser setup consumes: preparation steps, a browser
 * factory, a fixed-page opener, a data folder and a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace 浏览器组件
{
    internal sealed class 客服依赖
    {
        internal Func<CancellationToken, Action<String>, Task> 准备网页依赖;
        internal Func<CancellationToken, Task> 准备运行时;
        internal Func<I客服浏览器> 创建浏览器;
        internal Func<String, bool> 打开固定页面;
        internal String 用户数据目录;
        internal TimeSpan 观察超时;
    }
}
