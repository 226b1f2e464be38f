/*
 * Gate that starts a transaction as a disposable lease able to record stages, and recovers
 * unfinished ones through a caller-given rollback.
 */
using System;


namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装事务租约 : IDisposable
    {
        void 记录阶段(string 阶段);

        void 清除();
    }

    public interface I重装事务门禁
    {
        I重装事务租约 开始(重装事务登记 登记);

        bool 恢复未完成事务(
            重装事务登记 本次登记,
            Action<重装事务登记> 回滚);
    }
}
