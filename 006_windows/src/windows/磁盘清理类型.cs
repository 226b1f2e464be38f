using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

namespace windows;

/// <summary>
/// 尚未检查 is the first member and so has the value 0, which means a status that is never assigned
/// reads as 尚未检查.
/// </summary>
public enum 磁盘专项状态
{
    尚未检查,
    检查中,
    已完成,
    已清理,
    无需清理,
    待复核
}

public enum 磁盘清理文件问题
{
    未分类,
    文件占用,
    访问受限,
    已不存在,
    目录非空
}

/// <summary>
/// 未开始 has the value 0, so a stop reason that was never set reads as 未开始.
/// </summary>
public enum 磁盘清理停止原因
{
    未开始,
    自动清理已关闭,
    空间正常,
    用户停止,
    等待用户选择,
    时间预算,
    达到自动滞回阈值,
    达到目标,
    候选耗尽,
    异常
}

/// <summary>未完成专项的运行标记：轮次、所在根目录、状态记录路径和根目录所在卷。</summary>
[DataContract]
public sealed class 磁盘清理运行记录
{
    /// <summary>
    /// DataContractJsonSerializer only writes and reads members marked [DataMember], so a property
    /// added without the attribute is not stored.
    /// </summary>
    [DataMember] public string RunId { get; set; }
    [DataMember] public string Root { get; set; }
    [DataMember] public string Report { get; set; }
    [DataMember] public string RootVolume { get; set; }
}

/// <summary>只在手动清理时删除的安装包文件。</summary>
public sealed record 磁盘清理安装包候选
{
    public string 名称 { get; set; }
    public string 路径 { get; set; }
}

public sealed class 磁盘清理扩容结果
{
    public bool 成功 { get; set; }
    public bool 已扩展 { get; set; }
}

public interface I磁盘清理后端
{
    磁盘空间信息 读取系统盘空间();
    IReadOnlyList<磁盘清理目标> 发现目标(bool 忽略年龄);
    IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc);
    磁盘清理文件结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 候选);
}

public interface I磁盘专项反馈后端
{
    磁盘专项反馈 读取专项反馈();
}

public interface I手动Windows组件清理后端
{
    string? 读取组件清理暂缓原因();
    string? 运行手动Windows组件清理(TimeSpan 最长时间, CancellationToken 取消令牌);
}

public interface I磁盘专项恢复后端
{
    /// <summary>包含未到期为 false 时只回答是否有已到恢复时间的未完成专项。</summary>
    bool 有未完成专项(bool 包含未到期);
    void 暂停自动恢复();
    TimeSpan? 安排自动恢复();
}

public interface I磁盘专项清理后端
{
    磁盘专项清理结果 执行专项清理(TimeSpan 时间预算, CancellationToken 取消令牌);
}

public interface I磁盘清理扩容后端
{
    磁盘清理扩容结果 检查并扩展系统分区(string 根目录, CancellationToken 取消令牌);
}

public interface I磁盘清理系统兜底
{
    void 清空回收站(string 根目录);
    void 运行Windows磁盘清理(string 根目录, TimeSpan 最长时间);
    void 启动Windows组件清理();
}

public interface I磁盘清理微信登录保留后端
{
    IReadOnlyList<磁盘清理目标> 发现仅保留登录的微信目标(string 根目录);
}

public interface I磁盘清理可取消枚举后端
{
    IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc,
        int 分页大小, Func<bool> 应停止);
}

public interface I磁盘清理分页枚举后端
{
    IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc,
        int 分页大小, Func<bool> 应停止, ISet<string> 已处理路径);
}

public interface I磁盘清理扫描进度后端
{
    IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 忽略年龄, DateTime 当前时间Utc,
        int 分页大小, Func<bool> 应停止, ISet<string> 已处理路径, Action<string>? 正在浏览);
}

/// <summary>一次 Windows 磁盘清理（计划任务或 cleanmgr 进程）。</summary>
internal interface IWindows磁盘清理作业 : IDisposable
{
    /// <summary>
    /// Returns false when the job is still running after 最长等待时间. 运行Windows磁盘清理 then calls 停止 before
    /// disposing the job.
    /// </summary>
    bool 等待完成(TimeSpan 最长等待时间);
    void 停止();
}

internal interface IWindows清理进程句柄 : IDisposable
{
    bool 已退出 { get; }
    bool 等待退出(int 毫秒);
    bool 关闭主窗口();
    void 强制结束();
}
