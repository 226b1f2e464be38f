/*
 * Validates a task directory against a read-only list of 重装暂存制品 entries.
 */
using System.Collections.Generic;

namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装本地制品验证器
    {
        void 验证(
            string 任务目录,
            IReadOnlyList<windows.系统重装.重装暂存制品> 制品);
    }
}
