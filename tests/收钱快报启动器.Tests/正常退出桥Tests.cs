using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using 收钱快报启动器;
using Xunit;

public class 正常退出桥Tests : IDisposable
{
    readonly string 目录 = Path.Combine(Path.GetTempPath(), "nx" + Guid.NewGuid().ToString("N"));
    readonly string 程序;

    public 正常退出桥Tests()
    {
        Directory.CreateDirectory(目录);
        // The random file name gives the process a name no unrelated process shares, so the
        // same-name check sees only processes started here.
        程序 = Path.Combine(目录, "s" + Guid.NewGuid().ToString("N").Substring(0, 8));
        File.Copy("/bin/sleep", 程序);
    }

    public void Dispose() { Directory.Delete(目录, true); }

    /// <summary>
    /// The 200 ms pause lets the child start before its start time is read.
    /// </summary>
    Process 启动() { var p = Process.Start(程序, "60"); System.Threading.Thread.Sleep(200); return p; }
    /// <summary>
    /// The start time as a UTC FILETIME in decimal, the form 执行 expects as its second argument.
    /// </summary>
    static string 时间(Process p) { using (var q = Process.GetProcessById(p.Id)) return q.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(); }
    string[] 参数(Process p) { return new[] { p.Id.ToString(), 时间(p), 程序 }; }

    void 写接口(string 方法, string 版本 = "1.0")
    {
        var 结果 = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new CompilerParameters(new[] { "System.ServiceModel.dll" }, Path.Combine(目录, "接口" + 版本 + ".dll")),
            "namespace renvonix { [System.ServiceModel.ServiceContract] public interface I接口 { [System.ServiceModel.OperationContract] string 获取主进程路径(); " + 方法 + " } }");
        Assert.False(结果.Errors.HasErrors);
        // 程序集名不同：同名程序集在一个进程里只读取一次。
        File.Copy(结果.PathToAssembly, Path.Combine(目录, "接口.dll"), true);
    }

    [Fact]
    public void 参数不对返回87()
    {
        // 87 for a wrong argument count, a relative path, or a non-numeric process id.
        Assert.Equal(87, 正常退出桥.执行(new[] { "1", "2" }, ""));
        Assert.Equal(87, 正常退出桥.执行(new[] { "1", "2", "相对路径" }, ""));
        Assert.Equal(87, 正常退出桥.执行(new[] { "x", "2", "/a" }, ""));
    }

    [Fact]
    public void 进程身份不符返回5_同名进程返回170()
    {
        using (var p = 启动())
        {
            try
            {
                // A wrong start time or a wrong executable path each give 5.
                Assert.Equal(5, 正常退出桥.执行(new[] { p.Id.ToString(), "1", 程序 }, ""));
                Assert.Equal(5, 正常退出桥.执行(new[] { p.Id.ToString(), 时间(p), "/bin/true" }, ""));
                using (var 同名 = 启动())
                {
                    // A second running copy of the same executable gives 170.
                    Assert.Equal(170, 正常退出桥.执行(参数(p), ""));
                    同名.Kill();
                    同名.WaitForExit();
                }
            }
            finally { p.Kill(); }
        }
    }

    [Fact]
    public void 接口能力决定退出方式()
    {
        using (var p = 启动())
        {
            try
            {
                int 维护次数 = 0;
                Func<Process, long, int> 维护 = (目标, 创建) => { 维护次数++; Assert.Equal(p.Id, 目标.Id); return 42; };
                // With no interface assembly the result is 50, and the maintenance delegate is not
                // called.
                Assert.Equal(50, 正常退出桥.执行(参数(p), "", 维护));
                写接口("");
                // An interface without 退出软件 falls back to the maintenance delegate and returns its
                // result.
                Assert.Equal(42, 正常退出桥.执行(参数(p), "", 维护));
                var 兼容 = new[] { p.Id.ToString(), 时间(p), 程序, "--require-wcf" };
                // --require-wcf forbids that fallback, so the result is 50 and the count stays 1.
                Assert.Equal(50, 正常退出桥.执行(兼容, "", 维护));
                Assert.Equal(1, 维护次数);
                写接口("[System.ServiceModel.OperationContract(IsOneWay=true)] void 退出软件();", "2.0");
                // 地址为空：通道建立失败，尚未发送退出请求。
                Assert.Equal(1, 正常退出桥.执行(参数(p), "", 维护));
                Assert.Equal(1, 维护次数);
            }
            finally { p.Kill(); }
        }
    }

    sealed class 假系统 : 安装维护退出.系统接口
    {
        internal 安装维护退出.进程信息[] 列表;
        internal int 开始结果, 关闭次数, 结束次数;
        internal 安装维护退出.进程标识 登记的;
        internal override int 开始(out uint 会话) { 会话 = 7; return 开始结果; }
        internal override int 登记(uint 会话, 安装维护退出.进程标识 目标) { 登记的 = 目标; return 0; }
        internal override int 读取(uint 会话, out 安装维护退出.进程信息[] 列表, out uint 重启原因) { 列表 = this.列表; 重启原因 = 0; return 0; }
        internal override int 关闭(uint 会话) { 关闭次数++; return 0; }
        internal override void 结束(uint 会话) { 结束次数++; }
    }

    [Fact]
    public void 旧版维护退出_核对后关闭()
    {
        using (var p = 启动())
        {
            try
            {
                long 创建 = long.Parse(时间(p));
                var 系统 = new 假系统();
                // The 64-bit FILETIME is split into low and high 32-bit halves; 创建时间 must
                // recombine them to the same value.
                系统.列表 = new[] { new 安装维护退出.进程信息 { 进程 = new 安装维护退出.进程标识 { 编号 = (uint)p.Id, 创建时间低位 = (uint)创建, 创建时间高位 = (uint)((ulong)创建 >> 32) }, 会话 = (uint)p.SessionId } };
                Assert.Equal(0, 安装维护退出.发送(p, 创建, 系统));
                Assert.Equal(创建, 系统.登记的.创建时间);
                Assert.Equal(1, 系统.关闭次数);
                Assert.Equal(1, 系统.结束次数);
                // An entry with a service name, or a creation time that differs, is refused with
                // 5.
                系统.列表[0].服务名 = "svc";
                Assert.Equal(5, 安装维护退出.发送(p, 创建, 系统));
                Assert.Equal(5, 安装维护退出.发送(p, 创建 + 1, 系统));
                var 失败 = new 假系统 { 开始结果 = 1 };
                // A failed 开始 returns its own code and never reaches 结束.
                Assert.Equal(1, 安装维护退出.发送(p, 创建, 失败));
                Assert.Equal(0, 失败.结束次数);
                // Refused calls do not close anything: the count is still the one from the
                // accepted call.
                Assert.Equal(1, 系统.关闭次数);
            }
            finally { p.Kill(); }
        }
    }
}
