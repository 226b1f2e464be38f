/*
 * Asynchronously downloads a 重装下载请求 and can be stopped through a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    public interface I首次启动安装包下载器
    {
        Task 下载Async(
            重装下载请求 请求,
            CancellationToken 取消令牌);
    }
}
