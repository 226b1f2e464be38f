/*
 * Defines the status values and snapshot the service reports, its coded exception, and plain data
 * classes describing modules, their files, dependencies and adapter.
 */
using System;
using System.Collections.Concurrent;
using System.Web.Script.Serialization;

namespace Calbetia.ModuleRuntime {
    /// <summary>
    /// Outcome of one caller's request as carried in snapshots.
    /// </summary>
    public enum 调用状态 { Idle, Waiting, Failed, Canceled, Succeeded, Expired }
    /// <summary>
    /// How a caller joined an entry: it started it, joined a running activation, or reused a
    /// finished result.
    /// </summary>
    public enum 参与方式 { CreatedTask, AttachedToTask, ReusedResult }
    public sealed class 模块状态快照 {
        public string 模块ID {get;} public string 作用域 {get;} public long 代次 {get;}
        public 文件状态 文件 {get;} public 依赖状态 依赖 {get;} public 激活状态 激活 {get;} public 调用状态 调用 {get;}
        public 参与方式 参与 {get;} public string 阶段 {get;} public string 错误码 {get;}
        public 模块状态快照(string id,string scope,long generation,文件状态 file,依赖状态 dependency,激活状态 activation,调用状态 call,参与方式 participation,string stage,string code=""){模块ID=id;作用域=scope;代次=generation;文件=file;依赖=dependency;激活=activation;调用=call;参与=participation;阶段=stage;错误码=code;}
    }
    public sealed class 模块异常 : InvalidOperationException {
        /// <summary>
        /// 错误码 holds a short code such as dependency-cycle; 下次允许UtcTicks is 0 unless a value is
        /// passed.
        /// </summary>
        public string 错误码 {get;} public long 下次允许UtcTicks {get;}
        public 模块异常(string code,string message,long next=0):base(message){错误码=code;下次允许UtcTicks=next;}
    }
    /// <summary>
    /// trigger decides when the dependency is acquired: beforeOwnerReady during the owner's
    /// activation, onUse on request; version must match the target's version exactly.
    /// </summary>
    public sealed class 模块依赖 { public string moduleId{get;set;} public string version{get;set;} public string requirement{get;set;} public string trigger{get;set;} }
    public sealed class 模块适配描述 { public string id{get;set;} public string entry{get;set;} }
    public sealed class 模块文件 { public string path{get;set;} public string sha256{get;set;} public long size{get;set;} public string[] downloadUrls{get;set;} }
    public sealed class 模块定义 { public string id{get;set;} public string version{get;set;} public 模块文件[] files{get;set;} public 模块依赖[] dependencies{get;set;} public 模块适配描述 adapter{get;set;} public string[] platforms{get;set;} }
    /// <summary>
    /// Top-level catalog listing the modules; 发布描述 wraps one catalog under a release id.
    /// </summary>
    sealed class 目录描述 { public int schemaVersion{get;set;} public string minFrameworkVersion{get;set;} public string entryModuleId{get;set;} public 模块定义[] modules{get;set;} }
    sealed class 发布描述 { public string releaseId{get;set;} public 目录描述 moduleCatalog{get;set;} }
}
