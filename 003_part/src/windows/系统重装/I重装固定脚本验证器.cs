/*
 * Validates a script that is passed in as an already locked stream.
 */
using System.IO;

namespace windows.系统重装
{
    public interface I重装固定脚本验证器
    {
        void 验证(Stream 已锁定脚本流);
    }
}
