/*
 * Provides the file guards the module runtime relies on: identifier and relative-path validation,
 * size-capped reading of protocol files, reparse-point checks on every path component, and SHA-256
 * comparison against hex digests. 模块路径租约 opens files and directories through Win32 and checks each
 * opened object's attributes on its own handle. 模块运行日志 writes one JSON line per status snapshot to
 * a daily file, pruning old files under a named mutex and discarding any failure.
 */
namespace Calbetia.ModuleRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;

    internal static class 文件规则
    {
        internal static System.Web.Script.Serialization.JavaScriptSerializer Json
        {
            // Each access builds a new serializer, so no instance is shared between callers; the
            // limits are higher than the serializer's defaults.
            get { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 2048 }; }
        }
        /// <summary>
        /// Accepts 1 to 128 ASCII letters, digits, '.', '_' or '-', not ending in a dot; for
        /// example "core.net-4" passes, while "core." and ".." fail.
        /// </summary>
        internal static bool 安全标识(string s) { return !string.IsNullOrEmpty(s) && s.Length <= 128 && s != "." && s != ".." && s.Last() != '.' && s.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-'); }
        /// <summary>
        /// Accepts only forward-slash relative paths whose segments are non-empty, are not "." or
        /// "..", do not end in a dot or space, and contain no control characters; "lib/a.dll"
        /// passes, while "lib//a.dll", "../a" and "lib\\a.dll" fail.
        /// </summary>
        internal static bool 相对路径(string s) { return !string.IsNullOrEmpty(s) && !Path.IsPathRooted(s) && s.IndexOfAny(new[] { '\\', ':', '\0', '<', '>', '"', '|', '?', '*' }) < 0 && s.Split('/').All(x => x.Length > 0 && x != "." && x != ".." && !x.EndsWith(".") && !x.EndsWith(" ") && x.All(c => c >= 32)); }

        internal static string 读取(string path, long limit)
        {
            // The path is checked for reparse points before it is opened, so a link anywhere along
            // it aborts the read.
            检查无链接(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size cap is checked before any decoding, so an oversized file is never read
                // into memory.
                if (stream.Length > limit) throw new InvalidDataException("模块协议文件超限。");
                // Invalid UTF-8 bytes throw instead of being replaced; a byte-order mark may still
                // select another encoding.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Walks from the full path up to the volume root and throws on the first existing
        /// component marked as a reparse point; components that do not exist are skipped.
        /// </summary>
        internal static void 检查无链接(string path)
        {
            string 当前 = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(当前))
            {
                if ((File.Exists(当前) || Directory.Exists(当前)) && (File.GetAttributes(当前) & FileAttributes.ReparsePoint) != 0) throw new IOException("模块路径含重解析点。");
                if (Path.GetPathRoot(当前) == 当前) break;
                当前 = Path.GetDirectoryName(当前);
            }
        }

        internal static bool 哈希相同(byte[] bytes, string expected)
        {
            // The digest becomes uppercase hex without dashes and is compared ignoring case, so a
            // lowercase expected digest also matches.
            using (var sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
        }

        internal static void 验证(FileStream stream, 模块文件 file)
        {
            if (stream.Length != file.size) throw new InvalidDataException("模块文件大小异常。");
            // ComputeHash reads from the current position to the end, so the stream must be at its
            // start when this is called.
            using (var sha = SHA256.Create()) if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("模块文件内容异常。");
            // Rewinds so the caller can read the verified content from the beginning.
            stream.Position = 0;
        }
    }

    /// <summary>
    /// Until disposed, keeps an open handle to each directory from the volume root down to the
    /// given directory.
    /// </summary>
    internal sealed class 模块路径租约 : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct 信息
        {
            internal uint Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
            internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out 信息 information);

        private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();

        internal 模块路径租约(string directory)
        {
            try
            {
                var chain = new Stack<string>();
                // Collects the directory and each of its ancestors; the stack yields them root
                // first.
                for (string current = Path.GetFullPath(directory); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    chain.Push(current);
                    if (Path.GetPathRoot(current) == current) break;
                }
                foreach (string path in chain)
                {
                    var handle = CreateFileW(path, 0x80, 0x3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                    // The handle is stored before it is checked, so the catch below also disposes
                    // a handle that failed the check.
                    handles.Add(handle);
                    信息 info;
                    // The mask keeps the directory and reparse-point attribute bits, so only a
                    // directory that is not a reparse point passes.
                    if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x410) != 0x10)
                        throw new IOException("模块目录身份无效或包含重解析点。");
                }
            }
            catch { Dispose(); throw; }
        }

        internal static FileStream 打开普通文件(string path)
        {
            var handle = CreateFileW(path, 0x80000000, 0x1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            信息 info;
            // Here both bits must be clear: a directory or a reparse point is rejected.
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x410) != 0)
            { handle.Dispose(); throw new IOException("模块文件身份无效、被占用或包含重解析点。"); }
            try { return new FileStream(handle, FileAccess.Read); }
            catch { handle.Dispose(); throw; }
        }

        public void Dispose() { foreach (SafeFileHandle handle in handles) handle.Dispose(); handles.Clear(); }
    }

    internal sealed class 模块运行日志
    {
        private readonly string root;
        internal 模块运行日志(string state) { root = Path.Combine(state, "module-logs"); }

        internal void 记录(模块状态快照 s, string manifest)
        {
            try
            {
                using (var mutex = new Mutex(false, "Local\\Ixlavio-Module-Log"))
                {
                    bool owned;
                    // An abandoned mutex still passes ownership to this thread, so it counts as
                    // acquired.
                    try { owned = mutex.WaitOne(50); } catch (AbandonedMutexException) { owned = true; }
                    // If another writer holds the mutex for longer than 50 ms, this entry is
                    // dropped.
                    if (!owned) return;
                    try
                    {
                        文件规则.检查无链接(root); Directory.CreateDirectory(root);
                        // Names carry a yyyyMMdd date, so ordering by name puts the oldest files
                        // first.
                        var files = new DirectoryInfo(root).GetFiles("module-????????.jsonl").OrderBy(x => x.Name).ToArray();
                        long total = files.Sum(x => x.Length);
                        foreach (FileInfo file in files)
                        {
                            if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // A file is deleted if it is older than seven days or while the
                            // running total is over the cap; deleting the oldest first trims the
                            // history from its oldest end.
                            if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7) || total > 5238784L) { long size = file.Length; file.Delete(); total -= size; }
                        }
                        string path = Path.Combine(root, "module-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                        文件规则.检查无链接(path);
                        // One JSON object per line, appended to the file for the current UTC day.
                        File.AppendAllText(path, 文件规则.Json.Serialize(new
                        {
                            time = DateTime.UtcNow,
                            module = s.模块ID,
                            manifest,
                            generation = s.代次,
                            participation = s.参与.ToString(),
                            file = s.文件.ToString(),
                            dependency = s.依赖.ToString(),
                            activation = s.激活.ToString(),
                            call = s.调用.ToString(),
                            phase = s.阶段,
                            code = s.错误码
                        }) + "\n", new UTF8Encoding(false));
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch { }
        }
    }
}
