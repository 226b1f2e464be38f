/*
 * Asynchronously runs a file with an argument string and yields an integer, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    public interface I首次启动进程执行器
    {
        Task<int> 执行Async(
            string 文件路径,
            string 参数,
            CancellationToken 取消令牌);
    }
}
