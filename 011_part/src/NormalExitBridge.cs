/*
 * Checks that a process given by id, UTC creation FILETIME and absolute executable path is still
 * that same process, runs in this session and is the only process with its name, then asks it to
 * close itself. It reads 接口.dll beside the executable without running it. If that contract has a
 * one-way 退出软件 operation, it connects over a named pipe, confirms the peer reports the same
 * executable path and sends the exit call. If the contract lacks that operation, it falls back to
 * Restart Manager through 安装维护退出, unless "--require-wcf" was passed. Results are integer codes: 0
 * for success, 2 when a failure happens after the request went out, 1 for a failure before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;

namespace 收钱快报启动器
{
    /// <summary>
    /// The contract Name and Namespace set here, not the C# interface name, form the message
    /// actions, so they must match the service side; the callback lets the service query this
    /// caller.
    /// </summary>
    [ServiceContract(Name="I接口", Namespace="http://tempuri.org/", CallbackContract=typeof(空回调))]
    public interface 退出接口
    {
        [OperationContract]
        string 获取主进程路径();
        /// <summary>
        /// One-way, so the call returns once the message is sent instead of waiting for a reply
        /// from a process that is shutting down.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void 退出软件();
    }

    public interface 空回调
    {
        [OperationContract]
        int Get进程Id();
    }

    /// <summary>
    /// Callbacks are dispatched without a captured synchronization context, so a callback arriving
    /// while 获取主进程路径 is still waiting cannot block on it.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext=false)]
    public sealed class 回调 : 空回调
    {
        public int Get进程Id() { return Process.GetCurrentProcess().Id; }
    }

    public static class 正常退出桥
    {
        private enum 退出能力 { 未知, 旧版, 正常退出 }

        public static int Main(string[] 参数)
        {
            return 执行(参数, "");
        }

        internal static int 执行(string[] 参数, string 地址)
        {
            return 执行(参数, 地址, 安装维护退出.发送);
        }

        /// <summary>
        /// Arguments are pid, creation FILETIME, absolute executable path and an optional fourth
        /// "--require-wcf"; 维护退出 is the fallback used for contracts without an exit operation.
        /// </summary>
        internal static int 执行(string[] 参数, string 地址, Func<Process, long, int> 维护退出)
        {
            int 进程;
            long 时间;
            bool 兼容 = 参数.Length == 4 && 参数[3]=="--require-wcf";
            if((参数.Length != 3 && !兼容) || !int.TryParse(参数[0], out 进程) || !long.TryParse(参数[1], out 时间) || !Path.IsPathRooted(参数[2]))
                return 87;
            DuplexChannelFactory<退出接口> 工厂 = null;
            ICommunicationObject 通道对象 = null;
            bool 已发送 = false;
            try
            {
                using(Process 软件 = Process.GetProcessById(进程))
                {
                    // Comparing the start time in FILETIME ticks rejects a reused pid that now
                    // belongs to a different process; a MainModule access failure throws and
                    // yields 1.
                    if(软件.HasExited || 软件.StartTime.ToUniversalTime().ToFileTimeUtc()!=时间 || 软件.SessionId!=Process.GetCurrentProcess().SessionId || !同路径(软件.MainModule.FileName, 参数[2]))
                        return 5;
                    // Any other process with the same name returns 170, so only a single running
                    // instance is ever asked to exit.
                    foreach(Process 同名 in Process.GetProcessesByName(软件.ProcessName))
                        using(同名)
                            if(同名.Id!=进程)
                                return 170;
                    // The contract is read from the target's own directory, not this program's.
                    退出能力 能力 = 读取退出能力(Path.Combine(Path.GetDirectoryName(参数[2]), "接口.dll"));
                    if(能力==退出能力.未知)
                        return 50;
                    if(能力==退出能力.旧版)
                    {
                        return 兼容 ? 50 : 维护退出(软件, 时间);
                    }
                    // The 3-second open and send timeouts bound the wait when nothing listens on
                    // the pipe.
                    NetNamedPipeBinding 绑定 = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    绑定.OpenTimeout = TimeSpan.FromSeconds(3);
                    绑定.SendTimeout = TimeSpan.FromSeconds(3);
                    工厂 = new DuplexChannelFactory<退出接口>(new InstanceContext(new 回调()), 绑定, new EndpointAddress(地址));
                    退出接口 通道 = 工厂.CreateChannel();
                    通道对象 = (ICommunicationObject)通道;
                    // The first call opens the channel implicitly; the peer must report the same
                    // executable before exit is sent, and the target is checked again in case it
                    // exited meanwhile.
                    if(!同路径(通道.获取主进程路径(), 参数[2]) || 软件.HasExited)
                        return 5;
                    // Set before the call, so an exception during or after sending reports 2,
                    // because the exit may already have been delivered.
                    已发送 = true;
                    通道.退出软件();
                    通道对象.Close(TimeSpan.FromSeconds(2));
                    return 0;
                }
            }
            catch(Exception)
            {
                return 已发送 ? 2 : 1;
            }
            finally
            {
                // Abort runs on every path, releasing the pipe without waiting after early returns
                // and exceptions as well.
                if(通道对象!=null)
                    通道对象.Abort();
                if(工厂!=null)
                    工厂.Abort();
            }
        }

        /// <summary>
        /// Reflection-only loading inspects the contract without running its code; loading from
        /// bytes leaves the file unlocked, and System and System.ServiceModel are loaded first so
        /// attribute types resolve. Any exception gives 未知.
        /// </summary>
        private static 退出能力 读取退出能力(string 接口文件)
        {
            try
            {
                Assembly.ReflectionOnlyLoad(typeof(Uri).Assembly.FullName);
                Assembly.ReflectionOnlyLoad(typeof(OperationContractAttribute).Assembly.FullName);
                Assembly 接口 = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(接口文件));
                Type 类型 = 接口.GetType("renvonix.I接口", false);
                if(类型==null || !类型.IsInterface || !有属性(类型, typeof(ServiceContractAttribute)))
                    return 退出能力.未知;
                MethodInfo 路径 = 类型.GetMethod("获取主进程路径", Type.EmptyTypes);
                if(路径==null || 路径.ReturnType.FullName!="System.String" || !有属性(路径, typeof(OperationContractAttribute)))
                    return 退出能力.未知;
                MethodInfo 退出 = 类型.GetMethod("退出软件", Type.EmptyTypes);
                if(退出==null)
                    return 退出能力.旧版;
                if(退出.ReturnType.FullName!="System.Void")
                    return 退出能力.未知;
                // Attributes are matched by type full name because reflection-only types are not
                // the runtime types; only a named IsOneWay argument equal to true counts.
                foreach(CustomAttributeData 标记 in CustomAttributeData.GetCustomAttributes(退出))
                    if(标记.Constructor.DeclaringType.FullName==typeof(OperationContractAttribute).FullName)
                        foreach(CustomAttributeNamedArgument 参数 in 标记.NamedArguments)
                            if(参数.MemberInfo.Name=="IsOneWay" && Equals(参数.TypedValue.Value, true))
                                return 退出能力.正常退出;
                return 退出能力.未知;
            }
            catch
            {
                return 退出能力.未知;
            }
        }

        private static bool 有属性(MemberInfo 成员, Type 类型)
        {
            foreach(CustomAttributeData 标记 in CustomAttributeData.GetCustomAttributes(成员))
                if(标记.Constructor.DeclaringType.FullName==类型.FullName)
                    return true;
            return false;
        }

        /// <summary>
        /// GetFullPath normalizes both sides before an ordinal case-insensitive compare, so
        /// "C:\App\.\A.EXE" equals "c:\app\a.exe"; null or empty left gives false.
        /// </summary>
        private static bool 同路径(string 左, string 右)
        {
            return !string.IsNullOrEmpty(左) && string.Equals(Path.GetFullPath(左), Path.GetFullPath(右), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class 安装维护退出
    {
        /// <summary>
        /// Pid plus creation FILETIME split into 32-bit halves, the native Restart Manager process
        /// key.
        /// </summary>
        internal struct 进程标识
        {
            internal uint 编号;
            internal uint 创建时间低位;
            internal uint 创建时间高位;
            internal long 创建时间
            {
                // High 1 and low 2 give 4294967298.
                get { return ((long)创建时间高位<<32) | 创建时间低位; }
            }
        }

        internal abstract class 系统接口
        {
            internal abstract int 开始(out uint 会话);
            internal abstract int 登记(uint 会话, 进程标识 目标);
            internal abstract int 读取(uint 会话, out 进程信息[] 列表, out uint 重启原因);
            internal abstract int 关闭(uint 会话);
            internal abstract void 结束(uint 会话);
        }

        private sealed class 本机接口 : 系统接口
        {
            [DllImport("rstrtmgr.dll", CharSet=CharSet.Unicode)]
            private static extern int RmStartSession(out uint 会话, uint 标志, StringBuilder 密钥);
            [DllImport("rstrtmgr.dll", CharSet=CharSet.Unicode)]
            private static extern int RmRegisterResources(uint 会话, uint 文件数, string[] 文件, uint 进程数, [In] 进程标识[] 进程, uint 服务数, string[] 服务);
            [DllImport("rstrtmgr.dll", CharSet=CharSet.Unicode)]
            private static extern int RmGetList(uint 会话, out uint 需要, ref uint 数量, [In,Out] 进程信息[] 列表, out uint 重启原因);
            [DllImport("rstrtmgr.dll")]
            private static extern int RmShutdown(uint 会话, uint 标志, IntPtr 回调);
            [DllImport("rstrtmgr.dll")]
            private static extern int RmEndSession(uint 会话);

            /// <summary>
            /// The session key buffer holds 33 characters and is not read afterward.
            /// </summary>
            internal override int 开始(out uint 会话) { return RmStartSession(out 会话, 0, new StringBuilder(33)); }
            internal override int 登记(uint 会话, 进程标识 目标) { return RmRegisterResources(会话, 0, null, 1, new[]{目标}, 0, null); }
            internal override int 读取(uint 会话, out 进程信息[] 列表, out uint 重启原因)
            {
                列表 = null; 重启原因 = 0;
                uint 需要 = 0, 数量 = 0;
                // At most three calls are made: the first passes no buffer to learn the needed
                // count; on 234 with a count from 1 to 16 a buffer is allocated and the call
                // repeated. Any other result is returned as is.
                for(int 序 = 0; 序 < 3; 序++)
                {
                    int 结果 = RmGetList(会话, out 需要, ref 数量, 列表, out 重启原因);
                    if (结果 == 0)
                    {
                        if(列表 == null) 列表 = new 进程信息[0];
                        // Trims the buffer to the count actually filled, which may be zero.
                        Array.Resize(ref 列表, (int)数量);
                        return 0;
                    }
                    if (结果 != 234 || 需要 == 0 || 需要 > 16) return 结果;
                    数量 = 需要;
                    列表 = new 进程信息[数量];
                }
                return 234;
            }
            internal override int 关闭(uint 会话) { return RmShutdown(会话, 0, IntPtr.Zero); }
            internal override void 结束(uint 会话) { RmEndSession(会话); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        internal struct 进程信息
        {
            internal 进程标识 进程;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
            internal string 名称;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)]
            internal string 服务名;
            internal uint 类型;
            internal uint 状态;
            internal uint 会话;
            [MarshalAs(UnmanagedType.Bool)]
            internal bool 可重启;
        }

        internal static int 发送(Process 目标, long 创建时间)
        {
            return 发送(目标, 创建时间, new 本机接口());
        }

        /// <summary>
        /// Starts a session, registers only the target, requires exactly one matching entry and
        /// then shuts it down; the session is always ended once it has started.
        /// </summary>
        internal static int 发送(Process 目标, long 创建时间, 系统接口 系统)
        {
            uint 会话=0;
            bool 已开始=false;
            bool 已发送=false;
            try
            {
                if(目标.HasExited || 目标.StartTime.ToUniversalTime().ToFileTimeUtc()!=创建时间
                    || 目标.SessionId!=Process.GetCurrentProcess().SessionId)
                    return 5;
                // Creation time 0x0000000100000002 splits into low 2 and high 1.
                进程标识 标识 = new 进程标识();
                标识.编号 = (uint)目标.Id;
                标识.创建时间低位 = (uint)创建时间;
                标识.创建时间高位 = (uint)((ulong)创建时间>>32);
                if(系统.开始(out 会话)!=0)
                    return 1;
                已开始 = true;
                if(系统.登记(会话, 标识)!=0)
                    return 1;
                进程信息[] 确认;
                uint 重启原因;
                int 读取 = 系统.读取(会话, out 确认, out 重启原因);
                // A nonzero restart reason or any count other than one entry is refused.
                if(读取!=0 || 重启原因!=0 || 确认==null || 确认.Length!=1)
                    return 1;
                进程信息 结果 = 确认[0];
                // Confirms Restart Manager resolved the very process that was registered and in
                // the same session.
                if(结果.进程.编号!=标识.编号 || 结果.进程.创建时间!=创建时间 || (int)结果.会话!=目标.SessionId)
                    return 5;
                if(!string.IsNullOrEmpty(结果.服务名))
                    return 5;
                // Entries that carry a service name or have type 3 or 1000 are never shut down.
                if(结果.类型==3 || 结果.类型==1000)
                    return 5;
                // A target that exited by itself already counts as success without calling
                // shutdown.
                if(目标.HasExited)
                    return 0;
                已发送 = true;
                return 系统.关闭(会话)==0 ? 0 : 2;
            }
            catch
            {
                return 已发送 ? 2 : 1;
            }
            finally
            {
                // Errors from ending the session are swallowed so the finally block cannot replace
                // the return code.
                if(已开始)
                    try { 系统.结束(会话); } catch { }
            }
        }
    }
}
