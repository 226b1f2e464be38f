/*
 * Asynchronously prepares whatever lies at a target path and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    public interface I首次启动安装包准备器
    {
        Task 准备Async(
            string 目标路径,
            CancellationToken 取消令牌);
    }
}
