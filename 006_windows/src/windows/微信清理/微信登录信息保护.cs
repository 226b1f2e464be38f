/*
 * Works out which directories hold WeChat login and data so they can be treated as protected, and
 * reads the locator files that give a relocated data root. 读取定位文件 reads a small, strictly decoded
 * UTF-8 locator file. 解析位置 expands its MyDocument: or Appdata: prefix and requires a local
 * drive-letter path, while 展开系统目录 validates the suffix. Malformed locator content raises
 * InvalidDataException, which reaches callers of 发现保护目录 and 读取新版数据根目录; only a missing file or
 * folder counts as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace windows.微信清理
{
    public static class 微信登录信息保护
    {
        private const string 新版定位文件 = "51a1fffea11325a1e4104c6b3de47af7.ini";
        private static readonly string[] 微信目录名 = { "xwechat", "WeChat", "Weixin", "xwechat_files" };

        /// <summary>
        /// Builds 12 paths, one for each of Roaming, Local and LocalLow crossed with the four
        /// names, each under &lt;root&gt;\&lt;container&gt;\Tencent; existence is not checked.
        /// </summary>
        public static IReadOnlyList<string> AppData保护目录(string appData根目录)
        {
            if (string.IsNullOrWhiteSpace(appData根目录))
            {
                return Array.Empty<string>();
            }

            return new[] { "Roaming", "Local", "LocalLow" }
                .SelectMany(容器 => 微信目录名.Select(名称 => Path.Combine(appData根目录, 容器, "Tencent", 名称)))
                .ToArray();
        }

        /// <summary>
        /// Collects the Tencent folders under roaming and local app data, the WeChat Files location
        /// from each root's locator file, the Documents and per-drive defaults, and the newer data
        /// root. Returns them as unique full paths.
        /// </summary>
        public static IReadOnlyList<string> 发现保护目录(微信4目录环境 环境)
        {
            if (环境 == null)
            {
                throw new ArgumentNullException(nameof(环境));
            }

            var 结果 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var 根 in new[] { 环境.漫游应用数据目录, 环境.本地应用数据目录 })
            {
                if (string.IsNullOrWhiteSpace(根))
                {
                    continue;
                }

                foreach (var 名称 in 微信目录名)
                {
                    结果.Add(Path.Combine(根, "Tencent", 名称));
                }

                var 定位文件 = Path.Combine(根, "Tencent", "WeChat", "All Users", "config", "3ebffe94.ini");
                var 文件位置 = 读取定位文件(定位文件);
                if (文件位置 != null)
                {
                    结果.Add(解析位置(文件位置, 环境, "WeChat Files"));
                }
            }

            if (!string.IsNullOrWhiteSpace(环境.我的文档目录))
            {
                结果.Add(Path.Combine(环境.我的文档目录, "WeChat Files"));
                结果.Add(Path.Combine(环境.我的文档目录, "xwechat_files"));
            }

            var 新版 = 读取新版数据根目录(环境);
            if (新版 != null)
            {
                结果.Add(新版);
            }

            foreach (var 根目录 in 环境.驱动器根目录 ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(根目录))
                {
                    continue;
                }

                结果.Add(Path.Combine(根目录, "WeChat Files"));
                结果.Add(Path.Combine(根目录, "xwechat_files"));
            }

            return 结果.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// With no locator content the default is Documents, so "MyDocument:" resolves to
        /// &lt;Documents&gt;\xwechat_files. Null is returned only when no locator was read and the
        /// Documents path is blank.
        /// </summary>
        public static string 读取新版数据根目录(微信4目录环境 环境)
        {
            if (环境 == null)
            {
                throw new ArgumentNullException(nameof(环境));
            }

            string 文件位置 = null;
            if (!string.IsNullOrWhiteSpace(环境.漫游应用数据目录))
            {
                var 定位文件 = Path.Combine(环境.漫游应用数据目录, "Tencent", "xwechat", "config", 新版定位文件);
                文件位置 = 读取定位文件(定位文件);
            }

            if (文件位置 == null && string.IsNullOrWhiteSpace(环境.我的文档目录))
            {
                return null;
            }

            return 解析位置(文件位置 ?? "MyDocument:", 环境, "xwechat_files");
        }

        /// <summary>
        /// Files over 4096 bytes, or holding only whitespace or NUL characters, throw
        /// InvalidDataException. Invalid UTF-8 also throws because the decoder is strict; a
        /// byte-order mark is honored.
        /// </summary>
        private static string 读取定位文件(string 路径)
        {
            try
            {
                using (var 流 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (流.Length > 4096)
                    {
                        throw new InvalidDataException("微信数据位置配置过长，已停止清理");
                    }

                    using (var 读取器 = new StreamReader(流, new UTF8Encoding(false, true), true))
                    {
                        var 位置 = 读取器.ReadToEnd().Trim('\0', '\r', '\n', ' ', '\t');
                        if (位置.Length == 0)
                        {
                            throw new InvalidDataException("微信数据位置配置为空，已停止清理");
                        }

                        return 位置;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Example: "MyDocument:" with Documents at D:\Docs expands to D:\Docs. Its last name is
        /// not the data folder name, so D:\Docs\xwechat_files is returned; a path already ending in
        /// that name is returned as is. UNC or relative results fail the root check and throw.
        /// </summary>
        private static string 解析位置(string 位置, 微信4目录环境 环境, string 数据目录名)
        {
            var 展开 = 位置;
            if (位置.StartsWith("MyDocument:", StringComparison.OrdinalIgnoreCase))
            {
                展开 = 展开系统目录(环境.我的文档目录, 位置.Substring("MyDocument:".Length));
            }
            else if (位置.StartsWith("Appdata:", StringComparison.OrdinalIgnoreCase))
            {
                展开 = 展开系统目录(环境.漫游应用数据目录, 位置.Substring("Appdata:".Length));
            }

            var 根 = Path.GetPathRoot(展开);
            if (string.IsNullOrWhiteSpace(展开) || 根 == null || 根.Length != 3 || 根[1] != ':' ||
                (根[2] != '\\' && 根[2] != '/'))
            {
                throw new InvalidDataException("无法确定微信数据所在本地目录，已停止清理");
            }

            var 规范 = Path.GetFullPath(展开).TrimEnd('\\', '/');
            return string.Equals(Path.GetFileName(规范), 数据目录名, StringComparison.OrdinalIgnoreCase)
                ? 规范
                : Path.Combine(规范 + Path.DirectorySeparatorChar, 数据目录名);
        }

        /// <summary>
        /// Rejects a blank system folder and any suffix that is rooted, contains a colon, or has .
        /// or .. segments, so the expansion cannot leave the system folder.
        /// </summary>
        private static string 展开系统目录(string 系统目录, string 后缀)
        {
            if (string.IsNullOrWhiteSpace(系统目录) || Path.IsPathRooted(后缀) || 后缀.IndexOf(':') >= 0 ||
                后缀.Split(new[] { '\\', '/' }).Any(段 => 段 == ".." || 段 == "."))
            {
                throw new InvalidDataException("微信数据位置标记无效，已停止清理");
            }

            return Path.Combine(系统目录, 后缀);
        }
    }
}
