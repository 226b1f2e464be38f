/*
 * Wraps a call to ExitWindowsEx with flag and reason values, plus a read of the last error code.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface IWindows系统重启Api
    {
        bool ExitWindowsEx(uint 标志, uint 原因);

        int 读取最后错误码();
    }
}
