/*
 * Schedules a one-time boot from a single 重装暂存请求 value.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装启动事务
    {
        void 安排一次性启动(windows.系统重装.重装暂存请求 请求);
    }
}
