/*
 * Hands out ready module capabilities per scope, with one shared work entry per scope and module
 * id for all concurrent callers. The entry is torn down after its last user releases it, unless
 * its adapter keeps a successful entry until process exit. A new entry starts a background run
 * that acquires required before-ready dependencies, has the provider prepare files, then asks the
 * registered adapter to activate and probe the capability; every caller awaits that run's result
 * task. The dictionaries and the entry flags Users, Invalidated, Releasing and Recovery change
 * under one lock, while adapter calls, cleanup and event delivery run outside it. Invalidation and
 * scope closing cancel tokens that reach handle holders and, through dependency subscriptions, the
 * owners that depend on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Calbetia.ModuleRuntime {
    public sealed class 模块服务 {
        private readonly 模块运行上下文 context;
        private readonly 模块材料提供者 provider;
        private readonly 模块运行日志 log;
        /// <summary>
        /// Incremented under the lock for each new entry, so snapshots can tell successive entries
        /// for the same scope and module apart.
        /// </summary>
        private long generation;
        public event Action<模块状态快照> 状态变化;
        /// <summary>
        /// Guards adapters, work, closed and waiting, and the Users, Invalidated, Releasing and
        /// Recovery fields of every entry.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string,模块激活器> adapters = new Dictionary<string,模块激活器>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by scope+"\0"+id; an entry leaves only after successful cleanup, in 最后释放Async or
        /// 重验恢复Async.
        /// </summary>
        private readonly Dictionary<string,工作> work = new Dictionary<string,工作>(StringComparer.Ordinal);
        /// <summary>
        /// Scopes closed by 关闭作用域; nothing here removes them, so a closed scope name stays unusable
        /// for the life of this service.
        /// </summary>
        private readonly HashSet<string> closed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Waits in progress, from the waiting entry's key to the awaited entry's key, with a count
        /// of concurrent waits; used only for cycle detection.
        /// </summary>
        private readonly Dictionary<string,Dictionary<string,int>> waiting = new Dictionary<string,Dictionary<string,int>>(StringComparer.Ordinal);
        /// <summary>
        /// Shared state of one module in one scope: the progress of each stage, the users holding
        /// or awaiting it, and its release lifecycle.
        /// </summary>
        private sealed class 工作 {
            internal string Id, Scope, Key;
            internal long Generation;
            internal 模块激活器 Adapter;
            /// <summary>
            /// Cancels the running activation; it is fired only when the adapter reports 可取消.
            /// </summary>
            internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            /// <summary>
            /// Its token goes into every handle and every on-use dependency wait, so cancelling it
            /// tells them the capability is no longer valid.
            /// </summary>
            internal readonly CancellationTokenSource Invalid = new CancellationTokenSource();
            /// <summary>
            /// Continuations run asynchronously, so completing it from the activation run does not
            /// execute the waiters inline.
            /// </summary>
            internal readonly TaskCompletionSource<实例> Result = new TaskCompletionSource<实例>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Completes with true when cleanup finished and with false when recovery is
            /// unconfirmed; 获取就绪Async retries on true and fails on false.
            /// </summary>
            internal Task<bool> Release;
            internal 实例 Value;
            internal 文件状态 File = 文件状态.Missing;
            internal 依赖状态 Dependencies = 依赖状态.Unresolved;
            internal 激活状态 Activation = 激活状态.NotStarted;
            /// <summary>
            /// Counts callers awaiting or holding a handle; the activation stays valid only while
            /// this is above zero.
            /// </summary>
            internal int Users;
            /// <summary>
            /// Recovery means cleanup could not finish; the entry then rejects new requests until
            /// 重验恢复Async succeeds.
            /// </summary>
            internal bool Invalidated, Releasing, Recovery;
        }
        /// <summary>
        /// What activation built, kept so cleanup can undo it: the capability, dependency handles
        /// with their invalidation subscriptions, and the file lease.
        /// </summary>
        private sealed class 实例 {
            internal object Capability;
            internal 模块激活上下文 Context;
            internal IDisposable Lease;
            internal readonly List<Func<Task>> Dependencies = new List<Func<Task>>();
            internal readonly List<IDisposable> DependencySubscriptions = new List<IDisposable>();
        }
        public 模块服务(模块运行上下文 context, 模块材料提供者 provider = null){
            this.context = context ?? throw new ArgumentNullException("context");
            // Without a provider, a 模块准备服务 over the same context prepares the files.
            this.provider = provider ?? new 模块准备服务(context);
            log = new 模块运行日志(context.状态根);
            // The built-in adapters are registered up front, so definitions that name their
            // identifiers need no extra registration.
            注册(new 文件模块激活器());
            注册(new 程序集材料激活器());
        }
        /// <summary>
        /// Rejects a null adapter or an identifier that 文件规则.安全标识 refuses; a repeated identifier
        /// throws from Dictionary.Add under the lock.
        /// </summary>
        public void 注册(模块激活器 adapter){if (adapter==null || !文件规则.安全标识(adapter.标识))throw new ArgumentException("模块适配器标识无效。");lock (gate) adapters.Add(adapter.标识, adapter);}
        public Task<模块材料> 确保文件Async(string id, CancellationToken token = default(CancellationToken)){return provider.确保文件Async(id,token);}        
        /// <summary>
        /// When the provider is a 模块准备服务, its overload is called with the extra true argument; any
        /// other provider gets the plain call.
        /// </summary>
        public Task<模块材料> 用户准备文件Async(string id, CancellationToken token = default(CancellationToken)){var s = provider as 模块准备服务;return s == null ? provider.确保文件Async(id,token) : s.确保文件Async(id,token,true);}        
        public bool 已登记(string id){return context.模块表.ContainsKey(id);}
        /// <summary>
        /// Each successful call adds one user that the handle's release delegate removes, and each
        /// failed call removes its user before rethrowing.
        /// </summary>
        public async Task<模块句柄<T>> 获取就绪Async<T>(string id, string scope, CancellationToken token = default(CancellationToken)){
            token.ThrowIfCancellationRequested();
            // The scope must be 1 to 256 characters and free of '\0', because '\0' marks where the
            // scope ends in the entry key.
            if (string.IsNullOrEmpty(scope) || scope.Length>256 || scope.IndexOf('\0')>=0) throw new ArgumentException("模块作用域无效。");
            context.验证闭包(id);
            var definition = context.定义(id);
            string key = scope+"\0"+id;
            工作 item;
            bool create;
            参与方式 participation;
            // Loops because a releasing entry must be awaited outside the lock; once that release
            // succeeds the entry is gone and the next pass creates a fresh one.
            while (true){
                Task<bool> releasing = null;
                lock (gate){
                    if (closed.Contains(scope)) throw new OperationCanceledException("模块作用域已关闭。");
                    create = !work.TryGetValue(key,out item);
                    if (create){
                        模块激活器 adapter;
                        if (!adapters.TryGetValue(definition.adapter.id,out adapter)) throw new 模块异常("adapter-missing","模块适配器未注册。");
                        item = new 工作 {Id=id,Scope=scope,Key=key,Generation=++generation,Adapter=adapter};
                        work.Add(key,item);
                    }
                    if (item.Recovery) throw new 模块异常("recovery-unconfirmed","模块恢复尚未确认。");
                    if (item.Releasing) releasing = item.Release;
                    else if (item.Invalidated) throw new 模块异常("capability-invalid","旧能力仍在使用，请先释放句柄。");
                    // Example: the first caller gets CreatedTask, a caller arriving during
                    // activation gets AttachedToTask, and one arriving after success gets
                    // ReusedResult; all three raise Users.
                    if (releasing==null) { participation = create ? 参与方式.CreatedTask : (item.Result.Task.Status==TaskStatus.RanToCompletion ? 参与方式.ReusedResult : 参与方式.AttachedToTask); item.Users++; break; }
                }
                // A false release result means cleanup failed, so a retry would only meet the
                // recovery flag.
                if (!await 异步等待.等待Async(releasing,token).ConfigureAwait(false)) throw new 模块异常("recovery-unconfirmed","模块恢复尚未确认。");
            }
            // Started after Users was raised, so 有效 holds during the run; it is not awaited here
            // because this caller awaits Result like the others.
            if (create) _ = 执行Async(item,definition);
            发送(item,participation,item.File,item.Dependencies,item.Activation,调用状态.Waiting,"waiting");
            try {
                var instance = await 异步等待.等待Async(item.Result.Task,token).ConfigureAwait(false);
                // Only a reused result is probed again; a failed probe invalidates the entry, so
                // the last release tears it down.
                if (participation==参与方式.ReusedResult && !await item.Adapter.探测就绪Async(instance.Context,instance.Capability,token).ConfigureAwait(false)) { 使失效(id,scope); throw new 模块异常("capability-invalid","模块能力已失效。"); }
                // Catches invalidation or scope closing that happened while this caller waited.
                检查有效(item);
                token.ThrowIfCancellationRequested();
                // The type is checked per caller, so callers asking for different T share one
                // entry and only mismatched ones fail.
                if (!(instance.Capability is T)) throw new InvalidOperationException("模块返回的能力与稳定契约不匹配。");
                发送(item,participation,文件状态.Ready,依赖状态.Ready,激活状态.Ready,调用状态.Succeeded,"ready");
                return new 模块句柄<T>((T)instance.Capability,instance.Context.材料,item.Invalid.Token,participation,()=>释放使用Async(item));
            } catch(Exception error){
                // Reports RecoveryUnconfirmed when cleanup failed, and the module error code or
                // otherwise the exception type name.
                发送(item,participation,item.File,item.Dependencies,item.Recovery?激活状态.RecoveryUnconfirmed:item.Activation,error is OperationCanceledException?调用状态.Canceled:调用状态.Failed,"failed",error is 模块异常 module?module.错误码:error.GetType().Name);
                // Drops this caller's user, which starts the final release when it was the last
                // one.
                await 释放使用Async(item).ConfigureAwait(false);
                throw;
            }
        }
        /// <summary>
        /// Errors are caught and delivered through Result only after cleanup has run, so waiters
        /// see the final recovery state.
        /// </summary>
        private async Task 执行Async(工作 item, 模块定义 definition){
            var instance = new 实例();
            try {
                item.Dependencies = 依赖状态.Waiting;
                // Only required dependencies triggered before the owner is ready are acquired
                // here; on-use ones come later through 获取按需依赖Async.
                foreach (var dependency in definition.dependencies.Where(x=>x.requirement=="required"&&x.trigger=="beforeOwnerReady")) {
                    var handle = await 获取声明依赖Async<object>(definition,dependency.moduleId,item.Scope,item.Cancel.Token).ConfigureAwait(false);
                    // Each dependency handle is kept for release, and invalidation of the
                    // dependency invalidates this owner as well.
                    instance.Dependencies.Add(handle.释放Async); instance.DependencySubscriptions.Add(handle.失效通知.Register(()=>使失效(item.Id,item.Scope)));
                }
                // Checked between stages, so an invalidated or closed entry stops before the next
                // step.
                检查有效(item); item.Dependencies = 依赖状态.Ready; item.File = 文件状态.Preparing;
                var material = await provider.确保文件Async(item.Id,item.Cancel.Token).ConfigureAwait(false);
                // The lease is taken as soon as the files are ready and held until cleanup.
                item.File = 文件状态.Ready; instance.Lease = material.取得租约();
                // Valid lets the adapter check the same conditions as 有效.
                instance.Context = new 模块激活上下文{材料=material,定义=definition,作用域=item.Scope,Service=this,Valid=()=>有效(item)};
                检查有效(item); item.Activation = 激活状态.Activating;
                发送(item,参与方式.CreatedTask,文件状态.Ready,依赖状态.Ready,激活状态.Activating,调用状态.Waiting,"activating");
                instance.Capability = await item.Adapter.激活Async(instance.Context,item.Cancel.Token).ConfigureAwait(false);
                检查有效(item);
                // A null capability counts as a failed probe.
                if (instance.Capability==null || !await item.Adapter.探测就绪Async(instance.Context,instance.Capability,item.Cancel.Token).ConfigureAwait(false)) throw new 模块异常("probe-failed","模块文件已齐，但能力未通过就绪探测。");
                // Value is set before Result completes, so 最后释放Async, which first awaits Result,
                // finds the instance.
                检查有效(item); item.Activation = 激活状态.Ready; item.Value = instance; item.Result.TrySetResult(instance);
            }
            catch(Exception error){
                // Only the stage that was in progress is marked failed.
                if(item.File==文件状态.Preparing) item.File=文件状态.Failed;
                if(item.Dependencies==依赖状态.Waiting) item.Dependencies=依赖状态.Failed;
                if(item.Activation==激活状态.Activating) item.Activation=激活状态.Failed;
                // The partial instance is kept so cleanup can release whatever was acquired before
                // the failure.
                item.Value = instance;
                // Recovery is set before Result fails, so callers report RecoveryUnconfirmed and
                // 最后释放Async skips a second cleanup.
                if(!await 清理Async(item).ConfigureAwait(false)) lock(gate)item.Recovery=true;
                item.Result.TrySetException(error);
            }
        }
        /// <summary>
        /// Valid only while the entry is still the current one for its key, has users, is not
        /// invalidated and its scope is open.
        /// </summary>
        private bool 有效(工作 item){lock(gate) return !item.Invalidated && !closed.Contains(item.Scope) && item.Users>0 && work.TryGetValue(item.Key,out var x) && ReferenceEquals(x,item);}        
        private void 检查有效(工作 item){if(!有效(item))throw new OperationCanceledException("模块代次或作用域已失效。");}        
        /// <summary>
        /// An entry kept with no users (保留到进程退出) is torn down here, since no last release will come.
        /// </summary>
        public void 使失效(string id,string scope){工作 item;TaskCompletionSource<bool> completion=null;lock(gate){if(!work.TryGetValue(scope+"\0"+id,out item))return;item.Invalidated=true;if(item.Users==0&&!item.Releasing){item.Releasing=true;completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);item.Release=completion.Task;}}安全取消(item.Invalid);if(item.Adapter.可取消)安全取消(item.Cancel);if(completion!=null)_=最后释放Async(item,completion);}        
        /// <summary>
        /// Closes the scope and invalidates its entries without tearing them down; each goes when
        /// its last user releases.
        /// </summary>
        public void 关闭作用域(string scope){工作[] items;lock(gate){closed.Add(scope);items=work.Values.Where(x=>x.Scope==scope).ToArray();foreach(var item in items)item.Invalidated=true;}foreach(var item in items){安全取消(item.Invalid);if(item.Adapter.可取消)安全取消(item.Cancel);}}        
        /// <summary>
        /// The last user starts the final release unless the adapter keeps a successful, valid
        /// entry; it awaits the release only when Result is done, otherwise the cancelled
        /// activation run finishes first and the release follows.
        /// </summary>
        private async Task 释放使用Async(工作 item){Task<bool> release;TaskCompletionSource<bool> completion;lock(gate){if(--item.Users>0||(item.Adapter.保留到进程退出&&item.Result.Task.Status==TaskStatus.RanToCompletion&&!item.Invalidated))return;item.Invalidated=true;item.Releasing=true;completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);release=item.Release=completion.Task;}安全取消(item.Invalid);if(item.Adapter.可取消)安全取消(item.Cancel);_=最后释放Async(item,completion);if(item.Result.Task.IsCompleted)await release.ConfigureAwait(false);}        
        /// <summary>
        /// Waits for the activation run, cleans up unless recovery is already pending, removes the
        /// entry only if it is still current, then reports and completes Release with the outcome.
        /// </summary>
        private async Task 最后释放Async(工作 item,TaskCompletionSource<bool> completion){try{await item.Result.Task.ConfigureAwait(false);}catch{}var restored=!item.Recovery&&await 清理Async(item).ConfigureAwait(false);lock(gate){item.Recovery=!restored;if(restored&&work.TryGetValue(item.Key,out var current)&&ReferenceEquals(current,item))work.Remove(item.Key);}var succeeded=item.Result.Task.Status==TaskStatus.RanToCompletion;发送(item,参与方式.ReusedResult,item.File,item.Dependencies,restored?激活状态.Released:激活状态.RecoveryUnconfirmed,succeeded?调用状态.Succeeded:调用状态.Failed,restored?"released":"recovery-unconfirmed");completion.TrySetResult(restored);}        
        /// <summary>
        /// Releases the capability first; if the adapter refuses or a step throws it returns false
        /// and keeps the rest, and each finished step is cleared so a later retry resumes after it.
        /// </summary>
        private async Task<bool> 清理Async(工作 item){var instance=item.Value;if(instance==null)return true;try{if(instance.Capability!=null&&!await item.Adapter.释放Async(instance.Context,instance.Capability).ConfigureAwait(false))return false;instance.Capability=null;foreach(var subscription in instance.DependencySubscriptions)subscription.Dispose();instance.DependencySubscriptions.Clear();foreach(var release in instance.Dependencies)await release().ConfigureAwait(false);instance.Dependencies.Clear();instance.Lease?.Dispose();instance.Lease=null;return true;}catch{return false;}}        
        /// <summary>
        /// A missing entry counts as restored; cleanup is retried only for a recovery entry with no
        /// users and no running release, and the new Release task makes a concurrent retry return
        /// false.
        /// </summary>
        public async Task<bool> 重验恢复Async(string id,string scope){var completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);工作 item;lock(gate){if(!work.TryGetValue(scope+"\0"+id,out item))return true;if(!(item.Recovery&&item.Users==0)||(item.Release!=null&&!item.Release.IsCompleted))return false;item.Release=completion.Task;}var restored=await 清理Async(item).ConfigureAwait(false);lock(gate){item.Recovery=!restored;if(restored)work.Remove(item.Key);}completion.TrySetResult(restored);return restored;}        
        /// <summary>
        /// Cancel can throw AggregateException from registered callbacks; it is swallowed so the
        /// remaining cancellations still run.
        /// </summary>
        private static void 安全取消(CancellationTokenSource source){try{source.Cancel();}catch(AggregateException){}}
        /// <summary>
        /// The wait for the dependency is cancelled when either the caller's token or the owner's
        /// invalidation fires.
        /// </summary>
        public async Task<模块句柄<T>> 获取按需依赖Async<T>(string ownerId,string dependencyId,string scope,CancellationToken token = default(CancellationToken)){
            token.ThrowIfCancellationRequested();
            if(string.IsNullOrEmpty(scope)||scope.Length>256||scope.IndexOf('\0')>=0)throw new ArgumentException("模块作用域无效。");
            var owner=context.定义(ownerId);
            // The owner must declare the dependency exactly once, as onUse with required or
            // optional, at the dependency's exact version.
            var matches=(owner.dependencies??new 模块依赖[0]).Where(x=>x.moduleId==dependencyId).ToArray();
            if(matches.Length!=1)throw new InvalidOperationException("模块未声明唯一的该依赖。");
            var edge=matches[0];
            if(edge.trigger!="onUse"||(edge.requirement!="required"&&edge.requirement!="optional"))throw new InvalidOperationException("该依赖不是按用触发。");
            if(context.定义(dependencyId).version!=edge.version)throw new InvalidOperationException("模块依赖版本不精确匹配。");
            工作 ownerItem = null;
            CancellationToken ownerLost;
            lock(gate){
                if(closed.Contains(scope))throw new OperationCanceledException("模块作用域已关闭。");
                if(!work.TryGetValue(scope+"\0"+ownerId,out ownerItem))throw new 模块异常("owner-not-ready","所属模块尚未就绪或已释放。");
                if(ownerItem.Invalidated)throw new OperationCanceledException("所属模块已失效。");
                if(!所属仍是(ownerItem))throw new 模块异常("owner-not-ready","所属模块尚未就绪或已释放。");
                ownerLost=ownerItem.Invalid.Token;
            }
            // Linking lets owner invalidation cancel the dependency wait.
            using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token,ownerLost)){
                模块句柄<T> handle;
                try{handle=await 获取声明依赖Async<T>(owner,dependencyId,scope,linked.Token).ConfigureAwait(false);}
                catch(OperationCanceledException){
                    // A cancellation from the caller passes through; one caused by losing the
                    // owner is reported as owner loss.
                    if(token.IsCancellationRequested)throw;
                    lock(gate){if(!所属仍是(ownerItem))throw new OperationCanceledException("所属模块已失效。");}
                    throw;
                }
                // The owner may have been lost while waiting, in which case the fresh handle is
                // released instead of returned.
                bool alive;lock(gate)alive=所属仍是(ownerItem);
                if(alive)return handle;
                await handle.释放Async().ConfigureAwait(false);throw new OperationCanceledException("所属模块已失效。");
            }
        }
        /// <summary>
        /// Stricter than 有效: the owner must also have activated successfully and be neither
        /// releasing nor recovering.
        /// </summary>
        private bool 所属仍是(工作 item){return item!=null&&item.Users>0&&!item.Invalidated&&!item.Releasing&&!item.Recovery&&item.Activation==激活状态.Ready
            &&item.Result.Task.Status==TaskStatus.RanToCompletion&&!closed.Contains(item.Scope)
            &&work.TryGetValue(item.Key,out var current)&&ReferenceEquals(current,item);}
        // 环检测保护同一等待链移除后继续并发新增。
        internal async Task<模块句柄<T>> 获取声明依赖Async<T>(模块定义 owner,string id,string scope,CancellationToken token){
            // SingleOrDefault throws if the owner declares the dependency more than once.
            var edge=owner.dependencies.SingleOrDefault(x=>x.moduleId==id);
            if(edge==null||context.定义(id).version!=edge.version)throw new InvalidOperationException("模块未声明精确版本的该依赖。");
            string from=scope+"\0"+owner.id,to=scope+"\0"+id;
            lock(gate){
                // Example: while A waits for B the graph holds A→B; if B then asks for A, 可达 finds
                // A reaches B, so the request fails instead of waiting forever.
                if(from==to||可达(to,from,new HashSet<string>()))throw new 模块异常("dependency-cycle","模块按用依赖形成等待环。");
                Dictionary<string,int> edges;
                if(!waiting.TryGetValue(from,out edges))waiting.Add(from,edges=new Dictionary<string,int>());
                int count;
                // Counted, so concurrent waits on the same pair keep the edge until the last of
                // them ends.
                edges[to]=edges.TryGetValue(to,out count)?count+1:1;
            }
            try { return await 获取就绪Async<T>(id,scope,token).ConfigureAwait(false); }
            finally { lock(gate){Dictionary<string,int> edges;if(waiting.TryGetValue(from,out edges)){if(--edges[to]==0)edges.Remove(to);if(edges.Count==0)waiting.Remove(from);}} }
        }
        /// <summary>
        /// Depth-first search over waiting; visited stops revisits, so the search ends even on a
        /// cyclic graph.
        /// </summary>
        private bool 可达(string from,string to,HashSet<string> visited){Dictionary<string,int> edges;return from==to||visited.Add(from)&&waiting.TryGetValue(from,out edges)&&edges.Keys.Any(x=>可达(x,to,visited));}
        private void 发送(工作 item,参与方式 participation,文件状态 file,依赖状态 dependencies,激活状态 activation,调用状态 call,string stage,string code=""){
            var snapshot=new 模块状态快照(item.Id,item.Scope,item.Generation,file,dependencies,activation,call,participation,stage,code);
            // Every snapshot is logged with the manifest hash before handlers run.
            log.记录(snapshot,context.清单哈希);
            // Each handler runs separately and its exception is ignored, so one subscriber cannot
            // stop the others or fail the module operation.
            var current=状态变化;if(current!=null)foreach(Action<模块状态快照> handler in current.GetInvocationList()){try{handler(snapshot);}catch{}}
        }
    }
}
