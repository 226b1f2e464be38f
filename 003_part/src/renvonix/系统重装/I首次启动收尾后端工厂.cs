/*
 * Builds an I首次启动收尾后端 from a 首次启动生产配置 value.
 */
namespace renvonix.系统重装
{
    public interface I首次启动收尾后端工厂
    {
        I首次启动收尾后端 创建(
            首次启动生产配置 配置);
    }
}
