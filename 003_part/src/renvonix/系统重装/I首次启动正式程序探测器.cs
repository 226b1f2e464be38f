/*
 * Answers whether something exists at the given path.
 */
namespace renvonix.系统重装
{
    public interface I首次启动正式程序探测器
    {
        bool 存在(string 路径);
    }
}
