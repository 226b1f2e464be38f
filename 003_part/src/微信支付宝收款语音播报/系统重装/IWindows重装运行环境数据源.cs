/*
 * Reads the system disk detection result, memory size, shrinkable bytes of the system volume,
 * physical sector size and the system volume letter.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface IWindows重装运行环境数据源
    {
        windows.系统重装.系统盘探测结果 探测系统盘();

        long 读取内存字节数();

        long 读取系统卷可收缩字节数();

        int 读取物理扇区字节数();

        string 读取系统卷盘符();
    }
}
