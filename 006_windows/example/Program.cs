using System;
using System.Linq;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// 打开一个重绘标题栏窗口，再打开带数字小键盘的输入框，按命令行给出的数字逐个点小键盘，确认后打印输入的内容。
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        string 要输入 = args.Length > 0 ? args[0] : "123";
        var 主窗口 = new 重绘标题栏窗口类 { Text = "示例", Width = 400, Height = 300 };
        主窗口.Shown += (s, e) =>
        {
            using (var 框 = new windows.输入框("请输入金额"))
            {
                框.启用纯数字输入(8);
                框.Shown += (o, a) =>
                {
                    var 键盘 = 框.Controls.OfType<控件.纯数字键盘>().Single();
                    foreach (char 字 in 要输入)
                        键盘.Controls.OfType<Button>().FirstOrDefault(b => b.Text == 字.ToString())?.PerformClick();
                    框.按钮.PerformClick();
                };
                var 结果 = 框.ShowDialog(主窗口);
                Console.WriteLine("结果: " + 结果 + "，输入: " + 框.编辑框.Text);
            }
            主窗口.Close();
        };
        Application.Run(主窗口);
    }
}
