/*
 * Runs a named program with an argument list under a timeout and returns a 重装外部进程结果.
 */
using System;
using System.Collections.Generic;

namespace windows.系统重装
{
    public interface I重装外部进程运行器
    {
        重装外部进程结果 运行(
            string 文件名,
            IReadOnlyList<string> 参数,
            TimeSpan 超时);
    }
}
