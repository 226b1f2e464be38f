/*
 * Claims a 首次启动安装任务V2 by task number and completion token and confirms completion with a summary,
 * both asynchronously and cancellable. It also reports stages synchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    public interface I首次启动任务通道V2
    {
        Task<首次启动安装任务V2> 领取Async(
            string 任务编号,
            string 完成令牌,
            CancellationToken 取消令牌);

        Task<bool> 确认完成Async(
            string 任务编号,
            string 完成令牌,
            string 结果摘要,
            CancellationToken 取消令牌);

        void 上报(
            string 任务编号,
            string 阶段,
            string 结果摘要);
    }
}
