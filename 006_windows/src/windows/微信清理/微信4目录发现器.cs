/*
 * Locates WeChat 4 data roots and the account directories inside them. 微信4目录环境 holds the system
 * folders, locator config files, install folders and ready drive roots, either taken from the
 * current machine or supplied by a caller. 发现数据根目录 turns that environment into a deduplicated list
 * of existing xwechat_files roots. 发现账号目录 then walks one level below each root to build 微信4账号目录
 * entries, marking all_users as shared. Both normalize to full paths without trailing separators
 * and compare paths case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace windows.微信清理
{
    public sealed class 微信4目录环境
    {
        public string 我的文档目录 { get; set; }
        public string 本地应用数据目录 { get; set; }
        public string 漫游应用数据目录 { get; set; }
        public IReadOnlyList<string> 自定义路径配置文件 { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> 安装目录 { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> 驱动器根目录 { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The candidate config and install paths are built whether or not they exist; the
        /// discovery methods check existence later.
        /// </summary>
        public static 微信4目录环境 当前系统()
        {
            var 漫游 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var 本地 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var 程序文件 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var 程序文件86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return new 微信4目录环境
            {
                我的文档目录 = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                本地应用数据目录 = 本地,
                漫游应用数据目录 = 漫游,
                自定义路径配置文件 = new[]
                {
                    Path.Combine(漫游, "Tencent", "WeChat", "All Users", "config", "3ebffe94.ini"),
                    Path.Combine(本地, "Tencent", "WeChat", "All Users", "config", "3ebffe94.ini")
                },
                安装目录 = new[]
                {
                    Path.Combine(程序文件, "Tencent", "WeChat"),
                    Path.Combine(程序文件, "Tencent", "Weixin"),
                    Path.Combine(程序文件86, "Tencent", "WeChat"),
                    Path.Combine(程序文件86, "Tencent", "Weixin"),
                    Path.Combine(本地, "Tencent", "WeChat"),
                    Path.Combine(本地, "Tencent", "Weixin")
                },
                驱动器根目录 = 获取就绪驱动器根目录()
            };
        }

        /// <summary>
        /// Only drives reporting IsReady are included; any exception while listing drives yields an
        /// empty list.
        /// </summary>
        private static IReadOnlyList<string> 获取就绪驱动器根目录()
        {
            try
            {
                return DriveInfo.GetDrives()
                    .Where(x => x.IsReady)
                    .Select(x => x.RootDirectory.FullName)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }

    public static class 微信4目录发现器
    {
        /// <summary>
        /// Returns an empty list for a null environment. Candidates are gathered in this order: the
        /// locator-file root, Documents, two LocalAppData locations, each drive root, then paths
        /// found in config files. They are kept only if they exist and have no Packages segment,
        /// and deduplicated keeping the first occurrence. InvalidDataException from 读取新版数据根目录 is
        /// not caught here.
        /// </summary>
        public static IReadOnlyList<string> 发现数据根目录(微信4目录环境 环境)
        {
            var 结果 = new List<string>();
            if (环境 == null)
            {
                return 结果;
            }

            添加存在目录(结果, 微信登录信息保护.读取新版数据根目录(环境));
            添加存在目录(结果, Path.Combine(环境.我的文档目录 ?? string.Empty, "xwechat_files"));
            添加存在目录(结果, Path.Combine(环境.本地应用数据目录 ?? string.Empty, "Tencent", "xwechat_files"));
            添加存在目录(结果, Path.Combine(环境.本地应用数据目录 ?? string.Empty, "Tencent", "Weixin", "xwechat_files"));

            foreach (var 根 in 环境.驱动器根目录 ?? Array.Empty<string>())
            {
                添加存在目录(结果, Path.Combine(根 ?? string.Empty, "xwechat_files"));
            }

            foreach (var 配置 in 环境.自定义路径配置文件 ?? Array.Empty<string>())
            {
                foreach (var 路径 in 从配置读取数据根(配置))
                {
                    添加存在目录(结果, 路径);
                }
            }

            return 结果.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static IReadOnlyList<微信4账号目录> 发现账号目录(
            IEnumerable<string> 数据根目录列表,
            IEnumerable<string> 安装目录列表)
        {
            var 结果 = new List<微信4账号目录>();
            var 已处理数据根 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var 已添加账号 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var 安装 = 规范化目录列表(安装目录列表);

            // Roots are normalized before deduplication, so "D:\Data\xwechat_files\" and
            // "d:\data\xwechat_files" are processed once.
            foreach (var 输入数据根 in 数据根目录列表 ?? Array.Empty<string>())
            {
                var 数据根 = 规范化目录(输入数据根);
                if (数据根 == null || !已处理数据根.Add(数据根) || !Directory.Exists(数据根))
                {
                    continue;
                }

                // A root under a Packages segment, or one flagged by 磁盘清理路径安全.是重解析点, is skipped
                // without examining its children.
                if (包含路径段(数据根, "Packages") || 磁盘清理路径安全.是重解析点(数据根))
                {
                    continue;
                }

                // Only immediate subdirectories are considered; an unreadable root contributes
                // nothing.
                foreach (var 目录路径 in 安全枚举目录(数据根))
                {
                    var 账号根 = 规范化目录(目录路径);
                    if (账号根 == null || !已添加账号.Add(账号根))
                    {
                        continue;
                    }

                    // Children flagged by 是重解析点, or lying inside any install directory, are
                    // excluded.
                    if (磁盘清理路径安全.是重解析点(账号根) || 位于安装目录(账号根, 安装))
                    {
                        continue;
                    }

                    var 标识 = Path.GetFileName(账号根);
                    // all_users is accepted as the shared directory without the marker check.
                    // Other children must contain msg, db_storage or config to count as accounts.
                    var 共享 = string.Equals(标识, "all_users", StringComparison.OrdinalIgnoreCase);
                    if (!共享 && !是账号目录(账号根))
                    {
                        continue;
                    }

                    结果.Add(new 微信4账号目录
                    {
                        数据根目录 = 数据根,
                        账号根目录 = 账号根,
                        账号标识 = 标识,
                        是共享目录 = 共享
                    });
                }
            }

            return 结果;
        }

        /// <summary>
        /// Lazy iterator: the existence check and the read happen only during enumeration, and read
        /// failures of the caught kinds end it silently. Each drive-letter path containing
        /// xwechat_files, running up to a quote or line break, is cut just after that name. So
        /// "D:\Data\xwechat_files\acct\config" yields "D:\Data\xwechat_files".
        /// </summary>
        private static IEnumerable<string> 从配置读取数据根(string 配置文件)
        {
            if (string.IsNullOrWhiteSpace(配置文件) || !File.Exists(配置文件))
            {
                yield break;
            }

            string 文本;
            try
            {
                文本 = File.ReadAllText(配置文件);
            }
            catch (IOException)
            {
                yield break;
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }
            catch (System.Security.SecurityException)
            {
                yield break;
            }

            foreach (Match 匹配 in Regex.Matches(文本, @"(?i)[A-Za-z]:\\[^""\r\n]*(?:xwechat_files)[^""\r\n]*"))
            {
                var 路径 = 匹配.Value.Trim().TrimEnd('\\', '/');
                var 位置 = 路径.IndexOf("xwechat_files", StringComparison.OrdinalIgnoreCase);
                if (位置 >= 0)
                {
                    yield return 路径.Substring(0, 位置 + "xwechat_files".Length);
                }
            }
        }

        private static List<string> 规范化目录列表(IEnumerable<string> 目录列表)
        {
            return (目录列表 ?? Array.Empty<string>())
                .Select(规范化目录)
                .Where(x => x != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds the normalized path only if it exists and has no Packages segment; the caller
        /// removes duplicates later.
        /// </summary>
        private static void 添加存在目录(List<string> 结果, string 路径)
        {
            var 规范路径 = 规范化目录(路径);
            if (规范路径 != null && Directory.Exists(规范路径) && !包含路径段(规范路径, "Packages"))
            {
                结果.Add(规范路径);
            }
        }

        /// <summary>
        /// Relative or blank input gives null instead of being resolved against the working
        /// directory, and GetFullPath failures also give null. Trailing separators are trimmed so
        /// prefix checks can append exactly one backslash.
        /// </summary>
        private static string 规范化目录(string 路径)
        {
            if (string.IsNullOrWhiteSpace(路径) || !Path.IsPathRooted(路径))
            {
                return null;
            }

            try
            {
                return Path.GetFullPath(路径).TrimEnd('\\', '/');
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
        /// An account is recognized by any of the msg, db_storage or config subdirectories; access
        /// exceptions count as not an account.
        /// </summary>
        private static bool 是账号目录(string 目录)
        {
            try
            {
                return Directory.Exists(Path.Combine(目录, "msg")) ||
                       Directory.Exists(Path.Combine(目录, "db_storage")) ||
                       Directory.Exists(Path.Combine(目录, "config"));
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the path equals an install directory or lies below it, compared
        /// case-insensitively; an empty list matches nothing.
        /// </summary>
        private static bool 位于安装目录(string 路径, IEnumerable<string> 安装目录)
        {
            foreach (var 目录 in 安装目录)
            {
                if (string.Equals(路径, 目录, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (路径.StartsWith(目录 + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whole-segment, case-insensitive match, so "Packages" matches "C:\x\Packages\y" but not
        /// "C:\MyPackages".
        /// </summary>
        private static bool 包含路径段(string 路径, string 段)
        {
            return 路径.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(x => string.Equals(x, 段, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lists immediate subdirectories, returning an empty array when the directory cannot be
        /// read.
        /// </summary>
        private static IEnumerable<string> 安全枚举目录(string 目录)
        {
            try
            {
                return Directory.GetDirectories(目录);
            }
            catch (IOException)
            {
                return Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
            catch (System.Security.SecurityException)
            {
                return Array.Empty<string>();
            }
        }
    }
}
