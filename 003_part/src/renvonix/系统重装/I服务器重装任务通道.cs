/*
 * Channel keyed by account and machine code that fetches a task package for given client
 * capabilities, reports a stage with a summary, and consumes a completion token, returning a bool.
 */
namespace renvonix.系统重装
{
    public interface I服务器重装任务通道
    {
        服务器重装任务包 获取任务(
            string 账号,
            long 机器码,
            重装客户端能力 能力);

        void 上报状态(
            string 账号,
            long 机器码,
            string 任务编号,
            string 阶段,
            string 结果摘要);

        bool 消费完成令牌(
            string 账号,
            long 机器码,
            string 任务编号,
            string 完成令牌);
    }
}
