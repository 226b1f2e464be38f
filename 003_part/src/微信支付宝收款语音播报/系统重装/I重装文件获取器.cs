/*
 * Downloads a 重装下载请求 asynchronously, with cancellation and progress reported as 重装下载进度;
 * 重装ISO失败任务复用文件获取器 both implements and wraps this contract.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装文件获取器
    {
        Task 下载Async(
            renvonix.系统重装.重装下载请求 请求,
            CancellationToken 取消令牌,
            IProgress<renvonix.系统重装.重装下载进度> 进度);
    }
}
