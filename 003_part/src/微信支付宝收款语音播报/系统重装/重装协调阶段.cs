/*
 * Eight stages a coordination can be in, each numbered by its position counting from zero.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public enum 重装协调阶段
    {
        检查环境,
        获取任务,
        下载文件,
        等待确认,
        准备暂存,
        安排启动,
        请求重启,
        回滚
    }
}
