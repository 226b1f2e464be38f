/*
 * Defines the request, candidate, result and progress types for WeChat 4 cleanup, plus the rules
 * that decide which relative paths each level may delete. 允许删除 normalizes a path relative to an
 * account or shared directory and refuses protected subtrees. It then takes the first matching
 * rule from the shared or account table and reports that rule's category. 满足年龄门槛 then gates a
 * permitted file by how long ago it was last written. The 仅保留登录 level bypasses both tables and the
 * age gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace windows.微信清理
{
    public enum 微信4清理级别
    {
        轻度,
        重度,
        仅保留登录
    }

    public enum 微信4清理类别
    {
        临时文件,
        媒体缓存,
        缩略图,
        崩溃转储,
        日志,
        聊天及其它数据
    }

    /// <summary>
    /// Carries only the cleanup level; each factory method returns a fresh instance set to one
    /// level.
    /// </summary>
    public sealed class 微信4清理请求
    {
        public 微信4清理级别 级别 { get; set; }

        public static 微信4清理请求 轻度请求() => new 微信4清理请求
        {
            级别 = 微信4清理级别.轻度
        };

        public static 微信4清理请求 重度请求() => new 微信4清理请求
        {
            级别 = 微信4清理级别.重度
        };

        public static 微信4清理请求 仅保留登录请求() => new 微信4清理请求
        {
            级别 = 微信4清理级别.仅保留登录
        };
    }

    public sealed class 微信4账号目录
    {
        public string 数据根目录 { get; set; }
        public string 账号根目录 { get; set; }
        public string 账号标识 { get; set; }
        public bool 是共享目录 { get; set; }
    }

    public sealed class 微信4清理候选
    {
        public string 账号根目录 { get; set; }
        public string 路径 { get; set; }
        public long 字节数 { get; set; }
        public DateTime 最后写入时间Utc { get; set; }
        public 微信4清理类别 类别 { get; set; }
        public string 命中规则 { get; set; }
    }

    public sealed class 微信4清理失败
    {
        public string 路径 { get; set; }
        public string 原因 { get; set; }
        public long 字节数 { get; set; }
    }

    public sealed class 微信4扫描结果
    {
        public long 清理前占用字节数 { get; set; }
        public long 预计释放字节数 { get; set; }
        public long 保留字节数 { get; set; }
        public IReadOnlyList<微信4账号目录> 账号 { get; set; } = Array.Empty<微信4账号目录>();
        public IReadOnlyList<微信4清理候选> 候选 { get; set; } = Array.Empty<微信4清理候选>();
        public IReadOnlyDictionary<微信4清理类别, long> 分类字节数 { get; set; } = new Dictionary<微信4清理类别, long>();
        public IReadOnlyList<微信4清理失败> 扫描失败项目 { get; set; } = Array.Empty<微信4清理失败>();
    }

    public sealed class 微信4清理进度
    {
        public string 当前阶段 { get; set; }
        public string 当前处理路径 { get; set; }
        public long 已处理文件数 { get; set; }
        public long 总候选文件数 { get; set; }
        public long 已删除逻辑字节数 { get; set; }
        public long 跳过文件数 { get; set; }
        public bool 正在运行 { get; set; }
    }

    public sealed class 微信4清理结果
    {
        public 微信4清理停止原因 停止原因 { get; set; }
        public long 清理前占用字节数 { get; set; }
        public long 预计释放字节数 { get; set; }
        public long 已删除逻辑字节数 { get; set; }
        public long 实际释放字节数 { get; set; }
        public long 清理后占用字节数 { get; set; }
        public long 跳过字节数 { get; set; }
        public long 已删除文件数 { get; set; }
        public bool 实际空间变化可用 { get; set; }
        public string 错误 { get; set; }
        public IReadOnlyList<微信4清理失败> 失败项目 { get; set; } = Array.Empty<微信4清理失败>();
    }

    public static class 微信4清理规则
    {
        /// <summary>
        /// One row of a rule table: a directory relative to the account or shared root, the
        /// category it reports, and whether the light and heavy levels may delete under it.
        /// </summary>
        private sealed class 微信4目录规则
        {
            public 微信4目录规则(string 相对目录, 微信4清理类别 类别, bool 轻度允许, bool 重度允许)
            {
                this.相对目录 = 相对目录;
                this.类别 = 类别;
                this.轻度允许 = 轻度允许;
                this.重度允许 = 重度允许;
            }

            public string 相对目录 { get; }
            public 微信4清理类别 类别 { get; }
            public bool 轻度允许 { get; }
            public bool 重度允许 { get; }
        }

        /// <summary>
        /// Rules for per-account directories; the media folders are heavy-only.
        /// </summary>
        private static readonly 微信4目录规则[] 账号规则 =
        {
            new("cache", 微信4清理类别.临时文件, true, true),
            new("temp", 微信4清理类别.临时文件, true, true),
            new("apm_record", 微信4清理类别.日志, true, true),
            new("business\\InputTemp", 微信4清理类别.临时文件, true, true),
            new("business\\emoticon\\Temp", 微信4清理类别.临时文件, true, true),
            new("business\\emoticon\\Thumb", 微信4清理类别.缩略图, true, true),
            new("business\\favorite\\temp", 微信4清理类别.临时文件, true, true),
            new("business\\favorite\\thumb", 微信4清理类别.缩略图, true, true),
            new("FileStorage\\Cache", 微信4清理类别.临时文件, true, true),
            new("FileStorage\\Temp", 微信4清理类别.临时文件, true, true),
            new("FileStorage\\Image", 微信4清理类别.媒体缓存, false, true),
            new("FileStorage\\MsgAttach", 微信4清理类别.媒体缓存, false, true),
            new("FileStorage\\File", 微信4清理类别.媒体缓存, false, true),
            new("FileStorage\\Video", 微信4清理类别.媒体缓存, false, true),
            new("msg\\attach", 微信4清理类别.媒体缓存, false, true),
            new("msg\\file", 微信4清理类别.媒体缓存, false, true),
            new("msg\\video", 微信4清理类别.媒体缓存, false, true)
        };

        /// <summary>
        /// Rules used when the directory is shared; every entry is allowed at both light and heavy
        /// levels.
        /// </summary>
        private static readonly 微信4目录规则[] 共享规则 =
        {
            new("log", 微信4清理类别.日志, true, true),
            new("logs", 微信4清理类别.日志, true, true),
            new("temp", 微信4清理类别.临时文件, true, true),
            new("crash", 微信4清理类别.崩溃转储, true, true),
            new("CrashDumps", 微信4清理类别.崩溃转储, true, true)
        };

        /// <summary>
        /// Checked before any rule, so "config\cache\a" is refused even though "cache" would match.
        /// "msg\migrate" is shielded while "msg\attach" stays eligible.
        /// </summary>
        private static readonly string[] 保护目录 =
        {
            "login",
            "config",
            "db_storage",
            "msg\\migrate",
            "resource"
        };

        /// <summary>
        /// Returns false, with 类别 left as 临时文件, unless a decision allows deletion. Example:
        /// "FileStorage/Image/a.jpg" normalizes to "FileStorage\Image\a.jpg" and passes the
        /// protected check. It then matches the FileStorage\Image rule, which gives false at 轻度 but
        /// true with 媒体缓存 at 重度.
        /// </summary>
        public static bool 允许删除(微信4清理级别 级别, bool 是共享目录, string 相对路径, out 微信4清理类别 类别)
        {
            类别 = 微信4清理类别.临时文件;
            var 规范路径 = 规范化相对路径(相对路径);
            if (规范路径 == null)
            {
                return false;
            }

            // This level skips the protected list and both rule tables; the answer rests on
            // 微信仅保留登录清理.允许清理 alone.
            if (级别 == 微信4清理级别.仅保留登录)
            {
                类别 = 微信4清理类别.聊天及其它数据;
                return 微信仅保留登录清理.允许清理(规范路径);
            }

            if (保护目录.Any(x => 是目录自身或子项(规范路径, x)))
            {
                return false;
            }

            // The first rule that contains the path decides. A match that is disallowed at this
            // level returns false at once instead of trying later rules.
            foreach (var 规则 in 是共享目录 ? 共享规则 : 账号规则)
            {
                if (!是目录自身或子项(规范路径, 规则.相对目录))
                {
                    continue;
                }

                var 允许 = 级别 == 微信4清理级别.轻度 ? 规则.轻度允许 : 规则.重度允许;
                if (!允许)
                {
                    return false;
                }

                类别 = 规则.类别;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 轻度 needs at least one day since the last write; 重度 needs one hour, or no wait at all for
        /// media cache. For a file written 30 minutes ago, 重度 allows it as 媒体缓存 but not as 临时文件.
        /// </summary>
        public static bool 满足年龄门槛(微信4清理级别 级别, 微信4清理类别 类别, DateTime 最后写入时间Utc, DateTime 当前时间Utc)
        {
            if (级别 == 微信4清理级别.仅保留登录)
            {
                return true;
            }

            // An unset timestamp, or one later than the current time, fails the gate instead of
            // counting as old.
            if (最后写入时间Utc == default || 最后写入时间Utc > 当前时间Utc)
            {
                return false;
            }

            TimeSpan 门槛;
            if (级别 == 微信4清理级别.轻度)
            {
                门槛 = TimeSpan.FromDays(1);
            }
            else
            {
                门槛 = 类别 == 微信4清理类别.媒体缓存 ? TimeSpan.Zero : TimeSpan.FromHours(1);
            }

            return 当前时间Utc - 最后写入时间Utc >= 门槛;
        }

        /// <summary>
        /// Returns null for blank, rooted, empty-after-trim or dot-segment paths. Otherwise slashes
        /// become backslashes and empty segments collapse, so "business//emoticon/Temp/" becomes
        /// "business\emoticon\Temp".
        /// </summary>
        private static string 规范化相对路径(string 路径)
        {
            if (string.IsNullOrWhiteSpace(路径) || Path.IsPathRooted(路径))
            {
                return null;
            }

            var 规范 = 路径.Replace('/', '\\').Trim('\\');
            if (规范.Length == 0)
            {
                return null;
            }

            var 片段 = 规范.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Rejecting . and .. keeps a path like "cache\..\db_storage" from matching a rule
            // while naming a protected folder.
            if (片段.Any(x => x == "." || x == ".."))
            {
                return null;
            }

            return string.Join("\\", 片段);
        }

        /// <summary>
        /// Case-insensitive match on the directory itself or anything below it. Appending the
        /// separator stops "tempx" from matching "temp".
        /// </summary>
        private static bool 是目录自身或子项(string 路径, string 目录)
        {
            return string.Equals(路径, 目录, StringComparison.OrdinalIgnoreCase) ||
                   路径.StartsWith(目录 + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
