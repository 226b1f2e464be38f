/*
 * Gets a 已验证重装任务 for an account, a machine code and the client capabilities.
 */
using renvonix.系统重装;


namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装任务获取器
    {
        renvonix.系统重装.已验证重装任务 获取(
            string 账号,
            long 机器码,
            renvonix.系统重装.重装客户端能力 能力);
    }
}
