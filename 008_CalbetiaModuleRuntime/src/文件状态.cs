namespace Calbetia.ModuleRuntime
{
    using System.Security.Cryptography;

    /// <summary>模块文件状态。</summary>
    public enum 文件状态 { Missing, Preparing, Ready, Failed }
    /// <summary>模块依赖状态。</summary>
    public enum 依赖状态 { Unresolved, Waiting, Ready, Failed }
#if DUPLICATE
    /// <summary>参与模块操作的方式。</summary>
    public enum 参与方式 { CreatedTask, JoinedTask, ReusedResult }
#endif
}
