/*
 * Decides which WeChat data directories a cleanup may touch while keeping the login data. 微信活跃账号保护
 * finds the accounts in use and protects their directories. It reads them from the identity mutex
 * names of running processes and from the latest-login record, which 微信最近登录读取器 decodes out of
 * all_users\config\global_config. When anything is uncertain, it protects the whole data root
 * instead. 微信仅保留登录清理 finds trusted data roots on the system drive and builds cleanup targets only
 * when no WeChat process is running. It also filters relative paths so config, login and
 * login-setting files are not selected. The account and root checks turn errors into protection or
 * refusal, not deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace windows.微信清理
{
    internal static class 微信活跃账号保护
    {
        /// <summary>
        /// 目录名会进入 Windows 路径和 MMKV 身份锁；只接受 ASCII
        /// 安全字符，避免空白或控制字符被误认为不同账号。
        /// </summary>
        internal static bool 是有效账号(string 账号)
        {
            // Example: wxid_ab12 passes, while "a b", an empty string or 129 characters fail. \A
            // and \z also reject a trailing newline, which $ would allow.
            return 账号 != null && System.Text.RegularExpressions.Regex.IsMatch(账号, @"\A[A-Za-z0-9_-]{1,128}\z");
        }

        /// <summary>
        /// 返回清理时需要跳过的目录：运行中账号和最近登录账号的目录以及
        /// all_users；无法完整确认时保护整个数据根。
        /// </summary>
        internal static IReadOnlyList<string> 发现保护目录(
            IEnumerable<string> 数据根,
            Func<IReadOnlyList<string>> 运行账号读取 = null,
            Func<string, string> 最近账号读取 = null)
        {
            // Empty input returns an empty list, meaning there is nothing to protect.
            string[] 候选 = 数据根.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (候选.Length == 0) return 候选;
            var 保护 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<string> 运行账号;
            try
            {
                运行账号 = (运行账号读取 ?? 读取运行账号)();
                // If the running accounts cannot be read, or any of them is malformed, every
                // candidate root is returned whole.
                if (运行账号 == null || 运行账号.Any(x => !是有效账号(x))) return 候选;
            }
            catch { return 候选; }
            foreach (var 根 in 候选)
            {
                try
                {
                    string 最近 = (最近账号读取 ?? 微信最近登录读取器.读取)(根);
                    if (!是有效账号(最近)) throw new InvalidDataException("最近登录账号未知");
                    // Running accounts are not tied to a root, so every root must hold a directory
                    // for each of them. A root missing one is protected whole. With no running
                    // process, the set holds only the latest account.
                    var 账号集合 = new HashSet<string>(运行账号, StringComparer.OrdinalIgnoreCase) { 最近 };
                    // 账号目录可能是精确账号名，也可能带 4 位十六进制后缀。
                    // 全部通过枚举目录名匹配，不把账号文本拼成路径。
                    string[] 实际目录 = Directory.GetDirectories(根);
                    foreach (var 账号 in 账号集合)
                    {
                        // One account may match both an exact-name directory and a suffixed one,
                        // and both are protected.
                        string[] 匹配 = 实际目录.Where(x => 匹配账号目录(Path.GetFileName(x), 账号)).ToArray();
                        if (匹配.Length == 0) throw new InvalidDataException("活跃账号目录未能完整定位");
                        foreach (var 目录 in 匹配) 保护.Add(目录);
                    }
                    // Added as a path without checking that it exists.
                    保护.Add(Path.Combine(根, "all_users"));
                }
                catch { 保护.Add(根); }
            }
            // Mixes account directories, all_users paths and whole roots. The case-insensitive set
            // removes duplicates.
            return 保护.ToArray();
        }

        internal static bool 匹配账号目录(string 目录名, string 账号)
        {
            if (!是有效账号(账号)) return false;
            if (string.Equals(目录名, 账号, StringComparison.OrdinalIgnoreCase)) return true;
            // Example: wxid_abc matches wxid_abc_1A2f (8 + 5 = 13 characters). It does not match
            // wxid_abc_12345 or wxid_abcd.
            return 目录名.Length == 账号.Length + 5 && 目录名.StartsWith(账号 + "_", StringComparison.OrdinalIgnoreCase)
                && System.Text.RegularExpressions.Regex.IsMatch(目录名.Substring(账号.Length + 1), @"\A[0-9a-fA-F]{4}\z");
        }

        /// <summary>
        /// False when any WeChat process runs, when the latest account cannot be read or is
        /// invalid, or when the directory belongs to that account. Any exception also gives false.
        /// </summary>
        internal static bool 删除前允许清理(string 数据根, string 账号目录, Func<bool> 有运行实例 = null, Func<string, string> 最近账号读取 = null)
        {
            try
            {
                if ((有运行实例 ?? 存在运行实例)()) return false;
                string 最近 = (最近账号读取 ?? 微信最近登录读取器.读取)(数据根);
                return 是有效账号(最近) && !匹配账号目录(Path.GetFileName(账号目录), 最近);
            }
            catch { return false; }
        }

        internal static bool 存在运行实例()
        {
            // Also looks for the name 微信, which the default process accessor does not list.
            foreach (var 名称 in new[] { "Weixin", "WeChat", "微信" })
            {
                var 进程 = System.Diagnostics.Process.GetProcessesByName(名称);
                // The finally still disposes every Process when the early return fires.
                try { if (进程.Length != 0) return true; }
                finally { foreach (var x in 进程) x.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// 从正在运行的微信实例的身份锁名称读取登录账号。
        /// </summary>
        internal static IReadOnlyList<string> 读取运行账号()
        {
            var 账号 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var 名称 in new[] { "Weixin", "WeChat", "微信" })
            {
                var 进程列表 = System.Diagnostics.Process.GetProcessesByName(名称);
                try
                {
                    foreach (var 进程 in 进程列表)
                    {
                        // The process start time serves as its generation. A handle scan for
                        // Mutant objects yields the account taken from the identity mutex name.
                        var 账号标识 = 读取稳定身份(
                            () => 进程.HasExited ? (DateTime?)null : 进程.StartTime.ToUniversalTime(),
                            () => HandleExplorer.GetHandleResult(
                                    进程.Id,
                                    "Mutant",
                                    从身份锁取账号));
                        // A throw for any one process aborts the whole read. 发现保护目录 then protects
                        // every root.
                        账号.Add(账号标识);
                    }
                }
                finally
                {
                    foreach (var 进程 in 进程列表) 进程.Dispose();
                }
            }
            return 账号.ToArray();
        }

        /// <summary>
        /// 只接受同一进程代次的完整句柄枚举结果。进程退出、句柄枚举
        /// 未完成或身份锁缺失都会抛出异常，由调用方失败关闭。
        /// </summary>
        internal static string 读取稳定身份(Func<DateTime?> 读取代次, Func<句柄扫描结果> 探测)
        {
            // Null means the process has already exited. A value is the start time in UTC.
            var 开始 = 读取代次();
            if (!开始.HasValue) throw new IOException("微信实例已经退出");
            句柄扫描结果 结果 = 探测();
            var 结束 = 读取代次();
            // A matching start time before and after the probe shows the same process instance was
            // scanned the whole time. A restart in between, a partial scan or a missing or invalid
            // name throws.
            if (结束 != 开始 || 结果 == null || 结果.状态 != 句柄状态.完整 || !是有效账号(结果.值)) throw new IOException("微信运行账号暂不能完整确认");
            return 结果.值;
        }

        internal static string 从身份锁取账号(string 名称)
        {
            const string 后缀 = "_WeChat_Win_User_Identity_Mutex_Name";
            if (名称 == null || !名称.EndsWith(后缀, StringComparison.Ordinal)) return null;
            // Takes the text after the last backslash, up to the suffix. For example,
            // X\abc_WeChat_Win_User_Identity_Mutex_Name gives abc. A name with nothing before the
            // suffix gives length 0 and null.
            int 起始 = 名称.LastIndexOf('\\') + 1, 长度 = 名称.Length - 后缀.Length - 起始;
            if (长度 <= 0) return null;
            string 账号 = 名称.Substring(起始, 长度);
            return 是有效账号(账号) ? 账号 : null;
        }
    }

    internal static class 微信最近登录读取器
    {
        /// <summary>
        /// 读取全局配置里最近登录的账号。CRC 元数据在读取数据前后
        /// 各读一次，两次必须一致。
        /// </summary>
        internal static string 读取(string 数据根)
        {
            string 路径 = Path.Combine(数据根, "all_users", "config", "global_config");
            // Limits: 4096 bytes (1 << 12) for the .crc file and 64 MiB (1 << 26) for the data
            // file.
            byte[] 元数据 = 读文件(路径 + ".crc", 1 << 12);
            byte[] 数据 = 读文件(路径, 1 << 26);
            byte[] 元数据重读 = 读文件(路径 + ".crc", 1 << 12);
            // Reading the .crc file before and after the data catches a write in between.
            // Differing bytes abort instead of parsing a mix of old and new content.
            if (!元数据.SequenceEqual(元数据重读)) throw new IOException("微信正在更新最近登录记录");
            return 解析(数据, 元数据);
        }

        internal static string 解析(byte[] 数据, byte[] 元数据)
        {
            // Only this exact shape is accepted: data from 4096 bytes to 64 MiB, a 4096-byte
            // metadata block, and the two fixed metadata fields holding the tested values.
            // Anything else is an unknown format.
            if (数据 == null || 数据.Length < 4096 || 数据.Length > 1 << 26
                || 元数据 == null || 元数据.Length != 4096
                || BitConverter.ToUInt32(元数据, 4) != 4
                || BitConverter.ToUInt64(元数据, 104) != 0)
                throw new InvalidDataException("微信全局配置格式未知");
            // The uint at metadata offset 28 is the payload length. The payload starts after the
            // first 4 data bytes and must fit in the rest.
            uint 长度 = BitConverter.ToUInt32(元数据, 28);
            if (长度 == 0 || 长度 > (uint)数据.Length - 4) throw new InvalidDataException("微信全局配置长度无效");
            byte[] 密文 = 数据.Skip(4).Take((int)长度).ToArray();
            // Standard reflected CRC-32 (start all ones, invert at the end) over the payload,
            // compared with the uint at metadata offset 0.
            uint 校验 = 0xffffffff;
            foreach (byte b in 密文)
            {
                校验 ^= b;
                for (int j = 0; j < 8; j++) 校验 = (校验 >> 1) ^ (((校验 & 1) == 0) ? 0U : 0xedb88320U);
            }
            if (~校验 != BitConverter.ToUInt32(元数据, 0)) throw new InvalidDataException("微信全局配置校验失败");
            // The 16 bytes at metadata offset 12 seed the cipher. ToArray makes a copy, so 解密 can
            // overwrite it without changing 元数据.
            byte[] 明文 = 解密(密文, 元数据.Skip(12).Take(16).ToArray());
            // The plaintext is cleared after parsing, even when parsing throws.
            try { return 解析最近账号(明文); } finally { Array.Clear(明文, 0, 明文.Length); }
        }

        private static string 解析最近账号(byte[] 明文)
        {
            // A leading varint is read and discarded. Key/value records follow up to the end, each
            // part a varint length followed by that many bytes.
            int 位置 = 0; 读整数(明文, ref 位置);
            string 结果 = null; var 编码 = new UTF8Encoding(false, true);
            while (位置 < 明文.Length)
            {
                int 键长 = 读长度(明文, ref 位置);
                string 键 = 编码.GetString(明文, 位置, 键长);
                // The strict UTF-8 decoder throws on invalid bytes. Empty keys and keys containing
                // NUL are refused.
                if (键.Length == 0 || 键.IndexOf('\0') >= 0) throw new InvalidDataException("微信全局配置键无效");
                位置 += 键长;
                int 值长 = 读长度(明文, ref 位置);
                // The last occurrence wins. An empty value clears an earlier match.
                if (键 == "mmkv_key_latest_login_username")
                {
                    结果 = null;
                    if (值长 != 0)
                    {
                        int p = 位置;
                        int l = 读长度(明文, ref p);
                        // The value must be exactly one varint-length string. For example, value
                        // length 9 holding prefix 8 and 8 bytes passes, while extra trailing bytes
                        // fail.
                        if (p + l != 位置 + 值长) throw new InvalidDataException("最近账号编码未知");
                        结果 = 编码.GetString(明文, p, l);
                    }
                }
                位置 += 值长;
            }
            if (!微信活跃账号保护.是有效账号(结果)) throw new InvalidDataException("最近登录账号缺失或无效");
            return 结果;
        }

        /// <summary>
        /// CFB mode built from ECB encryption: each block XORs the ciphertext with the encrypted
        /// register, then that ciphertext block becomes the next register. A final partial block
        /// uses only the keystream bytes it needs, so no padding is required. 向量 is overwritten as
        /// the register.
        /// </summary>
        private static byte[] 解密(byte[] 密文, byte[] 向量)
        {
            byte[] 明文 = new byte[密文.Length];
            byte[] 块 = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = Encoding.ASCII.GetBytes("xwechat_crypt_ke");
                using (var encryptor = aes.CreateEncryptor())
                    for (int i = 0; i < 密文.Length; i += 16)
                    {
                        encryptor.TransformBlock(向量, 0, 16, 块, 0);
                        int 长度 = Math.Min(16, 密文.Length - i);
                        for (int j = 0; j < 长度; j++) 明文[i + j] = (byte)(密文[i + j] ^ 块[j]);
                        if (长度 == 16) Buffer.BlockCopy(密文, i, 向量, 0, 16);
                    }
            }
            return 明文;
        }

        private static byte[] 读文件(string 路径, int 上限)
        {
            // The share flags let WeChat keep writing or deleting the file while it is read here.
            using (var 流 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // The size is checked before allocating, so an oversized file never gets a buffer.
                if (流.Length > 上限) throw new InvalidDataException("微信全局配置过大");
                byte[] 数据 = new byte[checked((int)流.Length)]; int 已读 = 0;
                while (已读 < 数据.Length)
                {
                    int 本次 = 流.Read(数据, 已读, 数据.Length - 已读);
                    // Read may return fewer bytes than asked, hence the loop. A 0 before the
                    // buffer is full means the file shrank, and that throws.
                    if (本次 == 0) throw new EndOfStreamException(); 已读 += 本次;
                }
                return 数据;
            }
        }

        private static int 读长度(byte[] 数据, ref int 位置)
        {
            uint 长度 = 读整数(数据, ref 位置);
            // Compared as unsigned against the bytes left after the prefix, so a length that runs
            // past the end throws instead of reaching Substring or GetString.
            if (长度 > (uint)数据.Length - 位置) throw new InvalidDataException("微信配置记录越界");
            return (int)长度;
        }

        /// <summary>
        /// LEB128-style varint: 7 bits per byte, low group first, at most 5 bytes. For example,
        /// 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150. The fifth byte may carry only 4 bits, which
        /// keeps the value within 32 bits.
        /// </summary>
        private static uint 读整数(byte[] 数据, ref int 位置)
        {
            uint 值 = 0;
            for (int 偏移 = 0; 偏移 < 35; 偏移 += 7)
            {
                if (位置 >= 数据.Length) throw new InvalidDataException("微信配置记录不完整");
                byte b = 数据[位置++];
                if (偏移 == 28 && b > 0x0f) throw new InvalidDataException("微信配置整数溢出");
                值 |= (uint)(b & 0x7f) << 偏移;
                if (b < 0x80) return 值;
            }
            throw new InvalidDataException("微信配置整数无效");
        }
    }

    /// <summary>
    /// 清理微信数据时保留登录信息：config、login 目录和登录配置文件
    /// 不进入清理；微信进程运行时不返回清理目标。
    /// </summary>
    internal static class 微信仅保留登录清理
    {
        internal static bool 允许清理(string 相对路径)
        {
            // Rooted paths and any colon, such as a drive letter or a stream name, are refused
            // before splitting.
            if (string.IsNullOrWhiteSpace(相对路径) || Path.IsPathRooted(相对路径) || 相对路径.IndexOf(':') >= 0) return false;
            string[] 段 = 相对路径.Replace('/', '\\').Split('\\');
            // Windows strips trailing spaces and dots from names, so a segment like "config."
            // could refer to config. Such segments are refused, as are empty, . and .. segments,
            // and config or login anywhere in the path.
            if (段.Any(x => string.IsNullOrWhiteSpace(x) || x == "." || x == ".." || x != x.TrimEnd(' ', '.')
                || string.Equals(x, "config", StringComparison.OrdinalIgnoreCase)
                || string.Equals(x, "login", StringComparison.OrdinalIgnoreCase))) return false;
            string 文件名 = 段[段.Length - 1];
            // The file-name prefix checks keep key_info.*, login_config* and global_config* out of
            // cleanup in any directory.
            return !文件名.StartsWith("key_info.", StringComparison.OrdinalIgnoreCase)
                && !文件名.StartsWith("login_config", StringComparison.OrdinalIgnoreCase)
                && !文件名.StartsWith("global_config", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool 微信已退出()
        {
            // An error while checking counts as not exited.
            try { return !微信活跃账号保护.存在运行实例(); }
            catch { return false; }
        }

        /// <summary>只接受本地盘符上名为 xwechat_files 或 xwechat 的目录，拒绝网络驱动器和路径中的重解析点。</summary>
        internal static bool 是可信数据根(string 根)
        {
            if (string.IsNullOrWhiteSpace(根) || !Path.IsPathRooted(根)) return false;
            try
            {
                string 卷 = Path.GetPathRoot(根);
                // Requires a drive-letter root such as C:\. UNC paths fail the length test, and
                // mapped network drives fail the DriveType test.
                if (!(卷 != null && 卷.Length == 3 && 卷[1] == ':') || new System.IO.DriveInfo(卷).DriveType == DriveType.Network) return false;
                string 名称 = Path.GetFileName(根.TrimEnd('\\', '/'));
                if (!string.Equals(名称, "xwechat_files", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(名称, "xwechat", StringComparison.OrdinalIgnoreCase)) return false;
                // Walks from the full path up to the drive root, checking each level.
                // GetDirectoryName returns null past the root, which ends the loop.
                for (string 当前 = Path.GetFullPath(根); 当前 != null; 当前 = Path.GetDirectoryName(当前))
                    if (磁盘清理路径安全.是重解析点(当前)) return false;
                return Directory.Exists(根);
            }
            catch { return false; }
        }

        /// <summary>
        /// 发现可整体扫描的微信数据根：必须可信、包含 config 和 login 目录，
        /// 且不在安装目录内。
        /// </summary>
        internal static IReadOnlyList<微信4账号目录> 发现扫描根(微信4目录环境 环境)
        {
            var 首选 = 微信4目录发现器.发现数据根目录(环境).ToList();
            if (!string.IsNullOrWhiteSpace(环境.漫游应用数据目录))
                首选.Add(System.IO.Path.Combine(环境.漫游应用数据目录, "Tencent", "xwechat"));
            return 首选.Distinct(StringComparer.OrdinalIgnoreCase).Where(是可信数据根)
                .Where(x =>
                {
                    // An xwechat_files root keeps config and login under all_users. An xwechat
                    // root holds them directly.
                    string 账号 = string.Equals(Path.GetFileName(x), "xwechat_files", StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(x, "all_users") : x;
                    return Directory.Exists(Path.Combine(账号, "config")) && Directory.Exists(Path.Combine(账号, "login"));
                })
                .Where(x => !(环境.安装目录 ?? Array.Empty<string>()).Any(安装 =>
                    string.Equals(x, 安装, StringComparison.OrdinalIgnoreCase) || 磁盘清理路径安全.候选位于根目录下(安装, x)))
                .Select(x => new 微信4账号目录 { 数据根目录 = x, 账号根目录 = x, 账号标识 = "微信数据", 是共享目录 = true })
                .ToArray();
        }

        internal static IReadOnlyList<磁盘清理目标> 发现目标(微信4目录环境 环境, string 系统盘根, Func<bool> 已退出 = null)
        {
            已退出 = 已退出 ?? 微信已退出;
            // While WeChat runs, no targets are returned at all.
            if (!已退出()) return Array.Empty<磁盘清理目标>();
            return 发现扫描根(环境)
                .Where(x => string.Equals(Path.GetPathRoot(x.账号根目录), 系统盘根, StringComparison.OrdinalIgnoreCase))
                .Select(x => 创建目标(x.账号根目录, 已退出)).ToArray();
        }

        internal static 磁盘清理目标 创建目标(string 根, Func<bool> 已退出)
        {
            // Trust is checked again here, since a caller may pass any root directly.
            if (!是可信数据根(根)) throw new IOException("微信数据根不安全，未创建清理目标");
            return new 磁盘清理目标 { 根目录 = 根, 名称 = "微信数据（保留登录信息）", 是微信数据 = true, 仅保留微信登录 = true, 包含子目录 = true, 最小文件年龄 = null, 删除前允许清理 = 已退出 ?? 微信已退出 };
        }
    }
}
