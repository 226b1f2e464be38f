/*
 * Checks that a task directory holds exactly the listed artifacts, each with a matching byte count
 * and SHA-256 hash, and nothing else. Every entry must be a bare file name, unique ignoring case.
 * The set is pre-seeded with "任务.json", so no entry may use that name, yet that file may exist
 * without an entry. After every entry is checked, any subdirectory and any unlisted file cause a
 * failure. Every failure throws, and a normal return means the directory passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using windows.系统重装;

namespace 微信支付宝收款语音播报.系统重装
{
    /// <summary>
    /// 重装本地制品验证器。
    /// </summary>
    public sealed class 重装本地制品验证器 : I重装本地制品验证器
    {
        /// <summary>
        /// This is null when the parameterless constructor is used, and 验证 then skips tree
        /// protection.
        /// </summary>
        private readonly I重装受保护路径服务 路径服务;

        /// <summary>
        /// 初始化重装本地制品验证器。
        /// </summary>
        public 重装本地制品验证器()
        {
        }

        /// <summary>
        /// 初始化重装本地制品验证器。
        /// </summary>
        /// <param name="路径服务">路径服务。</param>
        public 重装本地制品验证器(I重装受保护路径服务 路径服务)
        {
            this.路径服务 = 路径服务 ?? throw new ArgumentNullException(nameof(路径服务));
        }

        /// <summary>
        /// 验证本地制品。
        /// </summary>
        /// <param name="任务目录">任务目录。</param>
        /// <param name="制品">制品列表。</param>
        public void 验证(string 任务目录, IReadOnlyList<重装暂存制品> 制品)
        {
            if (string.IsNullOrWhiteSpace(任务目录))
            {
                throw new ArgumentException("任务目录不能为空。", nameof(任务目录));
            }
            string 根目录 = Path.GetFullPath(任务目录);
            if (!Directory.Exists(根目录))
            {
                throw new DirectoryNotFoundException("系统重装任务目录不存在：" + 根目录);
            }
            if (制品 == null || 制品.Count == 0)
            {
                throw new InvalidDataException("系统重装制品白名单为空。");
            }
            // This runs before any file is read and does nothing when no path service was given.
            路径服务?.保护目录树(根目录);

            HashSet<string> 输出制品 = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "任务.json" };
            foreach (重装暂存制品 项 in 制品)
            {
                // This rejects null entries, names that contain separators, and repeats that
                // differ only in case, for example "a.iso" after "A.ISO". A failed Add also
                // catches an entry named "任务.json".
                if (项 == null
                    || string.IsNullOrWhiteSpace(项.相对路径)
                    || !string.Equals(Path.GetFileName(项.相对路径), 项.相对路径, StringComparison.Ordinal)
                    || !输出制品.Add(项.相对路径))
                {
                    throw new InvalidDataException("系统重装制品路径无效或重复。");
                }
                string 文件路径 = Path.Combine(根目录, 项.相对路径);
                if (!File.Exists(文件路径))
                {
                    throw new InvalidDataException("系统重装制品不存在：" + 项.相对路径);
                }
                using (FileStream 流 = new FileStream(文件路径, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The size is compared before hashing, so a file of the wrong length fails
                    // without being read.
                    if (流.Length != 项.字节数)
                    {
                        throw new InvalidDataException("系统重装制品长度不匹配：" + 项.相对路径);
                    }
                    using (SHA256 哈希 = SHA256.Create())
                    {
                        // This yields 64 lowercase hex characters. Because the comparison is
                        // ordinal, an expected hash written in uppercase does not match.
                        string 实际 = string.Concat(哈希.ComputeHash(流).Select(x => x.ToString("x2")));
                        if (!string.Equals(实际, 项.Sha256, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("系统重装制品 SHA256 不匹配：" + 项.相对路径);
                        }
                    }
                }
            }
            // Entries can only name top-level files, so any subdirectory at all fails.
            if (Directory.EnumerateDirectories(根目录).Any())
            {
                throw new InvalidDataException("系统重装任务目录包含未列入签名制品白名单的子目录。");
            }
            // In the final pass, each file present must be a listed entry or "任务.json".
            foreach (string 文件 in Directory.EnumerateFiles(根目录))
            {
                string 名称 = Path.GetFileName(文件);
                if (!输出制品.Contains(名称))
                {
                    throw new InvalidDataException("文件未列入签名制品白名单：" + 名称);
                }
            }
        }
    }
}
