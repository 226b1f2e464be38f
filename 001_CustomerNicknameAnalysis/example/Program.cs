using System;
using CustomerNicknameAnalysis;

static class Program
{
    static void Main(string[] args)
    {
        foreach (var 昵称 in args)
        {
            var 结果 = 顾客称呼分析器.分析(昵称);
            // Each command-line argument is analysed as one nickname; with no arguments nothing is
            // printed.
            Console.WriteLine("{0} -> 全屏显示[{1}] 播报[{2}] 显示[{3}] 姓名已过滤={4}", 昵称, 顾客称呼分析器.获取全屏显示昵称(昵称), 结果.可播报昵称, 结果.可显示昵称, 结果.姓名已过滤);
        }
    }
}
