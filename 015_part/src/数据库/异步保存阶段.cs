/*
 * Names six stages of an asynchronous save, numbered 0 to 5 in declaration order.
 */
namespace 数据库
{
    public enum 异步保存阶段
    {
        等待,
        执行中,
        已提交,
        未确认,
        母盘清理已放弃,
        已被业务覆盖
    }
}
