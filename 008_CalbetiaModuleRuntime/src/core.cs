/*
 * Prepares module files by handing each request to an external updater core process and checking
 * the result it writes back. A caller asks 模块准备服务 for a module id, and callers asking for the same
 * id at the same time share one job. That job writes a request file into a new directory under the
 * state root, runs the core, and checks that the result file matches the current release, manifest
 * hash and platform. The reply becomes a 模块材料 tree, and each node is checked against its
 * definition. Before the material is returned, a lease is opened once to validate every listed
 * file and dependency. 模块宿主 creates a 模块服务 lazily, and only when a runtime context can be found
 * from the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Calbetia.ModuleRuntime {
    /// <summary>只表达一个已经清单验证的模块材料，不把一次准备结果变成长期可用状态。</summary>
    public sealed class 模块材料 { internal 模块定义 Definition; public string 模块ID { get; internal set; } public string 版本 { get; internal set; } public string 清单哈希 { get; internal set; } public string 根目录 { get; internal set; } public string 入口相对路径 { get { return Definition.adapter.entry; } } internal IDisposable 取得租约() { var streams = new List<IDisposable>(); try { streams.Add(new 模块路径租约(根目录)); streams.Add(模块路径租约.打开普通文件(Path.Combine(根目录, ".lease"))); foreach (var f in Definition.files) { var p = Path.Combine(根目录, f.path.Replace('/', Path.DirectorySeparatorChar)); streams.Add(new 模块路径租约(Path.GetDirectoryName(p))); var s = 模块路径租约.打开普通文件(p); streams.Add(s); 文件规则.验证(s, f); } foreach (var dep in Dependencies) streams.Add(dep.取得租约()); return new 租约集合(streams); } catch { foreach (var s in streams) s.Dispose(); throw; } } internal 模块材料[] Dependencies = new 模块材料[0]; sealed class 租约集合:IDisposable { readonly List<IDisposable> streams; internal 租约集合(List<IDisposable> value){ streams=value; } public void Dispose(){ foreach(var s in streams) s.Dispose(); } } }
    /// <summary>为当前发布与清单选择一份材料并返回运行文件可见所需的材料视图。</summary>
    public sealed class 模块准备服务:模块材料提供者 {
        /// <summary>
        /// gate protects both the work map and every Users counter. The map is keyed by module id
        /// with ordinal comparison, so ids that differ only in case are separate jobs.
        /// </summary>
        readonly 模块运行上下文 context; readonly object gate=new object(); readonly Dictionary<string,工作> work=new Dictionary<string,工作>(StringComparer.Ordinal);
        /// <summary>
        /// A null context throws here, so later members can use context without checking it.
        /// </summary>
        public 模块准备服务(模块运行上下文 context){ this.context=context ?? throw new ArgumentNullException("context"); }
        /// <summary>
        /// The public entry point always runs in automatic mode. Only internal callers can request
        /// an explicit retry.
        /// </summary>
        public Task<模块材料> 确保文件Async(string id, CancellationToken token=default(CancellationToken)) { return 确保文件Async(id, token, false); }
        /// <summary>
        /// Requests for the same id share one 工作 entry, and Users counts the waiting callers. Only
        /// the caller that creates the entry starts the work, so concurrent callers never launch a
        /// second updater process, except that an explicit retry does not join an automatic job: it
        /// replaces the entry and reaches the core as explicit. When the last waiter leaves, the shared work is cancelled. The
        /// map entry is removed only if it still points to this item, so a newer entry for the same
        /// id is left alone.
        /// </summary>
        internal async Task<模块材料> 确保文件Async(string id, CancellationToken token, bool 主动重试) { token.ThrowIfCancellationRequested(); context.验证闭包(id); bool create=false; 工作 item; lock(gate){ if(!work.TryGetValue(id,out item)||(主动重试&&!item.Explicit)){item=new 工作{Explicit=主动重试}; work[id]=item; create=true;} item.Users++;} if(create) 执行Async(id,item,主动重试); try{ return await 异步等待.等待Async(item.Result.Task,token).ConfigureAwait(false); } finally { bool cancel; lock(gate){ cancel=(--item.Users==0); 工作 current; if(cancel && work.TryGetValue(id,out current) && ReferenceEquals(current,item)) work.Remove(id);} if(cancel) item.Cancel.Cancel(); } }
        /// <summary>
        /// This task is started but not awaited. Every failure, including cancellation through
        /// item.Cancel, is stored in item.Result, which is where the waiting callers observe it.
        /// </summary>
        async Task 执行Async(string id, 工作 item, bool 主动重试) { try { var result=item.Result; var material=await 调用核心Async(id,item.Cancel.Token,主动重试).ConfigureAwait(false); result.TrySetResult(material); } catch(Exception error){item.Result.TrySetException(error);} }
        async Task<模块材料> 调用核心Async(string id, CancellationToken token, bool 主动重试) {
            // A random correlation id gives each request its own directory. Links are checked both
            // before and after creating it, so a directory that turns into a link during creation
            // is still rejected.
            var correlation=Guid.NewGuid().ToString("N"); var root=Path.Combine(context.状态根,"module-requests",correlation); 文件规则.检查无链接(root); Directory.CreateDirectory(root); 文件规则.检查无链接(root); var request=Path.Combine(root,"request.json"); var result=Path.Combine(root,"result.json");
            // The request file is UTF-8 without a BOM. It records the release and manifest the
            // reply must echo back, and startupMode tells the core whether this is an explicit
            // retry.
            File.WriteAllText(request,文件规则.Json.Serialize(new{protocolVersion=1,requestId=correlation,releaseId=context.发布版本,manifestHash=context.清单哈希,moduleId=id,startupMode=主动重试?"explicit":"automatic"}),new UTF8Encoding(false));
            // RunContinuationsAsynchronously keeps the awaiting code from running on the thread
            // that raises the process's Exited event.
            var exit=new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Exited is raised only because EnableRaisingEvents is set. If reading ExitCode
            // throws, the exit task faults instead of never completing.
            using(var process=new Process()){ process.StartInfo=new ProcessStartInfo{FileName=context.更新核心,Arguments="--prepare-module --request "+引用(request)+" --result "+引用(result)+" --program-root "+引用(context.程序根)+" --state-root "+引用(context.状态根),UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(context.更新核心)}; process.EnableRaisingEvents=true; process.Exited+=(sender,args)=>{try{exit.TrySetResult(process.ExitCode);}catch(Exception error){exit.TrySetException(error);}};
                // A token that is already cancelled stops the work before the process starts.
                // After the start, cancellation only writes a "cancel" file into the request
                // directory, and any write error is ignored. The method still waits for the core
                // to exit.
                token.ThrowIfCancellationRequested(); if(!process.Start()) throw new 模块异常("core-start-failed","更新核心未启动。",0); using(token.Register(()=>{try{File.WriteAllText(Path.Combine(root,"cancel"),"cancel",Encoding.ASCII);}catch{}})){
                // Checks run in this order: the result file must exist and be at most 4 MiB, its
                // identity fields must match, and both success and exit code 0 are required. The
                // lease is disposed as soon as it is taken. Its only purpose is to validate the
                // files before the material is returned.
                int code=await exit.Task.ConfigureAwait(false); if(!File.Exists(result)) throw new 模块异常("core-no-result","更新核心未返回模块回执，退出码："+code,0); var reply=文件规则.Json.Deserialize<回执>(文件规则.读取(result,4*1024*1024L)); if(reply==null||reply.protocolVersion!=1||reply.requestId!=correlation||reply.releaseId!=context.发布版本||reply.manifestHash!=context.清单哈希||reply.platform!="windows-x64") throw new InvalidDataException("模块回执身份不匹配。"); if(!reply.success||code!=0) throw new 模块异常(reply.errorCode??"prepare-failed","模块文件准备失败："+reply.stage,reply.nextAllowedUtcTicks); token.ThrowIfCancellationRequested(); var material=解析材料(reply,id); using(material.取得租约()) return material;
            }}
        }
        /// <summary>
        /// Only dependencies that are required and triggered beforeOwnerReady are expected, and
        /// they are paired with the reply's dependencies by position. The root path is compared
        /// case-insensitively after full-path normalisation. The file list must match in the same
        /// order. For example, expected files [a, b] do not accept a reply of [b, a].
        /// </summary>
        模块材料 解析材料(回执 reply, string id) { var module=context.定义(id); var expectedRoot=Path.Combine(context.状态根,"modules",id,module.version,context.清单哈希); var deps=module.dependencies.Where(x=>x.requirement=="required"&&x.trigger=="beforeOwnerReady").ToArray(); if(reply.moduleId!=id||reply.version!=module.version||!String.Equals(Path.GetFullPath(reply.materialRoot),expectedRoot,StringComparison.OrdinalIgnoreCase)||reply.files==null||!reply.files.SequenceEqual(module.files.Select(x=>x.path))||reply.dependencies==null||reply.dependencies.Length!=deps.Length) throw new InvalidDataException("模块材料路径或文件集合不匹配。"); var material=new 模块材料{模块ID=id,版本=module.version,清单哈希=context.清单哈希,根目录=expectedRoot,Definition=module}; material.Dependencies=deps.Select((edge,index)=>解析材料(reply.dependencies[index],edge.moduleId)).ToArray(); return material; }
        /// <summary>
        /// Trailing backslashes are trimmed, because a path such as C:\state\ would otherwise end
        /// in \" and escape the closing quote.
        /// </summary>
        static string 引用(string path){ if(path.IndexOf('"')>=0) throw new InvalidDataException("模块路径无效。"); return '"'+path.TrimEnd('\\')+'"'; }
        /// <summary>
        /// Users counts the callers still waiting. Cancel stops the core request only when that
        /// count reaches zero.
        /// </summary>
        sealed class 工作{public int Users; public bool Explicit; public readonly CancellationTokenSource Cancel=new CancellationTokenSource(); public readonly TaskCompletionSource<模块材料> Result=new TaskCompletionSource<模块材料>(TaskCreationOptions.RunContinuationsAsynchronously);}
        /// <summary>
        /// Dependencies nest the same shape recursively, so each one is checked with the same rules
        /// as the top-level reply.
        /// </summary>
        sealed class 回执 {public int protocolVersion{get;set;} public string requestId{get;set;} public bool success{get;set;} public string releaseId{get;set;} public string manifestHash{get;set;} public string platform{get;set;} public string stage{get;set;} public string errorCode{get;set;} public long nextAllowedUtcTicks{get;set;} public string moduleId{get;set;} public string version{get;set;} public string materialRoot{get;set;} public string[] files{get;set;} public 回执[] dependencies{get;set;}}
    }
    /// <summary>持有一个模块准备租约与一次显式参与；释放后不再被重新返回。</summary>
    public sealed class 模块句柄<T>:IDisposable { readonly Func<Task> release; int disposed; public T 能力 { get; } public 模块材料 材料 { get; } public CancellationToken 失效通知 { get; } public 参与方式 参与 { get; } internal 模块句柄(T value,模块材料 material,CancellationToken invalidated,参与方式 participation,Func<Task> release){能力=value;材料=material;失效通知=invalidated;参与=participation;this.release=release;} public Task 释放Async(){return Interlocked.Exchange(ref disposed,1)==0?release():Task.CompletedTask;} public void Dispose(){释放Async();} }
    /// <summary>
    /// Cancelling the caller's token abandons only this wait and never cancels the shared task. If
    /// both tasks finish together, the token check after WhenAny lets cancellation win.
    /// </summary>
    static class 异步等待 { internal static async Task<T> 等待Async<T>(Task<T> shared, CancellationToken token){token.ThrowIfCancellationRequested();if(!token.CanBeCanceled) return await shared.ConfigureAwait(false);var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);using(token.Register(()=>cancelled.TrySetResult(true))){if(await Task.WhenAny(shared,cancelled.Task).ConfigureAwait(false)!=shared) throw new OperationCanceledException(token);token.ThrowIfCancellationRequested();return await shared.ConfigureAwait(false);}}}
    /// <summary>可选集成必须显式打开，不能让导入本库改变启动与更新的关闭安全性。</summary>
    public static class 模块宿主 { static readonly Lazy<模块服务> current=new Lazy<模块服务>(()=>{var context=模块运行上下文.尝试发现(AppDomain.CurrentDomain.BaseDirectory); return context==null?null:new 模块服务(context, null);}); public static 模块服务 当前 { get { return current.Value; } } public static void 初始化(){ var ignored=当前; } }
}
