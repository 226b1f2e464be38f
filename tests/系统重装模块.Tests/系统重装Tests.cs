using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using renvonix.系统重装;
using windows.系统重装;
using 微信支付宝收款语音播报.系统重装;
using 系统重装模块;
using Xunit;

public sealed class 系统重装Tests : IDisposable
{
    readonly string 目录 = Path.Combine(Path.GetTempPath(), "reinstall-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Fixed clock; the manifest expires two hours after it, so expiry checks never depend on wall
    /// time.
    /// </summary>
    static readonly DateTime 现在 = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
    const long GiB = 1L << 30;
    /// <summary>
    /// 地址(i) indexes the keys in the listed order: 0 is the ISO, 1 is WinPE, 2 is the bootstrap.
    /// </summary>
    static readonly Dictionary<string, byte[]> 内容 = new Dictionary<string, byte[]>
    {
        ["https://software.download.prss.microsoft.com/win.iso"] = Encoding.ASCII.GetBytes("iso-content"),
        ["https://files.example/winre.wim"] = Encoding.ASCII.GetBytes("winre"),
        ["https://files.example/bootstrap.exe"] = Encoding.ASCII.GetBytes("bootstrap"),
    };

    public 系统重装Tests() { Directory.CreateDirectory(目录); }
    public void Dispose() { try { Directory.Delete(目录, true); } catch { } }

    static string 哈希(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    static string 地址(int i) => 内容.Keys.ElementAt(i);

    /// <summary>
    /// Sizes and hashes come from 内容, so the fake downloads pass verification. Machine code, disk
    /// id, serial, size and partition style mirror 能力().
    /// </summary>
    static JObject 清单()
    {
        return JObject.FromObject(new Dictionary<string, object>
        {
            ["schemaVersion"] = 1, ["jobId"] = "job-1", ["machineCode"] = 42, ["expiresUtc"] = 现在.AddHours(2).ToString("O"),
            ["targetDisk"] = new { diskUniqueId = "DISK-1", diskSerialNumber = "SN1", diskBytes = 256 * GiB, partitionStyle = "GPT" },
            ["os"] = new { name = "Windows 11 专业版", architecture = "x64", imageIndex = 1, isoUri = 地址(0), isoBytes = 内容[地址(0)].Length, isoSha256 = 哈希(内容[地址(0)]) },
            ["winpe"] = new { uri = 地址(1), bytes = 内容[地址(1)].Length, sha256 = 哈希(内容[地址(1)]), build = "22621" },
            ["requirements"] = new { minDiskBytes = 64 * GiB, minMemoryBytes = GiB, stagingOverheadBytes = 0, uefiOnly = true },
            ["bootPolicy"] = new { uefiCertificateAuthority = "2011", useBootEx = false },
            ["drivers"] = new object[0],
            ["postInstall"] = new { bootstrapUri = 地址(2), bootstrapBytes = 内容[地址(2)].Length, bootstrapSha256 = 哈希(内容[地址(2)]), completionToken = "完成令牌" },
        });
    }

    static 重装客户端能力 能力() => new 重装客户端能力 { 架构 = "x64", 系统盘字节数 = 256 * GiB, 系统盘唯一Id = "DISK-1", 系统盘序列号 = "SN1", 系统盘分区样式 = "GPT", 内存字节数 = 8 * GiB, 是Uefi = true };

    sealed class 假通道 : I服务器重装任务通道
    {
        public string Json; public RSA 私钥;
        /// <summary>
        /// Signs whatever Json it serves with the same key, so every package carries a valid
        /// signature and only content checks can reject it.
        /// </summary>
        public 服务器重装任务包 获取任务(string 账号, long 机器码, 重装客户端能力 能力) =>
            new 服务器重装任务包 { 任务编号 = "job-1", 清单Json = Json, 清单签名Base64 = Convert.ToBase64String(私钥.SignData(Encoding.UTF8.GetBytes(Json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        public void 上报状态(string 账号, long 机器码, string 任务编号, string 阶段, string 结果摘要) { }
        public bool 消费完成令牌(string 账号, long 机器码, string 任务编号, string 完成令牌) => true;
    }

    static 服务器重装任务源 任务源(string json, out RSA 私钥)
    {
        私钥 = RSA.Create(2048);
        // The verifier gets the same RSA object that signs, so the key pair always matches.
        return new 服务器重装任务源(new 假通道 { Json = json, 私钥 = 私钥 }, new 重装任务签名验证器(私钥), () => 现在);
    }

    [Fact]
    public void 任务源_验签解析并拒绝篡改重复字段与他机任务()
    {
        var 任务 = 任务源(清单().ToString(), out var 私钥).获取已验证任务("账号", 42, 能力());
        Assert.Equal("Windows 11 专业版", 任务.清单.系统名称);
        var 签名 = Convert.ToBase64String(私钥.SignData(Encoding.UTF8.GetBytes(清单().ToString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var 验证器 = new 重装任务签名验证器(私钥);
        // Changing one word after signing must fail signature verification.
        Assert.Throws<InvalidDataException>(() => 验证器.验证并解析("job-1", 清单().ToString().Replace("专业版", "家庭版"), 签名, 现在));
        // The duplicate key is injected before the fake channel signs, so the rejection has to
        // come from parsing and not from the signature.
        var 重复 = 清单().ToString(Newtonsoft.Json.Formatting.None).Replace("\"jobId\":\"job-1\"", "\"jobId\":\"job-1\",\"jobId\":\"job-1\"");
        Assert.Contains("重复字段", Assert.Throws<InvalidDataException>(() => 任务源(重复, out _).获取("账号", 42, 能力())).Message);
        // Machine code 43 against a manifest issued for 42.
        Assert.Contains("机器码", Assert.Throws<InvalidDataException>(() => 任务源(清单().ToString(), out _).获取("账号", 43, 能力())).Message);
        // Only the disk serial differs, and the task must still be refused.
        var 他盘 = 能力(); 他盘.系统盘序列号 = "SN2";
        Assert.Throws<InvalidDataException>(() => 任务源(清单().ToString(), out _).获取("账号", 42, 他盘));
    }

    [Fact]
    public void 分区规划_对齐布局与空间不足()
    {
        // A 256 GiB disk with 20 GiB shrinkable, holding a 5 GiB + 1 byte image, 500 MiB of WinPE
        // and 50 MiB of first-boot files on 4096-byte sectors.
        var 输入 = new 重装分区规划输入 { 磁盘字节数 = 256 * GiB, 可收缩字节数 = 20 * GiB, 镜像文件字节数 = 5 * GiB + 1, WinPe文件字节数 = 500L << 20, 首次启动文件字节数 = 50L << 20, 最小磁盘字节数 = 64 * GiB, 物理扇区字节数 = 4096 };
        var 规划 = 重装分区规划器.规划(输入);
        Assert.Equal(1L << 20, 规划.对齐字节数);
        // One byte over 5 GiB already costs a sixth GiB of image staging.
        Assert.Equal(6 * GiB, 规划.镜像暂存区.长度字节);
        Assert.Equal(规划.镜像暂存区.结束字节, 规划.启动暂存区.起始字节);
        // Boot staging ends 1 MiB before the end of the disk, leaving the last alignment unit
        // unused.
        Assert.Equal(256 * GiB - (1L << 20), 规划.启动暂存区.结束字节);
        Assert.Equal(规划.Msr.结束字节, 规划.最终Windows.起始字节);
        Assert.Equal(规划.Recovery.起始字节, 规划.最终Windows.结束字节);
        // 6 GiB of shrinkable space cannot hold 6 GiB of image staging plus the boot staging.
        输入.可收缩字节数 = 6 * GiB;
        Assert.Throws<InvalidOperationException>(() => 重装分区规划器.规划(输入));
        // Space is still too small here, yet ArgumentException is expected, so the sector size is
        // checked before the space.
        输入.物理扇区字节数 = 1000;
        Assert.Throws<ArgumentException>(() => 重装分区规划器.规划(输入));
    }

    [Fact]
    public void 固定脚本_内嵌全部命令类型且验证器只认内嵌版本()
    {
        var 脚本 = 重装命令脚本部署器.读取嵌入脚本();
        // The script must start with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, 脚本.Take(3));
        string 文本 = Encoding.UTF8.GetString(脚本);
        Assert.Contains("Join-Path (Split-Path -Parent $CommandFile)", 文本);
        // Every command type name must appear quoted in the script, so a new enum member needs a
        // matching script branch.
        foreach (var 类型 in Enum.GetNames(typeof(重装命令类型))) Assert.Contains("'" + 类型 + "'", 文本);
        Assert.Contains("allowMissingTarget", 文本);
        new 嵌入资源重装固定脚本验证器().验证(new MemoryStream(脚本));
        // Flipping one bit near the end must be rejected, because the verifier accepts only the
        // embedded bytes.
        脚本[脚本.Length - 2] ^= 1;
        Assert.Throws<InvalidDataException>(() => new 嵌入资源重装固定脚本验证器().验证(new MemoryStream(脚本)));
        Assert.Equal("\"a b\"", 重装外部进程运行器.加引号("a b"));
        // A trailing backslash is doubled so it cannot escape the closing quote: c:\x\ becomes
        // "c:\x\\".
        Assert.Equal("\"c:\\x\\\\\"", 重装外部进程运行器.加引号("c:\\x\\"));
        // Inner quotes are escaped with backslashes: say "hi" becomes "say \"hi\"".
        Assert.Equal("\"say \\\"hi\\\"\"", 重装外部进程运行器.加引号("say \"hi\""));
    }

    [Fact]
    public void 外部进程运行器_捕获输出与超时()
    {
        // Uses /bin/sh, so this needs a Unix shell. Exit code 3 and the two streams must come back
        // separately.
        var 结果 = new 重装外部进程运行器().运行("/bin/sh", new[] { "-c", "echo 输出; echo 错误 >&2; exit 3" }, TimeSpan.FromSeconds(10));
        Assert.Equal(3, 结果.退出码);
        Assert.Equal("输出", 结果.标准输出.Trim());
        Assert.Equal("错误", 结果.标准错误.Trim());
        // A 10 s sleep with a 200 ms limit must end in TimeoutException.
        Assert.Throws<TimeoutException>(() => new 重装外部进程运行器().运行("/bin/sleep", new[] { "10" }, TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public void 上下文_默认禁用写盘并优先使用调用方工厂()
    {
        var 上下文 = new 系统重装模块上下文 { 账号 = "a", 机器码 = 1 };
        var 禁用 = 上下文.创建协调器();
        Assert.IsType<禁用重装系统协调器>(禁用);
        Assert.Throws<InvalidOperationException>(() => 禁用.准备Async(上下文.创建请求(), CancellationToken.None, null).GetAwaiter().GetResult());
        上下文.启用写盘执行 = true;
        // Turning on disk writes alone still gives the disabled coordinator; only a caller's
        // factory replaces it.
        Assert.IsType<禁用重装系统协调器>(上下文.创建协调器());
        var 自定义 = new 禁用重装系统协调器("x");
        上下文.协调器工厂 = () => 自定义;
        Assert.Same(自定义, 上下文.创建协调器());
        Assert.EndsWith(Path.Combine("renvonix", "系统重装"), 上下文.创建请求().下载目录);
    }

    sealed class 假环境 : I重装运行环境
    {
        public 系统盘探测结果 探测系统盘() => new 系统盘探测结果 { 磁盘号 = 0, 字节数 = 256 * GiB, 唯一Id = "DISK-1", 规范化序列号 = "SN1", 分区样式 = "GPT" };
        public long 读取内存字节数() => 8 * GiB;
        /// <summary>
        /// 40 GiB is shrinkable, more than the 20 GiB the planner test already accepts.
        /// </summary>
        public long 读取系统卷可收缩字节数() => 40 * GiB;
        public int 读取物理扇区字节数() => 512;
        public string 读取系统卷盘符() => "C:";
    }

    sealed class 假下载 : I重装文件获取器
    {
        public Task 下载Async(重装下载请求 请求, CancellationToken 取消令牌, IProgress<重装下载进度> 进度)
        {
            // Writes the real bytes for the URL, so size and digest checks run on actual content.
            File.WriteAllBytes(请求.目标路径, 内容[请求.地址.ToString()]);
            return Task.CompletedTask;
        }
    }

    sealed class 假目录 : I重装任务目录准备器
    {
        public string 创建并保护(string 下载根目录, string 任务目录名) => Directory.CreateDirectory(Path.Combine(下载根目录, 任务目录名)).FullName;
    }

    /// <summary>
    /// The gate serves as its own lease and records every stage name, including 清除.
    /// </summary>
    sealed class 假门禁 : I重装事务门禁, I重装事务租约
    {
        public readonly List<string> 阶段 = new List<string>();
        public I重装事务租约 开始(重装事务登记 登记) => this;
        public bool 恢复未完成事务(重装事务登记 本次登记, Action<重装事务登记> 回滚) => true;
        public void 记录阶段(string 阶段) { this.阶段.Add(阶段); }
        public void 清除() { 阶段.Add("清除"); }
        public void Dispose() { }
    }

    sealed class 假执行器 : I重装系统命令执行器
    {
        public readonly List<重装系统命令> 命令 = new List<重装系统命令>();
        public 重装命令类型? 失败于;
        public void 执行(重装系统命令 命令)
        {
            // The command is recorded before the failure is thrown, so the failing command is in
            // the list.
            this.命令.Add(命令);
            if (命令.类型 == 失败于) throw new InvalidOperationException("写盘失败");
        }
    }

    sealed class 假重启 : I系统重启请求器 { public int 次数; public void 请求正常重启() { 次数++; } }

    重装系统协调器 协调器(假执行器 执行器, 假门禁 门禁, 假重启 重启) =>
        new 重装系统协调器(new 假环境(), new 服务器重装任务获取器(任务源(清单().ToString(), out _)), new 假下载(), new 假目录(), new Json重装任务文件写入器(),
            new 重装本地制品验证器(), 门禁, new 重装暂存事务适配器(new 重装暂存区服务(执行器)), new 重装启动事务适配器(new 重装启动服务(执行器)), 重启, () => 现在);

    [Fact]
    public void 准备与确认_下载校验写任务文件后暂存安排启动并请求重启()
    {
        var 执行器 = new 假执行器(); var 门禁 = new 假门禁(); var 重启 = new 假重启();
        using (var 协调 = 协调器(执行器, 门禁, 重启))
        {
            var 阶段 = new List<重装协调阶段>();
            var 结果 = 协调.准备Async(new 重装准备请求 { 账号 = "账号", 机器码 = 42, 下载目录 = 目录 }, CancellationToken.None, new 同步进度(p => 阶段.Add(p.阶段))).GetAwaiter().GetResult();
            Assert.Equal("job-1", 结果.任务编号);
            Assert.Contains("ixlavio-winre.wim", 结果.已校验文件.Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(目录, "job-1", "任务.json")));
            Assert.Contains(重装协调阶段.获取任务, 阶段);
            // A wrong confirmation text must throw before any command runs.
            Assert.Throws<InvalidOperationException>(() => 协调.确认并安排(结果, "错误的确认"));
            Assert.Empty(执行器.命令);
            协调.确认并安排(结果, 结果.确认文本);
            var 类型 = 执行器.命令.Select(c => c.类型).ToList();
            // Staging files must be written before the one-time boot entry is created.
            Assert.True(类型.IndexOf(重装命令类型.写入暂存文件) < 类型.IndexOf(重装命令类型.创建一次性启动));
            Assert.Contains(重装命令类型.验证一次性启动, 类型);
            Assert.Equal(1, 重启.次数);
            Assert.All(执行器.命令, c => Assert.Equal("DISK-1", c.目标磁盘唯一Id));
            // A second preparation of the same job passes the artifact verifier again.
            Assert.Equal("job-1", 协调.准备Async(new 重装准备请求 { 账号 = "账号", 机器码 = 42, 下载目录 = 目录 }, CancellationToken.None, null).GetAwaiter().GetResult().任务编号);
        }
    }

    [Fact]
    public void 确认_写盘失败时回滚且不重启()
    {
        var 执行器 = new 假执行器 { 失败于 = 重装命令类型.写入WinPe启动文件 }; var 门禁 = new 假门禁(); var 重启 = new 假重启();
        using (var 协调 = 协调器(执行器, 门禁, 重启))
        {
            var 结果 = 协调.准备Async(new 重装准备请求 { 账号 = "账号", 机器码 = 42, 下载目录 = 目录 }, CancellationToken.None, null).GetAwaiter().GetResult();
            Assert.ThrowsAny<Exception>(() => 协调.确认并安排(结果, 结果.确认文本));
            // The commands after the failing WinPE write are the rollback; Skip(1) drops the
            // failing one.
            var 回滚 = 执行器.命令.SkipWhile(c => c.类型 != 重装命令类型.写入WinPe启动文件).Skip(1).ToList();
            // Rollback deletes the image staging area even when it does not exist.
            Assert.Contains(回滚, c => c.类型 == 重装命令类型.删除镜像暂存区 && c.允许目标不存在);
            Assert.Contains(回滚, c => c.类型 == 重装命令类型.恢复系统卷大小);
            Assert.Equal(0, 重启.次数);
        }
    }

    /// <summary>
    /// Reports run inline, unlike Progress&lt;T&gt;, which posts to a captured context, so 阶段 is
    /// complete when 准备Async returns.
    /// </summary>
    sealed class 同步进度 : IProgress<重装协调进度>
    {
        readonly Action<重装协调进度> 动作;
        public 同步进度(Action<重装协调进度> 动作) { this.动作 = 动作; }
        public void Report(重装协调进度 value) { 动作(value); }
    }

    string 写配置(int 当前 = 1)
    {
        // self.exe holds "bootstrap", which matches bootstrapSha256 in the config.
        File.WriteAllBytes(Path.Combine(目录, "self.exe"), Encoding.ASCII.GetBytes("bootstrap"));
        string 配置 = Path.Combine(目录, "config.json");
        File.WriteAllText(配置, "{\"schemaVersion\":1,\"jobId\":\"job-1\",\"completionToken\":\"秘密\",\"bootstrapSha256\":\"" + 哈希(Encoding.ASCII.GetBytes("bootstrap")) + "\",\"currentAttempt\":" + 当前 + ",\"maxAttempts\":3}");
        return 配置;
    }

    [Fact]
    public void 完成证据_写入验证与失败终态()
    {
        string 配置 = 写配置();
        string 程序 = Path.Combine(目录, "renvonix.exe");
        File.WriteAllText(程序, "app");
        // With no evidence written yet, verification returns false rather than throwing.
        Assert.False(首次启动完成证据写入器.验证(配置, "job-1", 程序));
        首次启动完成证据写入器.写入(配置, "job-1", 程序);
        Assert.True(首次启动完成证据写入器.验证(配置, "job-1", 程序));
        Assert.Throws<InvalidDataException>(() => 首次启动完成证据写入器.验证(配置, "job-2", 程序));
        // Evidence is tied to the program's content, so replacing the file must throw.
        File.WriteAllText(程序, "replaced");
        Assert.Throws<InvalidDataException>(() => 首次启动完成证据写入器.验证(配置, "job-1", 程序));
        // The newline becomes a space before Base64, keeping the log entry on one line.
        首次启动完成证据写入器.写入失败终态(配置, "失败\n原因");
        Assert.Contains("IXLAVIO_REINSTALL_FAILED_BASE64 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("失败 原因")), File.ReadAllText(Path.Combine(目录, "bootstrap.log")));
    }

    sealed class 假调度 : I首次启动计划任务调度器
    {
        public readonly List<string> 记录 = new List<string>();
        public void 安排安装重试(int 下一次尝试次数) { 记录.Add("重试" + 下一次尝试次数); }
        public void 安排清理重试() { 记录.Add("清理重试"); }
        public void 取消全部() { 记录.Add("取消"); }
    }

    sealed class 假安装包 : I首次启动安装包准备器
    {
        public Task 准备Async(string 目标路径, CancellationToken 取消令牌) { File.WriteAllText(目标路径, "setup"); return Task.CompletedTask; }
    }

    sealed class 假安装进程 : I首次启动进程执行器
    {
        public int 退出码; public string 程序;
        public Task<int> 执行Async(string 文件路径, string 参数, CancellationToken 取消令牌)
        {
            if (退出码 == 0) File.WriteAllText(程序, "app");
            return Task.FromResult(退出码);
        }
    }

    [Fact]
    public void 首次启动程序_安装成功写证据清理令牌_失败安排重试()
    {
        string 配置 = 写配置();
        string 程序 = Path.Combine(目录, "renvonix.exe");
        string 自身 = Path.Combine(目录, "self.exe");
        var 调度 = new 假调度();
        var 进程 = new 假安装进程 { 程序 = 程序, 退出码 = 5 };
        // The path argument is ignored. Every run shares one backend, with the program path
        // redirected into the test folder.
        I首次启动收尾后端工厂 工厂(string 路径) => new 测试后端工厂(new 首次启动本地后端工厂(new 假安装包(), 进程, new 首次启动正式程序探测器(), 调度), 程序);
        // No arguments gives exit code 87.
        Assert.Equal(87, 首次启动程序.运行(new string[0], 工厂, 自身));
        // Installer exit code 5 makes the run return 1, schedule attempt 2 and log install-failed.
        Assert.Equal(1, 首次启动程序.运行(new[] { "--config", 配置 }, 工厂, 自身));
        Assert.Contains("重试2", 调度.记录);
        Assert.Contains("install-failed", File.ReadAllText(Path.Combine(目录, "report.log")));
        进程.退出码 = 0;
        // A successful attempt writes reinstall-success.json, removes the config with its
        // completion token and cancels the scheduled tasks.
        Assert.Equal(0, 首次启动程序.运行(new[] { "--config", 配置, "--attempt", "2" }, 工厂, 自身));
        Assert.True(File.Exists(Path.Combine(目录, "reinstall-success.json")));
        Assert.False(File.Exists(配置));
        Assert.Contains("取消", 调度.记录);
        Assert.Equal(1, 首次启动程序.运行(new[] { "--config", Path.Combine(目录, "missing.json") }, 工厂, 自身));
    }

    [Fact]
    public void 首次启动程序_不内嵌安装包也能清理配置()
    {
        string 配置 = 写配置();
        // Runs the built assembly in a separate mono process with --cleanup, so no installer is
        // supplied.
        var 进程 = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(首次启动程序).Assembly.Location + "\" --cleanup --config \"" + 配置 + "\"") { UseShellExecute = false });
        进程.WaitForExit();
        Assert.Equal(0, 进程.ExitCode);
        Assert.False(File.Exists(配置));
    }

    /// <summary>Points the production config's program path at the test folder.</summary>
    sealed class 测试后端工厂 : I首次启动收尾后端工厂
    {
        readonly I首次启动收尾后端工厂 内层; readonly string 程序;
        public 测试后端工厂(I首次启动收尾后端工厂 内层, string 程序) { this.内层 = 内层; this.程序 = 程序; }
        /// <summary>
        /// Overwrites the program path on the config before the inner factory sees it.
        /// </summary>
        public I首次启动收尾后端 创建(首次启动生产配置 配置) { 配置.正式程序路径 = 程序; return 内层.创建(配置); }
    }
}
