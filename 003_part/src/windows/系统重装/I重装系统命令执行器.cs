/*
 * Executes a single 重装系统命令 and returns nothing to the caller.
 */
namespace windows.系统重装
{
    public interface I重装系统命令执行器
    {
        void 执行(重装系统命令 命令);
    }
}
