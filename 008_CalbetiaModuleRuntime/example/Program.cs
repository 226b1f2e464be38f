using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Calbetia.ModuleRuntime;

static class Program
{
    /// <summary>
    /// 在临时文件夹写一个只有一个模块的发布（清单和文件），用替身更新核心打开模块运行时，取得模块就绪并打印材料根目录和状态。
    /// </summary>
    static void Main()
    {
        // A fresh GUID-named folder per run keeps concurrent or repeated runs from sharing files.
        // The folder is deleted at the end.
        string 根 = Path.Combine(Path.GetTempPath(), "module-example-" + Guid.NewGuid().ToString("N"));
        string 程序 = Path.Combine(根, "app"), 状态 = Path.Combine(根, "state");
        Directory.CreateDirectory(Path.Combine(程序, "payload"));
        byte[] 内容 = Encoding.UTF8.GetBytes("语音包");
        File.WriteAllBytes(Path.Combine(程序, "payload", "voice.bin"), 内容);
        var json = new JavaScriptSerializer();
        string 清单 = json.Serialize(new
        {
            releaseId = "r1",
            moduleCatalog = new
            {
                schemaVersion = 1, minFrameworkVersion = "1.0.0", entryModuleId = "voice",
                modules = new[] { new { id = "voice", version = "1.0", files = new[] { new { path = "voice.bin", sha256 = 哈希(内容), size = (long)内容.Length, downloadUrls = new[] { "payload/voice.bin" } } }, dependencies = new object[0], adapter = new { id = "files-v1", entry = "voice.bin" } } }
            }
        });
        // The manifest is written without a BOM, so the file bytes equal
        // Encoding.UTF8.GetBytes(清单), which is the value hashed into manifestHash below.
        File.WriteAllText(Path.Combine(程序, "release.manifest.json"), 清单, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(程序, "module-package.json"), json.Serialize(new { protocolVersion = 1, delivery = "installer-v1", releaseId = "r1", manifestHash = 哈希(Encoding.UTF8.GetBytes(清单)) }));
        var 上下文 = new 模块运行上下文(程序, 状态, 程序, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "收钱快报更新核心.exe"));
        var 服务 = new 模块服务(上下文);
        服务.状态变化 += s => Console.WriteLine("状态: {0} 文件={1} 激活={2} 调用={3} 阶段={4}", s.模块ID, s.文件, s.激活, s.调用, s.阶段);
        // GetResult blocks until the module is ready. The using block disposes the handle before
        // the folder is deleted.
        using (var 句柄 = 服务.获取就绪Async<string>("voice", "example").GetAwaiter().GetResult())
            Console.WriteLine("材料根目录: " + 句柄.材料.根目录 + "，能力: " + 句柄.能力);
        Directory.Delete(根, true);
    }

    /// <summary>
    /// Gives 64 uppercase hex digits for the 32-byte digest, with BitConverter's dashes removed.
    /// </summary>
    static string 哈希(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
}
