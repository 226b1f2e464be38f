/*
 * Data carriers for a reinstall download request and its progress; the progress setters are
 * assembly-internal.
 */
using System;

namespace renvonix.系统重装;

public sealed class 重装下载请求
{
    public Uri 地址 { get; set; }
    public string 目标路径 { get; set; }
    public long 预期字节数 { get; set; }
    public string 预期Sha256 { get; set; }
    public bool 允许微软官方跨主机重定向 { get; set; }
}

public sealed class 重装下载进度
{
    public long 已下载字节数 { get; internal set; }
    public long 总字节数 { get; internal set; }
}
