/*
 * Schedules an install retry for an attempt count or a cleanup retry, and cancels everything
 * scheduled.
 */
namespace renvonix.系统重装
{
    public interface I首次启动计划任务调度器
    {
        void 安排安装重试(int 下一次尝试次数);

        void 安排清理重试();

        void 取消全部();
    }
}
