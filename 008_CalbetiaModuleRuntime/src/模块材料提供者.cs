namespace Calbetia.ModuleRuntime
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Security.Cryptography;

    /// <summary>
    /// 模块材料提供者接口，负责提供模块所需的文件。
    /// </summary>
    public interface 模块材料提供者
    {
        /// <summary>
        /// 确保所需模块文件存在并返回路径信息。
        /// </summary>
        Task<模块材料> 确保文件Async(string id, CancellationToken token);
    }
}
