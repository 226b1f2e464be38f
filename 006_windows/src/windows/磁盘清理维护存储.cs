using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace windows;

/// <summary>
/// 磁盘清理的维护记录（专项反馈、运行标记）以 JSON 文件保存在 ProgramData 和本地应用数据的 renvonix 目录下。
/// </summary>
internal static class 磁盘清理维护存储
{
    internal static IReadOnlyList<string> 候选根() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renvonix")
    };

    internal static string 标记路径(string 根) => Path.Combine(根, "SynapticsCleanup", "run.json");

    /// <summary>路径上已存在的任何一级是重解析点时抛出，记录不经链接读写。</summary>
    internal static void 检查路径(string 路径)
    {
        // Walks from the full path up to the drive root, where GetDirectoryName returns null.
        // Levels that do not exist yet are skipped, so a path that is still to be created passes.
        for (var 当前 = Path.GetFullPath(路径); !string.IsNullOrEmpty(当前); 当前 = Path.GetDirectoryName(当前))
        {
            if ((File.Exists(当前) || Directory.Exists(当前)) && 磁盘清理路径安全.是重解析点(当前))
                throw new IOException("维护记录路径包含重解析点：" + 当前);
        }
    }

    internal static T 读取<T>(string 路径)
    {
        using var 流 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read);
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(流);
    }

    /// <summary>先写临时文件并刷到磁盘，再替换原记录，中断时不会留下半截内容。</summary>
    internal static void 保存(string 路径, object 对象, Type 类型)
    {
        检查路径(路径);
        Directory.CreateDirectory(Path.GetDirectoryName(路径));
        // The temp file sits beside the record, so File.Replace and File.Move both work within one
        // volume.
        var 临时 = 路径 + ".tmp";
        using (var 流 = new FileStream(临时, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            new DataContractJsonSerializer(类型).WriteObject(流, 对象);
            流.Flush(true);
        }
        // File.Replace throws when the destination is missing, so the first save moves the temp
        // file into place instead.
        if (File.Exists(路径)) File.Replace(临时, 路径, null);
        else File.Move(临时, 路径);
    }

    /// <summary>
    /// Example: C:\ProgramData\renvonix gives C:\.
    /// </summary>
    internal static string 卷身份(string 根) => Path.GetPathRoot(Path.GetFullPath(根));
}

/// <summary>
/// 专项清理的入口状态。默认后端不带专项清理能力，这里只记录本轮各入口（维护根目录）上仍留有运行标记的根。
/// </summary>
internal static class 磁盘专项清理运行器
{
    internal static IReadOnlyList<string>? 本轮入口依赖快照 { get; set; }

    /// <summary>重新核验入口：入口为 null 时核验全部候选根，否则只核验该入口。</summary>
    internal static void 按入口重置缓存重试(IEnumerable<string> 候选根, string? 入口)
    {
        // Roots are matched ignoring case. Only roots whose run.json exists at the moment of the
        // call go into the snapshot.
        本轮入口依赖快照 = 候选根
            .Where(根 => 入口 is null || string.Equals(根, 入口, StringComparison.OrdinalIgnoreCase))
            .Where(根 => File.Exists(磁盘清理维护存储.标记路径(根)))
            .ToArray();
    }
}
