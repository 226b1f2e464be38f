/*
 * Clears WeChat data folders during a reset. It first collects every existing data root, then asks
 * the process coordinator to make WeChat exit normally, and only then empties each root with
 * 出厂微信数据目录清理器. Discovery runs before the exit request, so an unreadable configuration, or a path
 * that is not a directory, aborts without closing WeChat. Roots come from fixed folders under the
 * documents, local and roaming application-data directories, from WeChat Files and xwechat_files
 * on each drive root, and from paths found in custom-path configuration files. Each step reports
 * failure with a false return and a message.
 */
using System.Linq;

namespace windows.微信清理 {
    public sealed class 出厂微信数据清理服务 {
        private readonly 微信4进程协调器 进程协调器;
        private readonly 微信4目录环境 环境;
        /// <summary>
        /// The public constructor uses the real system; the internal one accepts both dependencies
        /// and rejects null.
        /// </summary>
        public 出厂微信数据清理服务() : this(new 微信4进程协调器(), 微信4目录环境.当前系统()) { }
        internal 出厂微信数据清理服务(微信4进程协调器 进程协调器, 微信4目录环境 环境) {
            this.进程协调器 = 进程协调器 ?? throw new System.ArgumentNullException("进程协调器");
            this.环境 = 环境 ?? throw new System.ArgumentNullException("环境");
        }
        public bool 尝试执行(out string 错误) {
            错误 = null;
            if (!尝试发现全部数据根目录(out var 数据根目录, out 错误)) return false;
            var 退出结果 = 进程协调器.尝试正常退出();
            if (退出结果.状态 != 微信4进程退出状态.已退出) {
                // Process names still running are joined with 、; a null or empty list falls back
                // to a generic message.
                var 进程 = string.Join("、", 退出结果.仍在运行进程 ?? System.Array.Empty<string>());
                错误 = string.IsNullOrWhiteSpace(进程) ? "微信未能正常退出" : "微信仍在运行：" + 进程;
                return false;
            }
            // Stops at the first directory that fails, leaving roots already cleared as they are
            // and later roots untouched.
            foreach (var 目录 in 数据根目录)
                if (!出厂微信数据目录清理器.尝试清空(目录, out 错误)) return false;
            return true;
        }
        // 只收集已存在的普通根目录；这里不读取任何消息类型或数据库内部结构。
        internal bool 尝试发现全部数据根目录(out System.Collections.Generic.IReadOnlyList<string> 数据根目录, out string 错误) {
            错误 = null;
            var 结果 = new System.Collections.Generic.List<string>();
            // A failed check on any candidate aborts the whole discovery with an empty list, so a
            // partial set is never cleaned.
            if (!尝试添加基础目录候选(结果, 环境.我的文档目录, "WeChat Files", out 错误) || !尝试添加基础目录候选(结果, 环境.我的文档目录, "xwechat_files", out 错误) || !尝试添加基础目录候选(结果, 环境.本地应用数据目录, System.IO.Path.Combine("Tencent", "xwechat_files"), out 错误)) { 数据根目录 = System.Array.Empty<string>(); return false; }
            var 漫游应用数据目录 = 环境.漫游应用数据目录;
            if (!尝试添加基础目录候选(结果, 漫游应用数据目录, System.IO.Path.Combine("Tencent", "WeChat"), out 错误) || !尝试添加基础目录候选(结果, 漫游应用数据目录, System.IO.Path.Combine("Tencent", "Weixin"), out 错误)) { 数据根目录 = System.Array.Empty<string>(); return false; }
            // A null drive list or null configuration list is treated as empty.
            foreach (var 目录 in 环境.驱动器根目录 ?? System.Array.Empty<string>()) {
                if (!尝试添加基础目录候选(结果, 目录, "WeChat Files", out 错误) || !尝试添加基础目录候选(结果, 目录, "xwechat_files", out 错误)) { 数据根目录 = System.Array.Empty<string>(); return false; }
            }
            foreach (var 配置文件 in 环境.自定义路径配置文件 ?? System.Array.Empty<string>()) {
                if (!尝试从配置读取数据根(配置文件, out var 配置数据根, out 错误)) { 数据根目录 = System.Array.Empty<string>(); return false; }
                foreach (var 路径 in 配置数据根)
                    if (!尝试添加候选(结果, 路径, out 错误)) { 数据根目录 = System.Array.Empty<string>(); return false; }
            }
            // Duplicates from different sources collapse case-insensitively, so Documents\WeChat
            // Files found twice with different casing is cleaned once.
            数据根目录 = 结果.Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
            return true;
        }
        // 只从配置值里查找微信数据根；不Interpret聊天文件内部结构，也不跟随重解析点。
        // 这样即使微信自定义路径放在 %Roaming% 或其他账户可写目录，退出时也会一并清理。
        private static bool 尝试从配置读取数据根(string 配置文件, out System.Collections.Generic.IReadOnlyList<string> 路径列表, out string 错误) {
            var 结果 = new System.Collections.Generic.List<string>();
            // The out list is assigned up front, so every early return hands back an empty,
            // non-null list.
            路径列表 = 结果;
            错误 = null;
            // No configuration path means nothing to read, and that is not an error.
            if (string.IsNullOrWhiteSpace(配置文件)) return true;
            string 完整配置路径;
            System.IO.FileAttributes 属性;
            try {
                完整配置路径 = System.IO.Path.GetFullPath(配置文件);
            } catch (System.Exception 异常) when (异常 is System.ArgumentException || 异常 is System.IO.IOException || 异常 is System.Security.SecurityException) {
                错误 = "微信自定义路径配置无效：" + 异常.Message;
                return false;
            }
            try {
                属性 = System.IO.File.GetAttributes(完整配置路径);
            } catch (System.IO.DirectoryNotFoundException) {
                // A missing configuration file contributes no roots and is not an error.
                return true;
            } catch (System.IO.FileNotFoundException) {
                return true;
            } catch (System.Exception 异常) when (异常 is System.IO.IOException || 异常 is System.UnauthorizedAccessException || 异常 is System.Security.SecurityException) {
                错误 = "无法检查微信自定义路径配置：" + 异常.Message;
                return false;
            }
            if ((属性 & System.IO.FileAttributes.Directory) != 0) {
                错误 = "微信自定义路径配置不是文件：" + 完整配置路径;
                return false;
            }
            // The file is read only when 磁盘清理路径安全 reports that no part of its full path is a
            // reparse point.
            if (!磁盘清理路径安全.完整路径链没有重解析点(完整配置路径)) {
                错误 = "微信自定义路径配置包含重解析点：" + 完整配置路径;
                return false;
            }
            string 内容;
            try {
                内容 = System.IO.File.ReadAllText(完整配置路径);
            } catch (System.Exception 异常) when (异常 is System.IO.IOException || 异常 is System.UnauthorizedAccessException || 异常 is System.Security.SecurityException) {
                错误 = "无法读取微信自定义路径配置：" + 异常.Message;
                return false;
            }
            // The pattern needs a drive letter and a backslash and runs up to a quote or line
            // break, so a quoted value yields only the path inside the quotes, and forward-slash
            // paths are not matched.
            foreach (System.Text.RegularExpressions.Match 命中 in System.Text.RegularExpressions.Regex.Matches(内容, @"(?i)[A-Za-z]:\\[^""\r\n]*(?:WeChat Files|xwechat_files)[^""\r\n]*")) {
                var 原始 = 命中.Value.Trim().TrimEnd('\\', '/');
                // 配置常写成 "D:\x\xwechat_files\wxid_xx"；清理范围应以微信数据根目录为准，
                // 即到 WeChat Files/xwechat_files 为止；设置界面返回完整 wxid 目录时也只取根目录。
                var 数据子目录 = 原始.IndexOf("WeChat Files", System.StringComparison.OrdinalIgnoreCase);
                var 新版数据子目录 = 原始.IndexOf("xwechat_files", System.StringComparison.OrdinalIgnoreCase);
                // When both names occur, WeChat Files wins even if it comes later; for
                // E:\data\WeChat Files\wxid_a the index is 8, and Substring(0, 8 + 12) gives
                // E:\data\WeChat Files.
                var 下标 = 数据子目录 >= 0 ? 数据子目录 : 新版数据子目录;
                var 名称 = 数据子目录 >= 0 ? "WeChat Files" : "xwechat_files";
                if (下标 >= 0) 结果.Add(原始.Substring(0, 下标 + 名称.Length));
            }
            路径列表 = 结果;
            return true;
        }
        /// <summary>
        /// An empty or whitespace base directory is skipped as success instead of being combined
        /// into a relative path.
        /// </summary>
        private static bool 尝试添加基础目录候选(System.Collections.Generic.ICollection<string> 结果, string 基础目录, string 相对路径, out string 错误) { 错误 = null; return string.IsNullOrWhiteSpace(基础目录) || 尝试添加候选(结果, System.IO.Path.Combine(基础目录, 相对路径), out 错误); }
        private static bool 尝试添加候选(System.Collections.Generic.ICollection<string> 结果, string 路径, out string 错误) {
            错误 = null;
            try {
                if (string.IsNullOrWhiteSpace(路径)) return true;
                // Relative paths are rejected so that a configured value cannot resolve against
                // the current directory.
                if (!System.IO.Path.IsPathRooted(路径)) { 错误 = "微信数据目录不是绝对路径：" + 路径; return false; }
                // Trailing separators are trimmed so that the same directory, written with or
                // without a final backslash, dedupes as one entry.
                var 完整路径 = System.IO.Path.GetFullPath(路径).TrimEnd('\\', '/');
                System.IO.FileAttributes 属性;
                // The inner handlers catch the not-found subclasses of IOException first, so a
                // missing directory is skipped quietly; other I/O errors reach the outer handler
                // and fail.
                try { 属性 = System.IO.File.GetAttributes(完整路径); }
                catch (System.IO.DirectoryNotFoundException) { return true; }
                catch (System.IO.FileNotFoundException) { return true; }
                // An existing file at a data-root path is an error, not a skip.
                if ((属性 & System.IO.FileAttributes.Directory) == 0) { 错误 = "微信数据路径不是目录：" + 完整路径; return false; }
                结果.Add(完整路径);
                return true;
            }
            catch (System.Exception 异常) when (异常 is System.ArgumentException || 异常 is System.IO.IOException || 异常 is System.UnauthorizedAccessException || 异常 is System.Security.SecurityException) {
                错误 = "微信数据目录检查失败：" + 异常.Message;
                return false;
            }
        }
    }
}
