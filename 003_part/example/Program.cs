using System;
using System.Globalization;
using windows.系统重装;

static class Program
{
    /// <summary>
    /// 按命令行给出的磁盘和文件大小规划 GPT 布局并打印。
    /// 用法：系统重装模块.Example.exe 磁盘字节数 可收缩字节数 镜像字节数 WinPE字节数 首次启动字节数 [物理扇区字节数]
    /// </summary>
    static void Main(string[] args)
    {
        // Arguments use the invariant culture. Fewer than five arguments throw
        // IndexOutOfRangeException.
        long 数(int i) => long.Parse(args[i], CultureInfo.InvariantCulture);
        var 规划 = 重装分区规划器.规划(new 重装分区规划输入
        {
            磁盘字节数 = 数(0), 可收缩字节数 = 数(1), 镜像文件字节数 = 数(2), WinPe文件字节数 = 数(3), 首次启动文件字节数 = 数(4),
            最小磁盘字节数 = 1, 物理扇区字节数 = args.Length > 5 ? int.Parse(args[5], CultureInfo.InvariantCulture) : 512
        });
        Console.WriteLine("对齐: " + 规划.对齐字节数 + "，暂存需收缩: " + 规划.暂存所需收缩字节数);
        Console.WriteLine("正式 EFI: " + 规划.正式Efi);
        Console.WriteLine("MSR: " + 规划.Msr);
        Console.WriteLine("中间 Windows: " + 规划.中间Windows);
        Console.WriteLine("镜像暂存区: " + 规划.镜像暂存区);
        Console.WriteLine("启动暂存区: " + 规划.启动暂存区);
        Console.WriteLine("最终 Windows: " + 规划.最终Windows);
        Console.WriteLine("恢复: " + 规划.Recovery);
    }
}
