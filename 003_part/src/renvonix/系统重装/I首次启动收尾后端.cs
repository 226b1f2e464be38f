/*
 * Collects the operations a finishing backend offers: SHA256 file checks, completion-evidence
 * checks and writes, and starting an attempt. It also installs with a completion token, reports
 * stages, cleans sensitive material, and schedules or cancels retries.
 */
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    public interface I首次启动收尾后端
    {
        bool 验证文件Sha256(
            string 路径,
            string 预期Sha256);

        bool 完成证据有效(string 任务编号);

        void 开始安装尝试(int 当前尝试次数);

        Task 安装正式版本Async(
            string 完成令牌,
            CancellationToken 取消令牌);

        void 写入完成证据(string 任务编号);

        void 上报(
            string 任务编号,
            string 阶段,
            string 结果摘要);

        void 清理敏感材料();

        void 安排重试(int 下一次尝试次数);

        void 安排清理重试();

        void 取消重试();
    }
}
