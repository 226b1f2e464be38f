using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using windows;
using windows.微信清理;
using Xunit;
using static 磁盘清理Tests;

public class 微信清理Tests
{
    /// <summary>按进程号重新取得测试自己启动的子进程；进程结束后不再列出。</summary>
    sealed class 子进程访问器 : I微信4进程访问器
    {
        readonly int[] 进程号;
        public 子进程访问器(params int[] 进程号) { this.进程号 = 进程号; }
        public IReadOnlyList<I微信4进程> 获取运行中微信进程()
        {
            var 列表 = new List<I微信4进程>();
            foreach (var 号 in 进程号)
            {
                try { var 进程 = Process.GetProcessById(号); if (!进程.HasExited) 列表.Add(new 系统微信4进程(进程)); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            return 列表;
        }
    }

    /// <summary>忽略关闭请求（SIGTERM）的子进程，名为 sleep。</summary>
    static Process 顽固进程()
    {
        var 进程 = Process.Start(new ProcessStartInfo("sh", "-c \"trap '' TERM; exec sleep 30\"") { UseShellExecute = false });
        System.Threading.Thread.Sleep(300);
        return 进程;
    }

    static 微信4进程协调器 无微信() => new 微信4进程协调器(new 子进程访问器(), TimeSpan.FromSeconds(1));

    static (微信4目录环境 环境, string 数据根) 微信目录(string 根)
    {
        var 环境 = new 微信4目录环境 { 本地应用数据目录 = Path.Combine(根, "Local"), 漫游应用数据目录 = Path.Combine(根, "Roaming") };
        return (环境, Path.Combine(根, "Local", "Tencent", "xwechat_files"));
    }

    [Fact]
    public void 服务_扫描并清理微信数据_只删除规则允许的文件()
    {
        var (环境, 数据根) = 微信目录(新目录());
        var 账号 = Path.Combine(数据根, "wxid_a");
        Directory.CreateDirectory(Path.Combine(账号, "msg"));
        写文件(Path.Combine(账号, "cache", "c.dat"), 100, TimeSpan.FromDays(3));
        写文件(Path.Combine(账号, "FileStorage", "Image", "i.jpg"), 200, TimeSpan.FromDays(3));
        var 登录 = 写文件(Path.Combine(账号, "login", "key"), 50, TimeSpan.FromDays(3));
        写文件(Path.Combine(数据根, "all_users", "log", "l.log"), 30, TimeSpan.FromDays(3));
        using var 服务 = new 磁盘清理服务(new 测试后端(), new 微信4清理服务(环境, 无微信()), TimeSpan.FromMinutes(2));
        微信4扫描结果 扫描事件 = null;
        服务.微信扫描完成 += 结果 => 扫描事件 = 结果;

        var 轻度 = 服务.扫描微信(微信4清理级别.轻度);
        Assert.Same(轻度, 扫描事件);
        Assert.Equal(130, 轻度.预计释放字节数);
        Assert.Equal(380, 轻度.清理前占用字节数);

        var 完成 = new TaskCompletionSource<(微信清理任务, 微信4清理结果)>();
        int 进度次数 = 0;
        服务.微信清理进度更新 += _ => 进度次数++;
        服务.微信任务完成 += (任务, 结果) => 完成.TrySetResult((任务, 结果));
        var 重度 = 服务.创建微信清理任务(微信4清理请求.重度请求());
        Assert.True(服务.尝试开始微信清理(重度));
        Assert.True(完成.Task.Wait(20000));
        var (完成任务, 清理结果) = 完成.Task.Result;
        Assert.Same(重度, 完成任务);
        Assert.Equal(微信4清理停止原因.已完成, 清理结果.停止原因);
        Assert.Equal(3, 清理结果.已删除文件数);
        Assert.Equal(330, 清理结果.已删除逻辑字节数);
        Assert.Equal(50, 清理结果.清理后占用字节数);
        Assert.True(File.Exists(登录));
        Assert.True(进度次数 >= 3);
    }

    [Fact]
    public void 服务_请求停止后以用户停止结束且不删除()
    {
        var (环境, 数据根) = 微信目录(新目录());
        Directory.CreateDirectory(Path.Combine(数据根, "wxid_a", "msg"));
        var 缓存 = 写文件(Path.Combine(数据根, "wxid_a", "cache", "c.dat"), 100, TimeSpan.FromDays(3));
        using var 服务 = new 磁盘清理服务(new 测试后端(), new 微信4清理服务(环境, 无微信()), TimeSpan.FromMinutes(2));
        var 完成 = new TaskCompletionSource<微信4清理结果>();
        服务.微信清理完成 += 结果 => 完成.TrySetResult(结果);
        var 任务 = 服务.创建微信清理任务(微信4清理请求.轻度请求());
        Assert.True(服务.尝试开始微信清理(任务));
        服务.请求停止微信清理(任务);
        Assert.True(完成.Task.Wait(20000));
        Assert.Equal(微信4清理停止原因.用户停止, 完成.Task.Result.停止原因);
        Assert.True(File.Exists(缓存));
    }

    [Fact]
    public void 服务_微信未退出时不删除()
    {
        var (环境, 数据根) = 微信目录(新目录());
        Directory.CreateDirectory(Path.Combine(数据根, "wxid_a", "msg"));
        var 缓存 = 写文件(Path.Combine(数据根, "wxid_a", "cache", "c.dat"), 100, TimeSpan.FromDays(3));
        using var 进程 = 顽固进程();
        try
        {
            var 清理 = new 微信4清理服务(环境, new 微信4进程协调器(new 子进程访问器(进程.Id), TimeSpan.FromMilliseconds(200)));
            var 完成 = new TaskCompletionSource<微信4清理结果>();
            清理.清理完成 += 结果 => 完成.TrySetResult(结果);
            Assert.True(清理.尝试开始(微信4清理请求.轻度请求()));
            Assert.False(清理.尝试开始(微信4清理请求.轻度请求()));
            Assert.True(完成.Task.Wait(20000));
            Assert.Equal(微信4清理停止原因.微信未退出, 完成.Task.Result.停止原因);
            Assert.Contains("sleep", 完成.Task.Result.错误);
            Assert.True(File.Exists(缓存));
        }
        finally { 进程.Kill(); 进程.WaitForExit(); }
    }

    [Fact]
    public void 扫描器_三个级别的规则和年龄门槛()
    {
        var (_, 数据根) = 微信目录(新目录());
        var 账号 = Path.Combine(数据根, "wxid_a");
        写文件(Path.Combine(账号, "cache", "旧"), 10, TimeSpan.FromDays(2));
        写文件(Path.Combine(账号, "cache", "新"), 10, TimeSpan.FromMinutes(30));
        写文件(Path.Combine(账号, "FileStorage", "Image", "图"), 10, TimeSpan.FromMinutes(1));
        写文件(Path.Combine(账号, "config", "cache", "配置"), 10, TimeSpan.FromDays(2));
        写文件(Path.Combine(账号, "key_info.db"), 10, TimeSpan.FromDays(2));
        写文件(Path.Combine(数据根, "all_users", "login", "登录"), 10, TimeSpan.FromDays(2));
        var 账号列表 = new[] { new 微信4账号目录 { 数据根目录 = 数据根, 账号根目录 = 账号, 账号标识 = "wxid_a" } };
        var 扫描器 = new 微信4扫描器();
        string[] 名称(微信4扫描结果 结果) => 结果.候选.Select(x => Path.GetFileName(x.路径)).OrderBy(x => x).ToArray();

        Assert.Equal(new[] { "旧" }, 名称(扫描器.扫描(账号列表, 微信4清理级别.轻度, () => false)));
        var 重度 = 扫描器.扫描(账号列表, 微信4清理级别.重度, () => false);
        Assert.Equal(new[] { "图", "旧" }, 名称(重度));
        Assert.Equal(10, 重度.分类字节数[微信4清理类别.媒体缓存]);
        Assert.Equal(30, 重度.保留字节数);
        var 整根 = new[] { new 微信4账号目录 { 数据根目录 = 数据根, 账号根目录 = 数据根, 是共享目录 = true } };
        Assert.Equal(new[] { "图", "新", "旧" }, 名称(扫描器.扫描(整根, 微信4清理级别.仅保留登录, () => false)));
        Assert.Empty(扫描器.扫描(账号列表, 微信4清理级别.重度, () => true).候选);
    }

    [Fact]
    public void 目录发现_账号需有标记目录_安装目录内的不算()
    {
        var 根 = 新目录();
        var (环境, 数据根) = 微信目录(根);
        Directory.CreateDirectory(Path.Combine(数据根, "wxid_a", "msg"));
        Directory.CreateDirectory(Path.Combine(数据根, "wxid_b", "db_storage"));
        Directory.CreateDirectory(Path.Combine(数据根, "其他", "x"));
        Directory.CreateDirectory(Path.Combine(数据根, "all_users"));
        Assert.Equal(new[] { 数据根 }, 微信4目录发现器.发现数据根目录(环境));
        var 账号 = 微信4目录发现器.发现账号目录(new[] { 数据根, 数据根 + "/" }, new[] { Path.Combine(数据根, "wxid_b") });
        Assert.Equal(new[] { "all_users", "wxid_a" }, 账号.Select(x => x.账号标识).OrderBy(x => x, StringComparer.Ordinal));
        Assert.True(账号.Single(x => x.账号标识 == "all_users").是共享目录);
    }

    static byte[] 长度编码(int 值)
    {
        var 字节 = new List<byte>();
        do { var b = (byte)(值 & 0x7f); 值 >>= 7; 字节.Add(值 == 0 ? b : (byte)(b | 0x80)); } while (值 != 0);
        return 字节.ToArray();
    }

    static byte[] 记录(string 键, byte[] 值)
    {
        var 键字节 = Encoding.UTF8.GetBytes(键);
        return 长度编码(键字节.Length).Concat(键字节).Concat(长度编码(值.Length)).Concat(值).ToArray();
    }

    /// <summary>按读取器的格式生成全局配置：4 字节前缀后的密文和 4096 字节的校验元数据。</summary>
    static (byte[] 数据, byte[] 元数据) 全局配置(string 最近账号)
    {
        var 账号字节 = Encoding.UTF8.GetBytes(最近账号);
        var 明文 = new byte[] { 0 }.Concat(记录("other", new byte[] { 1, 2 }))
            .Concat(记录("mmkv_key_latest_login_username", 长度编码(账号字节.Length).Concat(账号字节).ToArray())).ToArray();
        var 向量 = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();
        var 元数据 = new byte[4096];
        Buffer.BlockCopy(向量, 0, 元数据, 12, 16);
        var 密文 = new byte[明文.Length];
        var 寄存器 = (byte[])向量.Clone();
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = Encoding.ASCII.GetBytes("xwechat_crypt_ke");
            using var 加密 = aes.CreateEncryptor();
            var 块 = new byte[16];
            for (int i = 0; i < 明文.Length; i += 16)
            {
                加密.TransformBlock(寄存器, 0, 16, 块, 0);
                int 长度 = Math.Min(16, 明文.Length - i);
                for (int j = 0; j < 长度; j++) 密文[i + j] = (byte)(明文[i + j] ^ 块[j]);
                if (长度 == 16) Buffer.BlockCopy(密文, i, 寄存器, 0, 16);
            }
        }
        uint 校验 = 0xffffffff;
        foreach (var b in 密文) { 校验 ^= b; for (int j = 0; j < 8; j++) 校验 = (校验 >> 1) ^ ((校验 & 1) == 0 ? 0U : 0xedb88320U); }
        BitConverter.GetBytes(~校验).CopyTo(元数据, 0);
        BitConverter.GetBytes(4u).CopyTo(元数据, 4);
        BitConverter.GetBytes((uint)密文.Length).CopyTo(元数据, 28);
        var 数据 = new byte[4096];
        密文.CopyTo(数据, 4);
        return (数据, 元数据);
    }

