/*
 * Prepares staging for a 重装暂存请求 and rolls back staging for the same request type.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装暂存事务
    {
        void 准备(windows.系统重装.重装暂存请求 请求);

        void 回滚(windows.系统重装.重装暂存请求 请求);
    }
}
