/*
 * Creates and protects a task directory from a download root and a directory name, returning a
 * path.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装任务目录准备器
    {
        string 创建并保护(
            string 下载根目录,
            string 任务目录名);
    }
}
