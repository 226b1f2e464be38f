/*
 * Same five reads as IWindows重装运行环境数据源: system disk, memory, shrinkable bytes, sector size and
 * system volume letter.
 */
namespace 微信支付宝收款语音播报.系统重装
{
    public interface I重装运行环境
    {
        windows.系统重装.系统盘探测结果 探测系统盘();

        long 读取内存字节数();

        long 读取系统卷可收缩字节数();

        int 读取物理扇区字节数();

        string 读取系统卷盘符();
    }
}
