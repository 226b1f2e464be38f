/*
 * Runs a command from one argument string and returns an integer result.
 */
namespace renvonix.系统重装
{
    public interface I首次启动计划任务命令执行器
    {
        int 执行(string 命令行参数);
    }
}
