/*
 * Defines how a kind of module is activated, probed and released, and the context handed to
 * adapters during activation. The context sends dependency requests back to the service with the
 * owner's definition and scope, and checks validity against the service's entry. The two built-in
 * adapters expose the prepared material's root directory as the capability.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Calbetia.ModuleRuntime {
    public interface 模块激活器 {
        string 标识 { get; }
        bool 可取消 { get; }
        bool 保留到进程退出 { get; }
        Task<object> 激活Async(模块激活上下文 context, CancellationToken token);
        Task<bool> 探测就绪Async(模块激活上下文 context, object capability, CancellationToken token);
        Task<bool> 释放Async(模块激活上下文 context, object capability);
    }
    public sealed class 模块激活上下文 {
        public 模块材料 材料 {get;internal set;}
        public 模块定义 定义 {get;internal set;}
        public string 作用域 {get;internal set;}
        /// <summary>
        /// Bound to the service's validity check for the entry being activated.
        /// </summary>
        internal Func<bool> Valid;
        internal 模块服务 Service;
        public void 检查有效(){if(!Valid())throw new OperationCanceledException("模块作用域已过期。");}
        /// <summary>
        /// Checks validity first, then takes the declared dependency path, so its version and cycle
        /// checks apply.
        /// </summary>
        public Task<模块句柄<T>> 获取依赖Async<T>(string id, CancellationToken token = default(CancellationToken)){检查有效();return Service.获取声明依赖Async<T>(定义,id,作用域,token);}        
    }
    public sealed class 文件模块激活器 : 模块激活器 {
        public string 标识 => "files-v1"; public bool 可取消 => true; public bool 保留到进程退出 => false;
        public Task<bool> 探测就绪Async(模块激活上下文 context, object capability, CancellationToken token) => Task.FromResult(capability != null);
        public Task<object> 激活Async(模块激活上下文 context, CancellationToken token){context.检查有效();token.ThrowIfCancellationRequested();return Task.FromResult<object>(context.材料.根目录);}
        public Task<bool> 释放Async(模块激活上下文 context, object capability) => Task.FromResult(true);
    }
    public sealed class 程序集材料激活器 : 模块激活器 {
        public string 标识 => "assembly-files-v1"; public bool 可取消 => true; public bool 保留到进程退出 => true;
        public Task<bool> 探测就绪Async(模块激活上下文 context, object capability, CancellationToken token) => Task.FromResult(capability != null);
        public Task<object> 激活Async(模块激活上下文 context, CancellationToken token){context.检查有效();token.ThrowIfCancellationRequested();return Task.FromResult<object>(context.材料.根目录);}
        /// <summary>
        /// Reporting false means cleanup of an activated instance of this kind leaves the service
        /// entry as recovery-unconfirmed.
        /// </summary>
        public Task<bool> 释放Async(模块激活上下文 context, object capability) => Task.FromResult(false);
    }
}
