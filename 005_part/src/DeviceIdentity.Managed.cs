/*
 * Wraps a native x64 module that works out a machine identity from its physical wired PCI network
 * adapter. Every public method builds an anonymous request carrying v = 1 and an action name,
 * serializes it to UTF-8 JSON, and passes it to the module's single export. It then unwraps the
 * reply's versioned envelope into the requested return type. The module is loaded once, on first
 * use, from the directory of this assembly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace 设备身份
{
    /// <summary>
    /// Candidates are sent as arrays of JSON objects keyed by these property names in the "select"
    /// and "legacy" requests.
    /// </summary>
    public sealed class PCI物理有线网卡候选
    {
        public bool 是物理网卡 { get; set; }
        public ushort? Ndis介质 { get; set; }
        public string 名称 { get; set; }
        public string 制造商 { get; set; }
        public string 服务名 { get; set; }
        public string 来源 { get; set; }
        public string 原始MAC { get; set; }
        public string 规范化MAC { get; set; }
        public string PNP设备ID { get; set; }
        public string 接口Guid { get; set; }
        public uint? 接口序号 { get; set; }
        public string 设备ID { get; set; }
    }

    public sealed class PCI物理网卡永久地址
    {
        public string 实例名称 { get; set; }
        public string 设备Guid { get; set; }
        public string 原始MAC { get; set; }
    }

    /// <summary>
    /// Defaults keep every member non-null, so a failed 获取 still returns an empty MAC, an empty
    /// candidate array and 设备ID 0.
    /// </summary>
    public sealed class PCI物理有线网卡身份结果
    {
        public long 设备ID { get; set; }
        public string 规范化MAC { get; set; } = "";

        public PCI物理有线网卡候选[] 合格候选 { get; set; } = Array.Empty<PCI物理有线网卡候选>();

        public string 查询异常 { get; set; } = "";
    }

    public static class 设备身份服务
    {
        /// <summary>
        /// The Lazy lets only one thread run 加载接口. If loading throws, Lazy caches that exception
        /// and rethrows it on every later call.
        /// </summary>
        private static readonly Lazy<执行接口> 原生执行 = new Lazy<执行接口>(加载接口, true);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr 加载模块(string path, IntPtr reserved, uint flags);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern IntPtr 查找入口(IntPtr module, string name);

        private static 执行接口 加载接口()
        {
            if (!Environment.Is64BitProcess)
                throw new PlatformNotSupportedException("设备身份模块仅支持 x64 进程");
            var dll = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(设备身份服务).Assembly.Location),
                "DeviceIdentity.dll");
            // Flag 0x8 is LOAD_WITH_ALTERED_SEARCH_PATH, so the DLL's own dependencies are
            // searched from its directory.
            var module = 加载模块(dll, IntPtr.Zero, 0x00000008u);
            if (module == IntPtr.Zero)
            {
                var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(
                    error,
                    "无法加载独立设备身份模块；路径=" + dll + "；Win32错误=" + error + "；系统说明=" + new System.ComponentModel.Win32Exception(error).Message
                );
            }
            // A missing export is reported as an interface version mismatch rather than a load
            // failure.
            var proc = 查找入口(module, "DeviceIdentityExecute");
            if (proc == IntPtr.Zero) throw new EntryPointNotFoundException("设备身份接口版本不匹配");
            return (执行接口)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(proc, typeof(执行接口));
        }

        /// <summary>
        /// The native side returns 0 on success and reports in required how many output bytes it
        /// wrote.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate uint 执行接口(byte[] input, uint inputLength, byte[] output, uint capacity, out uint required);

        private static T 调用<T>(object request)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 1024 * 1024,
                RecursionLimit = 24,
            };
            var inputJson = serializer.Serialize(request);
            var input = Encoding.UTF8.GetBytes(inputJson);
            if (input.Length > 1024 * 1024) throw new ArgumentException("设备身份输入过大");
            // The output buffer is a fixed 1 MiB and is never grown. A reply needing more is
            // rejected below rather than retried.
            var output = new byte[1024 * 1024];
            uint required;
            var status = 原生执行.Value(input, (uint)input.Length, output, (uint)output.Length, out required);
            if (status != 0)
                throw new System.ComponentModel.Win32Exception((int)status, "原生设备身份调用失败；状态码=" + status);
            // For example, a required of 0 or 2,000,000 bytes is treated as a malformed reply.
            if (required == 0 || required > (uint)output.Length) throw new System.IO.InvalidDataException("原生设备身份响应大小无效");
            // The decoder emits no BOM and throws on invalid UTF-8 instead of substituting
            // characters.
            var text = new UTF8Encoding(false, true).GetString(output, 0, (int)required);
            var envelope = serializer.Deserialize<Dictionary<string, object>>(text);
            // The reply must be {"v":1,"result":...}, and only the result part is converted to T.
            if (envelope == null || !envelope.ContainsKey("v") || Convert.ToInt32(envelope["v"]) != 1 || !envelope.ContainsKey("result"))
                throw new System.IO.InvalidDataException("原生设备身份响应版本无效");
            return serializer.ConvertToType<T>(envelope["result"]);
        }

        public static PCI物理有线网卡身份结果 获取()
        {
            // Any exception, including a failure to load the module, is turned into a result whose
            // 查询异常 holds the full exception text.
            try { return 调用<PCI物理有线网卡身份结果>(new { v = 1, action = "query" }); }
            catch (Exception exception) { return new PCI物理有线网卡身份结果 { 查询异常 = exception.ToString() }; }
        }

        /// <summary>
        /// Unlike 获取, these helpers let load, status and format exceptions reach the caller.
        /// </summary>
        public static string 规范化MAC(string value) => 调用<string>(new { v = 1, action = "normalize", value });
        public static Int64 从规范化MAC生成设备ID(string value) => 调用<Int64>(new { v = 1, action = "hash", value });
        public static PCI物理有线网卡身份结果 从候选选择(IEnumerable<PCI物理有线网卡候选> candidates) =>
            调用<PCI物理有线网卡身份结果>(new { v = 1, action = "select", candidates });
        public static PCI物理有线网卡身份结果 从旧系统候选选择(IEnumerable<PCI物理有线网卡候选> candidates, IEnumerable<PCI物理网卡永久地址> addresses) =>
            调用<PCI物理有线网卡身份结果>(new { v = 1, action = "legacy", candidates, addresses });
        public static bool 是Windows7物理网络接口(bool? physical, string pnp) => 调用<bool>(new { v = 1, action = "win7Physical", physical, pnp });
        public static ushort? 转换Win32介质(ushort? medium) => 调用<ushort?>(new { v = 1, action = "win32Medium", medium });
        public static bool 是MSFT物理网络接口(bool? hardware, bool? virtualAdapter, uint? medium) => 调用<bool>(new { v = 1, action = "msftPhysical", hardware, virtualAdapter, medium });
    }
}
