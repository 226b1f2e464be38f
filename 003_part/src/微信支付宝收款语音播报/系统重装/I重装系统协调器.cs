/*
 * Prepares asynchronously with progress, then takes the 重装准备结果 it produced plus confirmation text
 * to schedule; instances are disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装系统协调器 : IDisposable
    {
        Task<重装准备结果> 准备Async(
            重装准备请求 请求,
            CancellationToken 取消令牌,
            IProgress<重装协调进度> 进度);

        void 确认并安排(
            重装准备结果 结果,
            string 确认文本);
    }
}
