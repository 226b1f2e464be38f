using System;
using System.Linq;
using SQLite;
using 数据库;

public class 收款记录
{
    [PrimaryKey, AutoIncrement]
    public int 编号 { get; set; }
    public string 顾客 { get; set; }
    public double 金额 { get; set; }
}

static class Program
{
    /// <summary>
    /// 在命令行给出的文件夹里打开数据库，经默认和数据记录s各添加并读回几个对象，打印出来。
    /// </summary>
    static void Main(string[] args)
    {
        // Without an argument, the database folder is 数据库示例 under the temp directory.
        string 文件夹 = args.Length > 0 ? args[0] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "数据库示例");
        // GetFullPath resolves a relative argument against the current directory before it is
        // stored.
        默认.工作文件夹 = System.IO.Path.GetFullPath(文件夹);
        默认.设置工作文件夹(默认.工作文件夹);
        默认.打开数据库();
        默认.CreateTables<收款记录>();
        默认.Add(new 收款记录 { 顾客 = "张三", 金额 = 12.5 });
        默认.Add(new 收款记录 { 顾客 = "李四", 金额 = 30 });
        foreach (var 记录 in 默认.ToListAll<收款记录>())
            Console.WriteLine("默认: {0} {1} {2}", 记录.编号, 记录.顾客, 记录.金额);
        new 数据记录s.PutWork(new[] { new 收款记录 { 顾客 = "王五", 金额 = 8 } });
        foreach (var 记录 in 数据记录s.Def.GetAllObjList<收款记录>())
            Console.WriteLine("数据记录s: {0} {1} {2}", 记录.编号, 记录.顾客, 记录.金额);
        默认.结束();
        默认.Close();
    }
}
