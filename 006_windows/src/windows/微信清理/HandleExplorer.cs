using System;
using System.Runtime.InteropServices;

namespace windows.微信清理
{
    internal enum 句柄状态
    {
        完整,
        不完整
    }

    internal sealed class 句柄扫描结果
    {
        public 句柄状态 状态 { get; set; }
        public string 值 { get; set; }
    }

    /// <summary>
    /// 枚举一个进程的句柄（NtQuerySystemInformation 扩展句柄表），复制到本进程后读取类型名和对象名；
    /// 类型相符且取值函数给出非空值时返回该值。有句柄无法复制或读取时结果为不完整。
    /// </summary>
    internal static class HandleExplorer
    {
        private const int 扩展句柄信息 = 64, 对象名信息 = 1, 对象类型信息 = 2;
        private const uint 长度不符 = 0xC0000004;
        private const int 复制句柄权限 = 0x40, 相同权限 = 2;

        internal static 句柄扫描结果 GetHandleResult(int 进程Id, string 类型名, Func<string, string> 取值)
        {
            var 不完整 = new 句柄扫描结果 { 状态 = 句柄状态.不完整 };
            var 进程 = OpenProcess(复制句柄权限, false, 进程Id);
            if (进程 == IntPtr.Zero) return 不完整;
            var 表 = IntPtr.Zero;
            try
            {
                // The table starts at 1 MiB and doubles while the call reports a length mismatch.
                // After the 1 GiB attempt the loop stops, and a non-zero status returns 不完整.
                int 大小 = 1 << 20;
                uint 状态;
                while (true)
                {
                    表 = Marshal.AllocHGlobal(大小);
                    状态 = NtQuerySystemInformation(扩展句柄信息, 表, 大小, out _);
                    if (状态 != 长度不符 || 大小 >= 1 << 30) break;
                    Marshal.FreeHGlobal(表); 表 = IntPtr.Zero; 大小 *= 2;
                }
                if (状态 != 0) return 不完整;
                // SYSTEM_HANDLE_INFORMATION_EX：两个指针宽的头，之后每项为三个指针宽字段加 16 字节。
                long 数量 = Marshal.ReadIntPtr(表).ToInt64();
                int 项大小 = IntPtr.Size * 3 + 16;
                bool 完整 = true;
                for (long i = 0; i < 数量; i++)
                {
                    var 项 = 表 + IntPtr.Size * 2 + (int)(i * 项大小);
                    // The second pointer-wide field is the owning process id and the third is the
                    // handle value. Handles of other processes are skipped.
                    if (Marshal.ReadIntPtr(项, IntPtr.Size).ToInt64() != 进程Id) continue;
                    var 句柄 = Marshal.ReadIntPtr(项, IntPtr.Size * 2);
                    // A handle that cannot be duplicated marks the scan incomplete, but the scan
                    // goes on.
                    if (!DuplicateHandle(进程, 句柄, GetCurrentProcess(), out var 副本, 0, false, 相同权限)) { 完整 = false; continue; }
                    try
                    {
                        var 类型 = 查询名称(副本, 对象类型信息);
                        if (类型 is null) { 完整 = false; continue; }
                        // The comparison is ordinal, so the type name must match case exactly.
                        if (!string.Equals(类型, 类型名, StringComparison.Ordinal)) continue;
                        var 名称 = 查询名称(副本, 对象名信息);
                        if (名称 is null) { 完整 = false; continue; }
                        var 值 = 取值(名称);
                        // The first non-null value returns at once as 完整, even if earlier handles
                        // failed.
                        if (值 is not null) return new 句柄扫描结果 { 状态 = 句柄状态.完整, 值 = 值 };
                    }
                    finally { CloseHandle(副本); }
                }
                return 完整 ? new 句柄扫描结果 { 状态 = 句柄状态.完整 } : 不完整;
            }
            finally
            {
                if (表 != IntPtr.Zero) Marshal.FreeHGlobal(表);
                CloseHandle(进程);
            }
        }

        /// <summary>对象名和类型信息都以 UNICODE_STRING 开头：长度（字节）和指针宽对齐后的缓冲区地址。</summary>
        private static string 查询名称(IntPtr 句柄, int 信息类)
        {
            int 大小 = 0x1000;
            // The second pass uses the size the first call reported. A further failure returns
            // null.
            for (int 次 = 0; 次 < 2; 次++)
            {
                var 缓冲 = Marshal.AllocHGlobal(大小);
                try
                {
                    var 状态 = NtQueryObject(句柄, 信息类, 缓冲, 大小, out var 需要);
                    if (状态 == 长度不符 && 需要 > 大小) { 大小 = 需要; continue; }
                    if (状态 != 0) return null;
                    // Length is in bytes, read as unsigned 16-bit: 10 bytes give 5 UTF-16 chars.
                    // An unnamed object yields "" and still reaches 取值.
                    int 长度 = (ushort)Marshal.ReadInt16(缓冲);
                    var 字符 = Marshal.ReadIntPtr(缓冲, IntPtr.Size);
                    return 长度 == 0 || 字符 == IntPtr.Zero ? "" : Marshal.PtrToStringUni(字符, 长度 / 2);
                }
                finally { Marshal.FreeHGlobal(缓冲); }
            }
            return null;
        }

        [DllImport("ntdll.dll")]
        private static extern uint NtQuerySystemInformation(int 信息类, IntPtr 缓冲, int 长度, out int 返回长度);

        [DllImport("ntdll.dll")]
        private static extern uint NtQueryObject(IntPtr 句柄, int 信息类, IntPtr 缓冲, int 长度, out int 返回长度);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int 权限, bool 继承, int 进程Id);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr 源进程, IntPtr 源句柄, IntPtr 目标进程, out IntPtr 目标句柄, int 权限, bool 继承, int 选项);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr 句柄);
    }
}
