/*
 * Each object pairs one submitted request with the 磁盘清理服务 it belongs to. Internal constructors
 * keep creation inside this assembly.
 */
namespace windows;

/// <summary>磁盘清理单次提交任务。</summary>
public sealed class 磁盘清理任务
{
    internal 磁盘清理任务(磁盘清理服务 所属服务, 磁盘清理请求 请求)
    {
        this.所属服务 = 所属服务;
        this.请求 = 请求;
    }

    internal 磁盘清理服务 所属服务 { get; }

    internal 磁盘清理请求 请求 { get; }
}

/// <summary>微信清理单次提交任务。</summary>
public sealed class 微信清理任务
{
    internal 微信清理任务(磁盘清理服务 所属服务, 微信清理.微信4清理请求 请求)
    {
        this.所属服务 = 所属服务;
        this.请求 = 请求;
    }

    internal 磁盘清理服务 所属服务 { get; }

    internal 微信清理.微信4清理请求 请求 { get; }
}
