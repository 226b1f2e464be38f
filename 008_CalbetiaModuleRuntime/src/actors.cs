namespace Calbetia.ModuleRuntime {
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;

    public enum 激活状态 { NotStarted, Activating, Ready, Failed, Releasing, RecoveryUnconfirmed, Released }
#if DUPLICATE
    public enum 调用状态 { Waiting, Succeeded, Failed, Cancelled }
    /// <summary>
    /// Contract for one module's activation lifecycle: probe readiness, activate to obtain a
    /// capability, then release it.
    /// </summary>
    public interface 模块激活器 {
        string 标识 { get; }
        bool 可取消 { get; }
        /// <summary>
        /// When true, the activation is kept until the process exits.
        /// </summary>
        bool 保留到进程退出 { get; }
        Task<bool> 探测就绪Async(模块激活上下文 context, object capability, CancellationToken token);
        Task<object> 激活Async(模块激活上下文 context, CancellationToken token);
        Task<bool> 释放Async(模块激活上下文 context, object capability);
    }
#endif
}
