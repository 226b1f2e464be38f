/*
 * Writes one 重装任务文件内容 value and returns nothing to the caller.
 */
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装任务文件写入器
    {
        void 写入(重装任务文件内容 内容);
    }
}
