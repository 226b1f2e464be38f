/*
 * Walks each account root depth-first and builds a dry-run list of files that the cleanup rules
 * would remove, together with size totals, without changing the filesystem. The shorter public
 * overload forwards to the one that takes a progress callback. For each distinct account root,
 * that overload pops directories from an explicit stack and reports each one. It then classifies
 * the directory's files through 微信4清理规则 and pushes the subdirectories that pass the reparse-point
 * and under-root checks. Enumeration and file-read errors go into a failure list instead of being
 * thrown. 创建结果 turns the shared lists and totals into the result, both when the walk finishes and
 * when it stops early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace windows.微信清理
{
    /// <summary>
    /// 扫描已发现的微信账号目录，并生成 Dry-run 候选清单。
    /// 此类不会删除文件，也不会管理微信进程。
    /// </summary>
    public sealed class 微信4扫描器
    {
        /// <summary>
        /// 扫描账号根目录。任何枚举或属性失败都会被记录，
        /// 从而不会误报该目录已经完整扫描。
        /// </summary>
        public 微信4扫描结果 扫描(
            IEnumerable<微信4账号目录> 账号列表,
            微信4清理级别 级别,
            Func<bool> 应停止)
            => 扫描(账号列表, 级别, 应停止, null);

        /// <summary>
        /// 扫描账号根目录。正在浏览目录会先于任何枚举调用，确保进度
        /// 总是在对应目录第一次读取文件系统之前发出。
        /// </summary>
        public 微信4扫描结果 扫描(
            IEnumerable<微信4账号目录> 账号列表,
            微信4清理级别 级别,
            Func<bool> 应停止,
            Action<string> 正在浏览目录)
        {
            // Only accounts whose normalized root is valid and not yet seen are added here, so
            // this list can be shorter than the input.
            List<微信4账号目录> 账号 = new List<微信4账号目录>();
            List<微信4清理候选> 候选 = new List<微信4清理候选>();
            List<微信4清理失败> 失败 = new List<微信4清理失败>();
            Dictionary<微信4清理类别, long> 分类 = new Dictionary<微信4清理类别, long>();
            // The set is case-insensitive and holds roots with trailing separators removed, so two
            // entries that differ only in letter case or a trailing slash are scanned once.
            HashSet<string> 已访问 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 清理前占用和保留字节数都基于这次枚举出的同一基准计算，
            // 而不是之后重新读取文件系统。
            long 清理前占用 = 0L;
            // Taken once, so every file's age is judged against the same instant, however long the
            // walk takes.
            DateTime 当前时刻 = DateTime.UtcNow;

            foreach (var 原账号 in 账号列表 ?? Array.Empty<微信4账号目录>())
            {
                // Stop is polled per account, per directory and per file. Each early exit still
                // returns what was collected so far.
                if (应停止 != null && 应停止())
                {
                    break;
                }

                string 账号根 = 规范化账号根(原账号);
                if (账号根 == null || !已访问.Add(账号根))
                {
                    continue;
                }

                账号.Add(原账号);
                // An explicit stack instead of recursion keeps deep trees from exhausting the call
                // stack. Subdirectories pushed last are visited first.
                var 目录栈 = new Stack<string>();
                目录栈.Push(账号根);

                while (目录栈.Count > 0)
                {
                    if (应停止 != null && 应停止())
                    {
                        // Returns instead of breaking, so the partial result includes the current
                        // account and the candidates already found in it.
                        return 创建结果(账号, 候选, 失败, 分类, 清理前占用);
                    }

                    string 当前目录 = 目录栈.Pop();
                    // Checked again on pop, which covers any directory that changed after it was
                    // pushed.
                    if (磁盘清理路径安全.是重解析点(当前目录))
                    {
                        continue;
                    }

                    // 该事件只表达“正在浏览哪个目录”，
                    // 不参与扫描逻辑，也不会改变文件系统。
                    if (正在浏览目录 != null)
                    {
                        正在浏览目录(当前目录);
                    }

                    // Files are handled before subdirectories are listed. An unreadable directory
                    // yields no files and one failure entry, and the walk goes on.
                    foreach (string 文件 in 安全枚举文件(当前目录, 失败))
                    {
                        if (应停止 != null && 应停止())
                        {
                            return 创建结果(账号, 候选, 失败, 分类, 清理前占用);
                        }

                        // 文件路径不是唯一受信任对象；重解析点和根外路径
                        // 都跳过，避免把候选边界交给操作系统的链接行为。
                        if (!磁盘清理路径安全.候选位于根目录下(账号根, 文件)
                            || 磁盘清理路径安全.是重解析点(文件))
                        {
                            continue;
                        }

                        try
                        {
                            var 信息 = new FileInfo(文件);
                            long 字节数 = 信息.Length;
                            // Added before the rule checks, so every readable file under the root
                            // counts toward the baseline, including files the rules reject below.
                            清理前占用 += 字节数;

                            // The root has no trailing separator. For example, root C:\d\acc and
                            // file C:\d\acc\cache\a.dat give cache\a.dat, which is the path the
                            // rules match against.
                            string 相对路径 = 文件.Substring(账号根.Length)
                                .TrimStart('\\', '/');
                            微信4清理类别 类别;
                            if (!微信4清理规则.允许删除(
                                    级别, 原账号.是共享目录, 相对路径, out 类别))
                            {
                                continue;
                            }

                            if (!微信4清理规则.满足年龄门槛(
                                    级别, 类别, 信息.LastWriteTimeUtc, 当前时刻))
                            {
                                continue;
                            }

                            // 命中规则 stores the relative path that matched, not a rule name.
                            候选.Add(new 微信4清理候选
                            {
                                账号根目录 = 账号根,
                                路径 = 文件,
                                字节数 = 字节数,
                                最后写入时间Utc = 信息.LastWriteTimeUtc,
                                类别 = 类别,
                                命中规则 = 相对路径
                            });

                            long 累计;
                            // Per-category running total. For example, two candidates of 100 and
                            // 50 bytes in the same category leave 150.
                            if (!分类.TryGetValue(类别, out 累计))
                            {
                                累计 = 0L;
                            }
                            分类[类别] = 累计 + 字节数;
                        }
                        catch (IOException 异常)
                        {
                            // A file that vanished or became unreadable after listing is recorded
                            // by its path and skipped, and the loop moves on to the next file.
                            添加失败(失败, 文件, 异常.Message);
                        }
                        catch (UnauthorizedAccessException 异常)
                        {
                            添加失败(失败, 文件, 异常.Message);
                        }
                        catch (System.Security.SecurityException 异常)
                        {
                            添加失败(失败, 文件, 异常.Message);
                        }
                    }

                    // Subdirectories are listed only after all files of this directory have been
                    // handled.
                    foreach (string 子目录 in 安全枚举目录(当前目录, 失败))
                    {
                        // 子目录也逐个校验是否为重解析点以及是否位于账号根下。
                        if (!磁盘清理路径安全.是重解析点(子目录)
                            && 磁盘清理路径安全.候选位于根目录下(账号根, 子目录))
                        {
                            目录栈.Push(子目录);
                        }
                    }
                }
            }

            return 创建结果(账号, 候选, 失败, 分类, 清理前占用);
        }

        /// <summary>
        /// Copies the lists and the dictionary into a new result. Retained bytes are clamped at
        /// zero. For example, 500 bytes scanned with 120 in candidates gives 预计释放 120 and 保留 380.
        /// </summary>
        private static 微信4扫描结果 创建结果(
            List<微信4账号目录> 账号,
            List<微信4清理候选> 候选,
            List<微信4清理失败> 失败,
            Dictionary<微信4清理类别, long> 分类,
            long 清理前占用)
        {
            long 候选占用 = 候选.Sum(x => x.字节数);
            return new 微信4扫描结果
            {
                账号 = 账号.ToArray(),
                候选 = 候选.ToArray(),
                扫描失败项目 = 失败.ToArray(),
                分类字节数 = new Dictionary<微信4清理类别, long>(分类),
                清理前占用字节数 = 清理前占用,
                预计释放字节数 = 候选占用,
                保留字节数 = Math.Max(0L, 清理前占用 - 候选占用)
            };
        }

        /// <summary>
        /// Returns a full path without a trailing separator, or null for a null, blank, relative,
        /// missing, reparse-point or malformed root. Null makes the caller skip the account without
        /// any failure entry.
        /// </summary>
        private static string 规范化账号根(微信4账号目录 账号)
        {
            if (账号 == null || string.IsNullOrWhiteSpace(账号.账号根目录)
                || !Path.IsPathRooted(账号.账号根目录))
            {
                return null;
            }

            try
            {
                string 完整路径 = Path.GetFullPath(账号.账号根目录)
                    .TrimEnd('\\', '/');
                if (!Directory.Exists(完整路径)
                    || 磁盘清理路径安全.是重解析点(完整路径))
                {
                    return null;
                }
                return 完整路径;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
        }

        /// <summary>
        /// GetFiles builds the whole array inside the try, so enumeration errors surface here. They
        /// become a failure entry for the directory and an empty sequence.
        /// </summary>
        private static IEnumerable<string> 安全枚举文件(
            string 目录,
            List<微信4清理失败> 失败)
        {
            try
            {
                return Directory.GetFiles(目录);
            }
            catch (IOException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            catch (UnauthorizedAccessException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            catch (System.Security.SecurityException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Same pattern as the file listing: an error records the directory once and yields no
        /// subdirectories, so that branch is not descended.
        /// </summary>
        private static IEnumerable<string> 安全枚举目录(
            string 目录,
            List<微信4清理失败> 失败)
        {
            try
            {
                return Directory.GetDirectories(目录);
            }
            catch (IOException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            catch (UnauthorizedAccessException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            catch (System.Security.SecurityException 异常)
            {
                添加失败(失败, 目录, 异常.Message);
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// A null exception message falls back to a fixed text, so every failure carries a reason.
        /// </summary>
        private static void 添加失败(
            List<微信4清理失败> 失败,
            string 路径,
            string 原因)
        {
            失败.Add(new 微信4清理失败
            {
                路径 = 路径,
                原因 = 原因 ?? "无法读取"
            });
        }
    }
}
