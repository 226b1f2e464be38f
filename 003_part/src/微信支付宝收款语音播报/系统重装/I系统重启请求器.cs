/*
 * Requests a normal restart of the system through a single parameterless call.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface I系统重启请求器
    {
        void 请求正常重启();
    }
}
