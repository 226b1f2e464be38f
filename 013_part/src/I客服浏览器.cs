/*
 * Declares a disposable component that exposes a Control, a readiness flag, a string event,
 * cancellable async setup, and address open and reload, plus an interface that takes a handoff
 * string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace 浏览器组件 {
  internal interface I客服浏览器 : IDisposable {
    Control 控件 { get; }
    bool 已就绪 { get; }
    event Action<string> 需要提示;
    Task 初始化Async(string 用户数据目录, CancellationToken 取消);
    void 打开地址(string 地址);
    void 重新加载();
  }

  internal interface I客服设备导航 {
    void 打开设备会话(string handoff);
  }
}