    [Fact]
    public void 最近登录读取_解密得到账号_校验不符时拒绝()
    {
        var (数据, 元数据) = 全局配置("wxid_abc");
        Assert.Equal("wxid_abc", 微信最近登录读取器.解析(数据, 元数据));
        数据[10] ^= 1;
        Assert.Throws<InvalidDataException>(() => 微信最近登录读取器.解析(数据, 元数据));
        var (坏账号, 坏元数据) = 全局配置("含 空格");
        Assert.Throws<InvalidDataException>(() => 微信最近登录读取器.解析(坏账号, 坏元数据));
    }

    [Fact]
    public void 活跃账号保护_保护运行中和最近登录账号_无法确认时保护整个数据根()
    {
        var (_, 数据根) = 微信目录(新目录());
        foreach (var 名称 in new[] { "wxid_a", "wxid_b_1a2b", "wxid_c" }) Directory.CreateDirectory(Path.Combine(数据根, 名称));
        var 保护 = 微信活跃账号保护.发现保护目录(new[] { 数据根 }, () => new[] { "wxid_a" }, _ => "wxid_b");
        Assert.Equal(new[] { "all_users", "wxid_a", "wxid_b_1a2b" }, 保护.Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(new[] { 数据根 }, 微信活跃账号保护.发现保护目录(new[] { 数据根 }, () => new[] { "wxid a" }, _ => "wxid_b"));
        Assert.Equal(new[] { 数据根 }, 微信活跃账号保护.发现保护目录(new[] { 数据根 }, () => new string[0], _ => throw new IOException()));
        Assert.Equal(new[] { 数据根 }, 微信活跃账号保护.发现保护目录(new[] { 数据根 }, () => new[] { "wxid_x" }, _ => "wxid_b"));
    }

    [Fact]
    public void 进程协调器_不退出的进程要求手动退出_结束后确认已退出()
    {
        var 进程 = 顽固进程();
        var 协调器 = new 微信4进程协调器(new 子进程访问器(进程.Id), TimeSpan.FromMilliseconds(300));
        var 结果 = 协调器.尝试正常退出();
        Assert.Equal(微信4进程退出状态.需要手动退出, 结果.状态);
        Assert.EndsWith("sleep", Assert.Single(结果.仍在运行进程));
        进程.Kill();
        进程.WaitForExit();
        Assert.Equal(微信4进程退出状态.已退出, 协调器.尝试正常退出().状态);
    }

    [Fact]
    public void 出厂清理_清空全部数据根且不跟随链接_微信运行时不删除()
    {
        var 根 = 新目录();
        var 环境 = new 微信4目录环境 { 我的文档目录 = Path.Combine(根, "Documents"), 本地应用数据目录 = Path.Combine(根, "Local"), 漫游应用数据目录 = Path.Combine(根, "Roaming") };
        var 新版 = Path.Combine(根, "Documents", "xwechat_files");
        写文件(Path.Combine(新版, "wxid_a", "msg", "m.db"), 10);
        var 漫游 = 写文件(Path.Combine(根, "Roaming", "Tencent", "WeChat", "x.ini"), 10);
        var 外部 = 写文件(Path.Combine(根, "外部", "保留.txt"), 10);
        链接(Path.GetDirectoryName(外部), Path.Combine(新版, "链接"));

        using (var 进程 = 顽固进程())
        {
            var 运行中 = new 出厂微信数据清理服务(new 微信4进程协调器(new 子进程访问器(进程.Id), TimeSpan.FromMilliseconds(200)), 环境);
            Assert.False(运行中.尝试执行(out var 错误));
            Assert.StartsWith("微信仍在运行：", 错误);
            Assert.EndsWith("sleep", 错误);
            Assert.True(File.Exists(漫游));
            进程.Kill();
            进程.WaitForExit();
        }

        Assert.True(new 出厂微信数据清理服务(无微信(), 环境).尝试执行(out var 无错误), 无错误);
        Assert.Empty(Directory.GetFileSystemEntries(新版));
        Assert.False(File.Exists(漫游));
        Assert.True(File.Exists(外部));
    }
}
