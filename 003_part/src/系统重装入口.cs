/*
 * Opens the reinstall window at most once at a time, and builds the coordinator and the
 * preparation request from a context. 打开或激活 keeps one static window reference, restoring and
 * activating an open window instead of creating another. 创建协调器 chooses a disabled coordinator
 * unless disk writes are enabled, and prefers a supplied factory. Otherwise it needs both a task
 * channel and a verification key before using the production factory.
 */
using System;

namespace 系统重装模块;

public static class 系统重装入口
{
    /// <summary>
    /// Cleared by the Closed handler, so the next 打开或激活 creates a fresh window.
    /// </summary>
    private static 微信支付宝收款语音播报.窗口.重装系统? 当前窗口;

    public static void 打开或激活(nint ownerHandle, 系统重装模块上下文 上下文)
    {
        if (上下文 == null) throw new ArgumentNullException(nameof(上下文));
        if (当前窗口 != null)
        {
            if (当前窗口.WindowState == System.Windows.WindowState.Minimized)
                当前窗口.WindowState = System.Windows.WindowState.Normal;
            当前窗口.Activate();
            return;
        }
        当前窗口 = new 微信支付宝收款语音播报.窗口.重装系统(上下文, ownerHandle);
        当前窗口.Closed += 当前窗口已关闭;
        当前窗口.Show();
    }

    private static void 当前窗口已关闭(object? sender, EventArgs e)
    {
        // The handler is detached before the reference is dropped, so the closed window keeps no
        // link back to this class.
        if (当前窗口 != null) 当前窗口.Closed -= 当前窗口已关闭;
        当前窗口 = null;
    }
}

public sealed class 系统重装模块上下文
{
    public string 账号 { get; set; }
    public long 机器码 { get; set; }
    public string 下载目录 { get; set; }
    public Func<微信支付宝收款语音播报.系统重装.I重装系统协调器>? 协调器工厂 { get; set; }
    public renvonix.系统重装.I服务器重装任务通道? 服务器任务通道 { get; set; }
    public System.Security.Cryptography.RSA? 清单验签公钥 { get; set; }
    public bool 启用写盘执行 { get; set; }

    internal 微信支付宝收款语音播报.系统重装.I重装系统协调器 创建协调器()
    {
        // Checked before the factory, so with 启用写盘执行 false even a supplied 协调器工厂 is never called.
        if (!启用写盘执行)
            return new 微信支付宝收款语音播报.系统重装.禁用重装系统协调器(
                "当前构建尚未通过 WinPE 与 VMware Workstation Pro 发布门禁，已禁止写盘和重启。");
        if (协调器工厂 != null) return 协调器工厂();
        if (服务器任务通道 == null || 清单验签公钥 == null)
            return new 微信支付宝收款语音播报.系统重装.禁用重装系统协调器("启用写盘执行时必须同时提供服务器重装任务通道和清单验签公钥。");
        return 微信支付宝收款语音播报.系统重装.生产重装系统协调器工厂.创建(服务器任务通道, 清单验签公钥);
    }

    /// <summary>
    /// A blank download directory falls back to ProgramData\renvonix\系统重装 so every user on the machine
    /// shares one cache.
    /// </summary>
    internal 微信支付宝收款语音播报.系统重装.重装准备请求 创建请求()
    {
        return new 微信支付宝收款语音播报.系统重装.重装准备请求
        {
            账号 = 账号,
            机器码 = 机器码,
            下载目录 = string.IsNullOrWhiteSpace(下载目录)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix", "系统重装")
                : 下载目录
        };
    }
}
