using System;
using 设备身份;

static class Program
{
    static void Main()
    {
        var 结果 = 设备身份服务.获取();
        Console.WriteLine("设备ID: " + 结果.设备ID);
        Console.WriteLine("规范化MAC: " + 结果.规范化MAC);
        foreach (var 候选 in 结果.合格候选)
            Console.WriteLine("候选: {0} {1} {2} {3}", 候选.名称, 候选.规范化MAC, 候选.PNP设备ID, 候选.设备ID);
        // Query errors are printed only when the text is non-empty.
        if (结果.查询异常.Length > 0) Console.WriteLine("查询异常: " + 结果.查询异常);
    }
}
