/*
 * Wraps another I重装文件获取器 so that a Microsoft-official Windows ISO download is skipped when a file
 * with the expected length and SHA256 is already on disk. Requests that fail the official-ISO test
 * go straight to the inner getter. For official ones the target is checked to be
 * windows-install.iso in a direct child of the task root. The work is then serialized on a
 * process-wide semaphore keyed by root and hash. Inside it the target itself is checked first,
 * then a matching ISO is moved in from another task directory, and only if both fail does the
 * inner getter download.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using windows.系统重装;

namespace
微信支付宝收款语音播报.系统重装
{
    public sealed class 重装ISO失败任务复用文件获取器 : I重装文件获取器
    {
        /// <summary>
        /// Static, so every instance in the process shares these semaphores; keys compare ignoring
        /// case, and entries are added by GetOrAdd and never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim>
            复用锁 = new ConcurrentDictionary<string, SemaphoreSlim>(
                StringComparer.OrdinalIgnoreCase);

        private readonly I重装文件获取器 内层获取器;

        private readonly windows.系统重装
            .I重装受保护路径服务 路径服务;

        /// <summary>
        /// Stored as a full path with trailing separators trimmed, e.g. C:\R\ becomes C:\R, so it
        /// equals the parent of C:\R\t1 as Path.GetDirectoryName reports it.
        /// </summary>
        private readonly string 任务根目录;

        public 重装ISO失败任务复用文件获取器(
            I重装文件获取器 内层获取器,
            windows.系统重装
                .I重装受保护路径服务 路径服务,
            string 任务根目录)
        {
            this.内层获取器 = 内层获取器
                ?? throw new ArgumentNullException(
                    nameof(内层获取器));

            this.路径服务 = 路径服务
                ?? throw new ArgumentNullException(
                    nameof(路径服务));

            // A relative or blank root is rejected because every later path comparison is made
            // against this absolute base.
            if (string.IsNullOrWhiteSpace(
                    任务根目录)
                || !Path.IsPathRooted(任务根目录))
            {
                throw new ArgumentException(
                    "系统重装任务根目录必须是绝对路径。",
                    nameof(任务根目录));
            }

            this.任务根目录 = Path.GetFullPath(
                    任务根目录)
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
        }

        public async Task 下载Async(
            renvonix.系统重装.重装下载请求 请求,
            CancellationToken 取消令牌,
            IProgress<renvonix.系统重装.
                重装下载进度> 进度)
        {
            // A null request, or any request that fails the official-ISO test, bypasses reuse and
            // the lock entirely.
            if (!是微软官方Iso请求(请求))
            {
                await 内层获取器
                    .下载Async(请求, 取消令牌, 进度)
                    .ConfigureAwait(false);

                return;
            }

            // Validation and directory creation happen before the lock is taken, so an invalid
            // target throws without waiting.
            var 目标路径
                = 验证并取得目标路径(请求);

            // Example: root C:\R and an upper-case hash give the key "C:\R|" followed by that hash
            // in lower case. Two requests for the same ISO under one root therefore wait on one
            // semaphore, whatever case the hash was written in.
            var 锁键 = 任务根目录
                + "|"
                + 请求.预期Sha256.ToLowerInvariant();

            var 当前锁 = 复用锁.GetOrAdd(
                锁键,
                _ => new SemaphoreSlim(1, 1));

            // Cancellation while waiting throws before the try block, so Release runs only after a
            // successful wait.
            await 当前锁
                .WaitAsync(取消令牌)
                .ConfigureAwait(false);

            try
            {
                // An existing target that already matches in length and hash is re-protected and
                // reported as fully downloaded, without calling the inner getter.
                if (文件匹配(
                        目标路径,
                        请求,
                        取消令牌))
                {
                    路径服务.保护文件(目标路径);

                    报告完成(进度,
                        请求.预期字节数);

                    return;
                }

                // A successful reuse also skips the inner getter; protection of the moved file is
                // done inside the reuse method.
                if (尝试复用旧任务文件(
                        目标路径,
                        请求,
                        取消令牌))
                {
                    报告完成(进度,
                        请求.预期字节数);

                    return;
                }

                // Still inside the lock, so a second request for the same hash only starts its
                // checks after this download has ended.
                await 内层获取器
                    .下载Async(请求, 取消令牌, 进度)
                    .ConfigureAwait(false);
            }
            finally
            {
                当前锁.Release();
            }
        }

        /// <summary>
        /// Scans sibling task directories under the root, newest write time first, for a
        /// windows-install.iso of the expected length and hash, and moves the first match to the
        /// target path. Returns false when the root is missing, when no candidate matches, or when
        /// the target already exists once a match is found.
        /// </summary>
        private bool 尝试复用旧任务文件(
            string 目标路径,
            renvonix.系统重装.重装下载请求 请求,
            CancellationToken 取消令牌)
        {
            var 当前任务目录
                = Path.GetDirectoryName(目标路径);

            if (!Directory.Exists(任务根目录))
            {
                return false;
            }

            var 根目录 = new DirectoryInfo(
                任务根目录);

            foreach (var 候选目录
                     in 根目录
                         .EnumerateDirectories()
                         .OrderByDescending(
                             x => x.LastWriteTimeUtc))
            {
                取消令牌.ThrowIfCancellationRequested();

                // The current task's own directory is skipped, as are reparse points such as
                // junctions or symbolic links, so only real directories directly under the root
                // are searched.
                if (string.Equals(
                        候选目录.FullName,
                        当前任务目录,
                        StringComparison.OrdinalIgnoreCase)
                    || (候选目录.Attributes
                        & FileAttributes.ReparsePoint)
                    != 0)
                {
                    continue;
                }

                var 候选路径 = Path.Combine(
                    候选目录.FullName,
                    "windows-install.iso");

                try
                {
                    var 候选文件
                        = new FileInfo(候选路径);

                    // Length is compared before hashing, so a candidate of the wrong size costs no
                    // read of its contents.
                    if (!候选文件.Exists
                        || 候选文件.Length
                           != 请求.预期字节数)
                    {
                        continue;
                    }

                    // The candidate's directory tree and file are protected first, so the file
                    // that is then hashed and moved is already under the path service's
                    // protection.
                    路径服务.保护目录树(候选目录.FullName);
                    路径服务.保护文件(候选路径);

                    if (!文件匹配(
                            候选路径,
                            请求,
                            取消令牌))
                    {
                        continue;
                    }

                    // If a target file exists by now, nothing is moved or overwritten, and the
                    // caller falls back to the inner download.
                    if (File.Exists(目标路径))
                    {
                        return false;
                    }

                    // Moved rather than copied, so the matching ISO leaves its old task directory.
                    File.Move(候选路径, 目标路径);

                    try
                    {
                        路径服务.保护文件(目标路径);

                        // Hashed again after the move and re-protection; any length or SHA256
                        // difference throws InvalidDataException.
                        if (!文件匹配(
                                目标路径,
                                请求,
                                取消令牌))
                        {
                            throw
                                new InvalidDataException(
                                    "复用后的 Windows "
                                    + "ISO 长度或 SHA256 "
                                    + "发生变化。");
                        }

                        return true;
                    }
                    catch
                    {
                        if (File.Exists(目标路径)
                            && !File.Exists(候选路径))
                        {
                            File.Move(目标路径,
                                候选路径);
                        }

                        throw;
                    }
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the full target path after creating and protecting the root and task directory.
        /// Throws on a null request, a non-positive byte count, a target outside a direct child of
        /// the root, or a file name other than windows-install.iso.
        /// </summary>
        private string 验证并取得目标路径(
            renvonix.系统重装.重装下载请求 请求)
        {
            if (请求 == null)
            {
                throw new ArgumentNullException(nameof(请求));
            }

            renvonix.系统重装.微软官方系统介质
                .创建缓存文件名(请求.预期Sha256);

            // Zero or negative expected sizes are rejected here, before any directory is created.
            if (!(请求.预期字节数 > 0))
            {
                throw new ArgumentException(
                    "Windows ISO 预期字节数必须大于零。",
                    nameof(请求));
            }

            var 目标路径 = Path.GetFullPath(
                请求.目标路径 ?? string.Empty);

            var 启动目录
                = Path.GetDirectoryName(目标路径);

            // Example with root C:\R: C:\R\t1\windows-install.iso passes because the parent of
            // C:\R\t1 is C:\R. Both C:\R\a\b\windows-install.iso and C:\R\windows-install.iso
            // fail.
            if (string.IsNullOrEmpty(启动目录)
                || !string.Equals(
                    Path.GetDirectoryName(启动目录),
                    任务根目录,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Windows ISO 目标必须位于任务根目录的直接子目录中。");
            }

            // Ordinal comparison, so the file name's letter case must match exactly.
            if (!string.Equals(
                    Path.GetFileName(目标路径),
                    "windows-install.iso",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Windows ISO 必须使用固定文件名 windows-install.iso。");
            }

            // The root is created and protected before the task directory inside it, and then the
            // task directory's whole tree is protected.
            路径服务.创建并保护目录(任务根目录);
            路径服务.创建并保护目录(启动目录);
            路径服务.保护目录树(启动目录);

            return 目标路径;
        }

        /// <summary>
        /// True only when all hold: the request is non-null, cross-host redirect is allowed,
        /// 微软官方系统介质.允许地址 accepts the address, and the file name is exactly windows-install.iso.
        /// </summary>
        private static bool 是微软官方Iso请求(
            renvonix.系统重装.重装下载请求 请求)
        {
            return 请求 != null
                && 请求.允许微软官方跨主机重定向
                && renvonix.系统重装.微软官方系统介质
                    .允许地址(请求.地址)
                && string.Equals(Path.GetFileName(请求.目标路径),
                    "windows-install.iso",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when the file exists, its length equals 预期字节数 and its SHA256 equals 预期Sha256
        /// ignoring case; the existence and length checks run before any reading.
        /// </summary>
        private static bool 文件匹配(
            string 路径,
            renvonix.系统重装.重装下载请求 请求,
            CancellationToken 取消令牌)
        {
            var 文件 = new FileInfo(路径);

            if (!文件.Exists
                || 文件.Length != 请求.预期字节数)
            {
                return false;
            }

            // Reads sequentially in 1 MiB chunks; FileShare.Read lets other readers open the file
            // but blocks writers while the hash is computed.
            using (var 来源 = new FileStream(
                       路径,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read,
                       1024 * 1024,
                       FileOptions.SequentialScan))
            using (var sha256 = SHA256.Create())
            {
                var 缓冲区 = new byte[1024 * 1024];
                int 已读取;

                while ((已读取 = 来源.Read(
                    缓冲区,
                    0,
                    缓冲区.Length)) > 0)
                {
                    // Checked after each chunk, so hashing a large ISO can stop part-way with
                    // OperationCanceledException.
                    取消令牌.ThrowIfCancellationRequested();

                    sha256.TransformBlock(
                        缓冲区,
                        0,
                        已读取,
                        null,
                        0);
                }

                sha256.TransformFinalBlock(
                    Array.Empty<byte>(),
                    0,
                    0);

                // Each byte becomes two lower-case hex digits, e.g. 0x0F becomes "0f", so a SHA256
                // gives 64 characters.
                var 实际摘要 = string.Concat(
                    sha256.Hash.Select(
                        x => x.ToString("x2")));

                return string.Equals(
                    实际摘要,
                    请求.预期Sha256,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sends a single report with downloaded bytes equal to the total, so a listener sees
        /// completion at once; a null progress is ignored.
        /// </summary>
        private static void 报告完成(
            IProgress<renvonix.系统重装.重装下载进度> 进度,
            long 总字节数)
        {
            if (进度 == null)
            {
                return;
            }

            进度.Report(
                new renvonix.系统重装.重装下载进度
                {
                    已下载字节数 = 总字节数,
                    总字节数 = 总字节数
                });
        }
    }
}
