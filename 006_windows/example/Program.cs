using System;
using System.Linq;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// “磁盘”：打印系统盘空间和磁盘清理服务的只读回答；“微信 目录”：对该微信数据目录做各级别的模拟扫描。
    /// 其他参数：打开一个重绘标题栏窗口，再打开带数字小键盘的输入框，按命令行给出的数字逐个点小键盘，确认后打印输入的内容。
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // A lone "微信" with no directory skips both branches and is typed as text. Characters
        // without a matching key button are skipped.
        if (args.Length > 0 && args[0] == "磁盘") { 磁盘示例(); return; }
        if (args.Length > 1 && args[0] == "微信") { 微信示例(args[1]); return; }
        string 要输入 = args.Length > 0 ? args[0] : "123";
        // The host program sets the theme font before it opens windows; the caption buttons size themselves from it.
        renvonix.主题.字体 = new System.Drawing.Font("Microsoft YaHei UI", 10.5f);
        var 主窗口 = new 重绘标题栏窗口类 { Text = "示例", Width = 400, Height = 300 };
        主窗口.Shown += (s, e) =>
        {
            using (var 框 = new windows.输入框("请输入金额"))
            {
                框.启用纯数字输入(8);
                // Keys are clicked inside Shown, once the dialog and its keypad exist.
                框.Shown += (o, a) =>
                {
                    // Single throws unless the dialog holds exactly one keypad.
                    var 键盘 = 框.Controls.OfType<控件.纯数字键盘>().Single();
                    foreach (char 字 in 要输入)
                        键盘.Controls.OfType<Button>().FirstOrDefault(b => b.Text == 字.ToString())?.PerformClick();
                    框.按钮.PerformClick();
                };
                var 结果 = 框.ShowDialog(主窗口);
                Console.WriteLine("结果: " + 结果 + "，输入: " + 框.编辑框.Text);
            }
            // Closing the main window after the dialog returns ends Application.Run.
            主窗口.Close();
        };
        Application.Run(主窗口);
    }

    static void 磁盘示例()
    {
        var 服务 = windows.磁盘清理服务.默认实例;
        var 空间 = 服务.读取系统盘空间();
        Console.WriteLine($"系统盘 {空间.根目录}：可用 {空间.可用字节} / 总共 {空间.总字节} 字节");
        Console.WriteLine("手动清理可删除的安装包：" + 服务.预览手动安装包().Count + " 个");
        foreach (var 包 in 服务.预览手动安装包()) Console.WriteLine("  " + 包.名称 + "  " + 包.路径);
        Console.WriteLine(服务.读取专项反馈().状态文本);
    }

    static void 微信示例(string 数据目录)
    {
        var 账号 = windows.微信清理.微信4目录发现器.发现账号目录(new[] { 数据目录 }, Array.Empty<string>());
        foreach (var 级别 in new[] { windows.微信清理.微信4清理级别.轻度, windows.微信清理.微信4清理级别.重度 })
        {
            var 结果 = new windows.微信清理.微信4扫描器().扫描(账号, 级别, () => false);
            Console.WriteLine($"{级别}：{结果.账号.Count} 个账号目录，占用 {结果.清理前占用字节数} 字节，可释放 {结果.预计释放字节数} 字节（{结果.候选.Count} 个文件）");
        }
    }
}
