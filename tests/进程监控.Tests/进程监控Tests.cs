using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class 进程监控Tests
{
    static Process 启动独有进程(out string 名称)
    {
        // The process name comes from the file name, so a random name lets the kill-by-name test
        // end only this process.
        名称 = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        string 文件 = Path.Combine(Path.GetTempPath(), 名称);
        File.Copy("/bin/sleep", 文件, true);
        return Process.Start(文件, "60");
    }

    [Fact]
    public void 监控_未响应的进程等待后被结束()
    {
        using (var 进程 = 启动独有进程(out _))
        {
            var 监控器 = new 进程卡死监控(进程);
            // Mono 的 Process.Responding 总为 false：20 秒后再查一次仍无响应就结束进程。
            Assert.True(进程.WaitForExit(30000));
            监控器.停止监控();
        }
    }

    [Fact]
    public void 结束进程_按名称结束()
    {
        using (var 进程 = 启动独有进程(out string 名称))
        {
            ProcessKiller.ClearProcesses(名称);
            Assert.True(进程.WaitForExit(5000));
        }
    }

    [Fact]
    public void 软件查找_读取卸载项并找到程序()
    {
        string 键名 = "Test" + Guid.NewGuid().ToString("N");
        string 目录 = Path.Combine(Path.GetTempPath(), 键名);
        Directory.CreateDirectory(目录);
        File.WriteAllText(Path.Combine(目录, "unins000.exe"), "");
        File.WriteAllText(Path.Combine(目录, "Tool.exe"), "");
        string 路径 = RegHelper.UninstallKey + "\\" + 键名;
        using (var 键 = Registry.CurrentUser.CreateSubKey(路径))
        {
            键.SetValue("DisplayName", 键名 + "软件");
            键.SetValue("UninstallString", "x");
            键.SetValue("DisplayVersion", "1.0");
            键.SetValue("InstallLocation", 目录);
            键.SetValue("EstimatedSize", 2048);
        }
        try
        {
            var 软件 = RegHelper.FindSoft().Single(x => x.Name == 键名 + "软件");
            // EstimatedSize 2048 is shown as 2048 / 1024 = 2.00, with the M suffix.
            Assert.Equal("2.00M", 软件.EstimatedSize);
            Assert.Equal(Path.Combine(目录, "Tool.exe"), RegHelper.取软件路径(键名));
            // A second program next to the uninstaller makes the choice ambiguous, so no path is
            // returned.
            File.WriteAllText(Path.Combine(目录, "Other.exe"), "");
            Assert.Null(RegHelper.取软件路径(键名));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(路径); Directory.Delete(目录, true); }
    }

    [Fact]
    public void 软件查找_系统组件和缺少版本的不列出()
    {
        string 键名 = "Test" + Guid.NewGuid().ToString("N");
        string 路径 = RegHelper.UninstallKey + "\\" + 键名;
        using (var 键 = Registry.CurrentUser.CreateSubKey(路径 + "\\a"))
        {
            键.SetValue("DisplayName", 键名 + "a"); 键.SetValue("UninstallString", "x"); 键.SetValue("DisplayVersion", "1"); 键.SetValue("SystemComponent", 1);
        }
        using (var 键 = Registry.CurrentUser.CreateSubKey(路径 + "\\b"))
        {
            键.SetValue("DisplayName", 键名 + "b"); 键.SetValue("UninstallString", "x");
        }
        try
        {
            using (var 根 = Registry.CurrentUser.OpenSubKey(路径))
            {
                var 列表 = new System.Collections.Generic.List<SoftModel>();
                // The private overload is called on the test key alone, so only entries a and b
                // are scanned. Entry a is a system component and entry b has no DisplayVersion.
                typeof(RegHelper).GetMethod("FindSoft", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(RegistryKey), typeof(System.Collections.Generic.List<SoftModel>).MakeByRefType(), typeof(RegistryView) }, null)
                    .Invoke(null, new object[] { 根, 列表, RegistryView.Default });
                Assert.Empty(列表);
            }
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(路径); }
    }

    [Fact]
    public void 文本树_拆分添加与按命中率排序()
    {
        var 树 = new 文本统计和预测.文本树("x");
        树.拆分添加("ab");
        树.添加("b");
        树.添加("b");
        var 后续 = 树.获取后续列表();
        // "b" was added twice and ranks first; "ab" and "a" come from splitting "ab".
        Assert.Equal(new[] { "b", "ab", "a" }, 后续.Select(x => x.树.词).ToArray());
        Assert.Equal(2, 后续[0].命中率);
        Assert.Equal(1, 后续[1].命中率);
        Assert.Equal(new[] { "b" }, 后续.Single(x => x.树.词 == "a").树.获取后续列表().Select(x => x.树.词).ToArray());
    }

    [Fact]
    public void 预测迭代器_给出剩余文本可开头的根后续()
    {
        // The root tree is static and shared, so a unique prefix keeps other entries out of the
        // expected result.
        string 前 = Guid.NewGuid().ToString("N");
        文本统计和预测.文本树.根.添加(前);
        文本统计和预测.文本树.根.添加(前 + "z");
        文本统计和预测.文本树.根.添加(前 + "z");
        Type 类型 = typeof(文本统计和预测).GetNestedType("预测列表迭代器", BindingFlags.NonPublic);
        var 预测 = ((IEnumerable)Activator.CreateInstance(类型, new object[] { 前 + "zq" })).Cast<string>().ToArray();
        Assert.Equal(new[] { 前 + "z", 前 }, 预测);
        // With null text, every root entry is listed.
        var 全部 = ((IEnumerable)Activator.CreateInstance(类型, new object[] { null })).Cast<string>().ToArray();
        Assert.Contains(前, 全部);
    }
}
