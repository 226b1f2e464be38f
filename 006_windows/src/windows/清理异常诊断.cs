/*
 * Turns an exception into multi-line text: the innermost exception's HResult as eight hex digits
 * first, then for each exception down the InnerException chain its type, HResult and the declaring
 * type and method of every stack frame, with no file or line data.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace windows;

public static class 清理异常诊断
{
    public static string 格式化异常(Exception? 异常)
    {
        if (异常 is null) return "未提供异常信息";

        var 文本 = new StringBuilder();
        文本.AppendLine("根因错误码：0x" + 异常.GetBaseException().HResult.ToString("X8"));

        for (var 当前 = 异常; 当前 is not null; 当前 = 当前.InnerException)
        {
            文本.AppendLine("异常类型：" + 当前.GetType().FullName);
            文本.AppendLine("错误码：0x" + 当前.HResult.ToString("X8"));

            var 调用栈 = new StackTrace(当前, false);
            var 栈帧 = 调用栈.GetFrames();
            if (栈帧 is null) continue;

            foreach (var 帧 in 栈帧)
            {
                MethodBase? 方法 = 帧.GetMethod();
                if (方法 != null)
                {
                    文本.AppendLine("调用位置：" + (方法.DeclaringType?.FullName + "." + 方法.Name));
                }
            }
        }

        // TrimEnd drops the final line break left by AppendLine.
        return 文本.ToString().TrimEnd();
    }
}
