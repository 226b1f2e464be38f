/*
 * Runs a one-time Windows reinstall in two calls on the same instance. 准备Async probes the system
 * disk, fetches a signed task from the server and checks it against that disk, plans the staging
 * regions, and downloads and verifies every artifact. It renews the task if it expires within 15
 * minutes, writes the task file, and stores a private snapshot of the staging request keyed by the
 * result it returns. 确认并安排 takes that result and the exact confirmation text and checks the result
 * against the snapshot. It then recovers any unfinished transaction, re-verifies the local files,
 * prepares staging, schedules a one-time boot and requests a reboot, rolling staging back if a
 * step from preparation onward fails. The other classes forward calls to download, task, staging
 * and boot services, or reject both calls when the feature is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using windows.系统重装;
using renvonix.系统重装;

namespace 微信支付宝收款语音播报.系统重装
{
    /// <summary>
    /// 一次获取签名任务并安排不可回滚重装的唯一协调器。按钮态只能决定是否允许，绝不是安全边界。
    /// </summary>
    public sealed class 重装系统协调器 : I重装系统协调器, IDisposable
    {
        /// <summary>
        /// Minimum validity that must remain before irreversible work. It is checked after
        /// downloads, where it triggers renewal, and again just before scheduling. For example,
        /// with now at 10:00, a task expiring at 10:10 counts as too close because 10:10 &lt;=
        /// 10:15.
        /// </summary>
        private static readonly TimeSpan 危险操作最小剩余有效期 = TimeSpan.FromMinutes(15);
        private readonly I重装运行环境 运行环境;
        private readonly I重装任务获取器 任务获取器;
        private readonly I重装文件获取器 文件获取器;
        private readonly I重装任务目录准备器 任务目录准备器;
        private readonly I重装任务文件写入器 任务文件写入器;
        private readonly I重装本地制品验证器 本地制品验证器;
        private readonly I重装事务门禁 事务门禁;
        private readonly I重装暂存事务 暂存事务;
        private readonly I重装启动事务 启动事务;
        private readonly I系统重启请求器 重启请求器;
        private readonly IDisposable 释放资源;
        private readonly System.Func<DateTime> 读取当前Utc;
        /// <summary>
        /// Per-instance identity stamped into every result, so 确认并安排 rejects results issued by a
        /// different coordinator.
        /// </summary>
        private readonly Guid 标识 = Guid.NewGuid();
        private readonly object 安排锁 = new object();
        /// <summary>
        /// Maps each issued result to its private snapshot. Because the snapshot keeps its own copy
        /// of the staging request, edits made later to the result's 暂存请求 are detected instead of
        /// executed.
        /// </summary>
        private readonly Dictionary<重装准备结果, 重装执行快照> 执行快照 = new Dictionary<重装准备结果, 重装执行快照>();
        /// <summary>
        /// 0 while alive and 1 after Dispose. It is swapped atomically so the owned resource is
        /// released at most once.
        /// </summary>
        private int 已释放;

        public 重装系统协调器(I重装运行环境 运行环境, I重装任务获取器 任务获取器, I重装文件获取器 文件获取器,
            I重装任务目录准备器 任务目录准备器, I重装任务文件写入器 任务文件写入器, I重装本地制品验证器 本地制品验证器,
            I重装事务门禁 事务门禁, I重装暂存事务 暂存事务, I重装启动事务 启动事务, I系统重启请求器 重启请求器,
            System.Func<DateTime> 读取当前Utc = null, IDisposable 释放资源 = null)
        {
            this.运行环境 = 运行环境 ?? throw new ArgumentNullException(nameof(运行环境));
            this.任务获取器 = 任务获取器 ?? throw new ArgumentNullException(nameof(任务获取器));
            this.文件获取器 = 文件获取器 ?? throw new ArgumentNullException(nameof(文件获取器));
            this.任务目录准备器 = 任务目录准备器 ?? throw new ArgumentNullException(nameof(任务目录准备器));
            this.任务文件写入器 = 任务文件写入器 ?? throw new ArgumentNullException(nameof(任务文件写入器));
            this.本地制品验证器 = 本地制品验证器 ?? throw new ArgumentNullException(nameof(本地制品验证器));
            this.事务门禁 = 事务门禁 ?? throw new ArgumentNullException(nameof(事务门禁));
            this.暂存事务 = 暂存事务 ?? throw new ArgumentNullException(nameof(暂存事务));
            this.启动事务 = 启动事务 ?? throw new ArgumentNullException(nameof(启动事务));
            this.重启请求器 = 重启请求器 ?? throw new ArgumentNullException(nameof(重启请求器));
            // Injectable clock used for every expiry comparison. Without one, the current UTC time
            // is read on each check.
            this.读取当前Utc = 读取当前Utc ?? (() => DateTime.UtcNow);
            this.释放资源 = 释放资源;
        }

        public void Dispose()
        {
            // Only the first caller sees 0 and disposes; later calls return at once.
            if (Interlocked.Exchange(ref 已释放, 1) != 0) return;
            释放资源?.Dispose();
        }

        private void 检查未释放()
        {
            // Checked only at the start of each public operation, so it does not interrupt a call
            // that is already running.
            if (Volatile.Read(ref 已释放) != 0) throw new ObjectDisposedException("重装系统协调器");
        }

        public async Task<重装准备结果> 准备Async(
            重装准备请求 请求, CancellationToken 取消令牌, IProgress<重装协调进度> 进度)
        {
            检查未释放();
            验证准备请求(请求);
            取消令牌.ThrowIfCancellationRequested();
            报告(进度, 重装协调阶段.检查环境, "正在确认系统盘和运行环境");
            // The environment is read once here. The same values feed the server capabilities, the
            // task checks and the partition planner.
            var 系统盘 = 运行环境.探测系统盘();
            long 内存字节数 = 运行环境.读取内存字节数();
            long 可收缩字节数 = 运行环境.读取系统卷可收缩字节数();
            int 物理扇区字节数 = 运行环境.读取物理扇区字节数();
            string 系统卷盘符 = 运行环境.读取系统卷盘符();
            取消令牌.ThrowIfCancellationRequested();
            报告(进度, 重装协调阶段.获取任务, "正在从服务器获取重装镜像任务");
            // The capabilities are always declared as x64 with UEFI and without BootEx. Only the
            // disk identity and memory size come from the probe.
            var 客户端能力 = new 重装客户端能力
            {
                架构 = "x64",
                系统盘字节数 = 系统盘.字节数,
                系统盘唯一Id = 系统盘.唯一Id,
                系统盘序列号 = 系统盘.规范化序列号,
                系统盘分区样式 = 系统盘.分区样式,
                内存字节数 = 内存字节数,
                是Uefi = true,
                支持BootEx = false
            };
            // A missing task or manifest is rejected as invalid data before any directory is
            // created or any download starts.
            var 任务 = 任务获取器.获取(请求.账号, 请求.机器码, 客户端能力) ??
                throw new InvalidDataException("服务器没有返回有效的系统重装任务。");
            if (任务.清单 == null) throw new InvalidDataException("服务器没有返回有效的系统重装任务。");
            验证任务要求(任务.清单, 系统盘, 内存字节数);
            // The sum is computed with overflow checking; see 求和驱动大小.
            long 驱动字节数 = 求和驱动大小(任务.清单.驱动包);
            // Every planned size comes from the signed manifest. The resulting image and boot
            // regions and the shrink amount are copied into the staging request below.
            var 规划 = 重装分区规划器.规划(new 重装分区规划输入
            {
                磁盘字节数 = 系统盘.字节数, 可收缩字节数 = 可收缩字节数,
                镜像文件字节数 = 任务.清单.安装包字节数, WinPe文件字节数 = 任务.清单.WinPe字节数,
                驱动文件字节数 = 驱动字节数, 首次启动文件字节数 = 任务.清单.首次启动字节数,
                暂存冗余字节数 = 任务.清单.暂存冗余字节数,
                最小磁盘字节数 = 任务.清单.最小磁盘字节数, 物理扇区字节数 = 物理扇区字节数
            });
            // The directory name comes from the server's task number run through 规范化目录名, so that
            // value never reaches the path unfiltered.
            string 任务目录 = 任务目录准备器.创建并保护(请求.下载目录, 规范化目录名(任务.清单.任务编号));
            var 下载项 = 创建下载项(任务.清单, 任务目录);
            // Each staging artifact records only the file name of its download target, which is
            // relative to the task directory, together with the expected size and hash.
            var 暂存制品 = 下载项.Select(项 => new 重装暂存制品
            {
                相对路径 = Path.GetFileName(项.请求.目标路径),
                字节数 = 项.请求.预期字节数,
                Sha256 = 项.请求.预期Sha256
            }).ToArray();
            // Progress is reported as the bytes of items already finished plus the current item's
            // downloaded bytes. With items of 100 and 50 bytes, reading 30 bytes into the second
            // item reports 130 of 150.
            long 总字节数 = 下载项.Sum(项 => 项.请求.预期字节数);
            long 已完成字节数 = 0;
            foreach (var 项 in 下载项)
            {
                取消令牌.ThrowIfCancellationRequested();
                long 当前项之前 = 已完成字节数;
                报告(进度, 重装协调阶段.下载文件, "正在下载并校验 " + 项.显示名称, 已完成字节数, 总字节数);
                await 文件获取器.下载Async(项.请求, 取消令牌, new 文件下载进度(值 =>
                {
                    // Checked addition, so a byte count that overflows throws instead of reporting
                    // a wrapped total.
                    报告(进度, 重装协调阶段.下载文件, "正在下载并校验 " + 项.显示名称, checked(当前项之前 + 值.已下载字节数), 总字节数);
                })).ConfigureAwait(false);
                已完成字节数 = checked(已完成字节数 + 项.请求.预期字节数);
            }
            // Downloads can run long, so the expiry is re-checked once they finish. A renewed task
            // must pass the same disk checks and match the deployment content, which lets the
            // files already verified be reused. Only then does it replace the original, so the
            // task file carries the renewed signature and expiry.
            if (任务.清单.过期Utc <= 读取当前Utc().Add(危险操作最小剩余有效期))
            {
                取消令牌.ThrowIfCancellationRequested();
                报告(进度, 重装协调阶段.获取任务, "下载完成，正在续签系统重装任务", 总字节数, 总字节数);
                var 续签任务 = 任务获取器.获取(请求.账号, 请求.机器码, 客户端能力);
                if (续签任务 == null || 续签任务.清单 == null || 续签任务.清单.过期Utc <= 读取当前Utc().Add(危险操作最小剩余有效期))
                    throw new InvalidDataException("服务器没有返回有效的续签系统重装任务。");
                验证任务要求(续签任务.清单, 系统盘, 内存字节数);
                if (!部署内容一致(任务.清单, 续签任务.清单))
                    throw new InvalidDataException("续签任务的系统镜像或部署要求已经变化，请重新检查并下载。");
                任务 = 续签任务;
            }
            // Written after any renewal, so the file holds the final manifest JSON and signature.
            // Driver names reuse the driver-NNN.zip numbering from 创建下载项 and must stay in step
            // with it.
            任务文件写入器.写入(new 重装任务文件内容
            {
                任务目录 = 任务目录, 任务编号 = 任务.清单.任务编号,
                清单Json = 任务.清单Json, 清单签名Base64 = 任务.清单签名Base64, 机器码 = 请求.机器码,
                目标磁盘号 = 系统盘.磁盘号,
                目标磁盘唯一Id = 系统盘.唯一Id, 目标磁盘序列号 = 系统盘.规范化序列号, 目标磁盘字节数 = 系统盘.字节数,
                安装包字节数 = 任务.清单.安装包字节数, 安装包Sha256 = 任务.清单.安装包Sha256,
                WinPe字节数 = 任务.清单.WinPe字节数, WinPeSha256 = 任务.清单.WinPeSha256,
                首次启动字节数 = 任务.清单.首次启动字节数, 首次启动Sha256 = 任务.清单.首次启动Sha256,
                驱动包 = 任务.清单.驱动包.Select((项, 索引) => new 重装任务驱动文件
                {
                    路径 = "driver-" + (索引 + 1).ToString("D3") + ".zip",
                    字节数 = 项.字节数, Sha256 = 项.Sha256
                }).ToArray()
            });
            var 暂存请求 = new 重装暂存请求
            {
                目标磁盘号 = 系统盘.磁盘号,
                目标磁盘唯一Id = 系统盘.唯一Id, 目标磁盘序列号 = 系统盘.规范化序列号, 目标磁盘字节数 = 系统盘.字节数,
                系统卷盘符 = 系统卷盘符, 需要收缩字节数 = 规划.暂存所需收缩字节数,
                镜像暂存字节数 = 规划.镜像暂存区.长度字节, 启动暂存字节数 = 规划.启动暂存区.长度字节,
                镜像暂存起始字节 = 规划.镜像暂存区.起始字节, 启动暂存起始字节 = 规划.启动暂存区.起始字节,
                任务目录 = 任务目录,
                制品 = 暂存制品
            };
            报告(进度, 重装协调阶段.等待确认, "下载和校验完成，等待最终确认", 总字节数, 总字节数);
            // The UI must send this exact text back to 确认并安排.
            var 结果 = new 重装准备结果
            {
                协调器标识 = 标识, 任务 = 任务, 系统盘 = 系统盘, 分区规划 = 规划,
                暂存请求 = 暂存请求,
                确认文本 = "清空系统盘",
                已校验文件 = 下载项.Select(项 => 项.请求.目标路径).ToArray()
            };
            // Dictionary.Add throws if the same result key is already present.
            lock (安排锁)
            {
                执行快照.Add(结果, new 重装执行快照(任务.清单.任务编号, 任务.清单.过期Utc, 暂存请求));
            }
            return 结果;
        }

        /// <summary>
        /// The result must come from 准备Async on this instance. The confirmation must match
        /// ordinally, so case or extra whitespace is rejected before any disk work.
        /// </summary>
        public void 确认并安排(重装准备结果 结果, string 确认文本)
        {
            检查未释放();
            if (结果 == null) throw new ArgumentNullException(nameof(结果));
            if (结果.协调器标识 != 标识) throw new InvalidOperationException("重装准备结果不属于当前协调器。");
            if (!string.Equals(确认文本, "清空系统盘", StringComparison.Ordinal))
                throw new InvalidOperationException("确认文本不正确，未执行任何磁盘操作。");
            // The whole schedule runs under the lock, so two calls with the same result cannot
            // both pass the 已安排 check.
            lock (安排锁)
            {
                if (!执行快照.TryGetValue(结果, out var 快照)) throw new InvalidOperationException("重装准备结果没有对应的私有执行快照。");
                if (快照.已安排) throw new InvalidOperationException("该重装任务已经安排，不能重复执行。");
                if (!快照.匹配(结果)) throw new InvalidOperationException("重装准备结果已被修改，未执行任何磁盘操作。");
                var 请求 = 快照.创建请求();
                var 事务登记 = new 重装事务登记
                {
                    任务编号 = 快照.任务编号,
                    任务目录 = 请求.任务目录,
                    目标磁盘号 = 请求.目标磁盘号,
                    目标磁盘唯一Id = 请求.目标磁盘唯一Id,
                    目标磁盘序列号 = 请求.目标磁盘序列号,
                    目标磁盘字节数 = 请求.目标磁盘字节数
                };
                // An unfinished earlier transaction is rolled back first. The rollback uses this
                // snapshot's disk and region values but the old registration's task directory.
                事务门禁.恢复未完成事务(事务登记, 旧登记 =>
                {
                    var 恢复请求 = 快照.创建请求();
                    恢复请求.任务目录 = 旧登记.任务目录;
                    暂存事务.回滚(恢复请求);
                });
                // On success the lease is disposed without 清除; only the failure paths clear it
                // explicitly.
                using (var 事务租约 = 事务门禁.开始(事务登记))
                {
                    try
                    {
                        // Re-checked under the lock because time passes between preparation and
                        // confirmation.
                        if (快照.过期Utc <= 读取当前Utc().Add(危险操作最小剩余有效期))
                            throw new InvalidOperationException("系统重装任务已经过期或剩余有效期不足 15 分钟，请重新续签并复用已校验文件。");
                        var 危险请求 = 快照.创建请求();
                        // Verification uses the snapshot's artifact list, not the one on the
                        // caller-held result.
                        本地制品验证器.验证(危险请求.任务目录, 危险请求.制品);
                        事务租约.记录阶段("制品已复核");
                        // Both flags are set before staging starts. A failure in staging, boot
                        // scheduling or the reboot request therefore takes the rollback path. An
                        // earlier failure, such as expiry or verification, only clears the lease.
                        快照.已安排 = true;
                        结果.已安排 = true;
                        // Each service receives a fresh copy from 创建请求, so a callee that mutates
                        // its request cannot alter the snapshot.
                        暂存事务.准备(快照.创建请求());
                        事务租约.记录阶段("暂存区已准备");
                        启动事务.安排一次性启动(快照.创建请求());
                        事务租约.记录阶段("一次性启动已安排，等待重启");
                        重启请求器.请求正常重启();
                    }
                    catch (Exception 失败)
                    {
                        if (!结果.已安排)
                        {
                            事务租约.清除();
                            throw;
                        }
                        // Rollback runs first and the lease is cleared only after it succeeds. If
                        // rollback throws, the lease stays and both exceptions are aggregated.
                        // 快照.已安排 remains true either way, so this result can never be scheduled
                        // again.
                        try
                        {
                            暂存事务.回滚(快照.创建请求());
                            事务租约.清除();
                        }
                        catch (Exception 回滚失败)
                        {
                            throw new AggregateException("系统重装安排失败，且自动回滚未能全部完成。活动事务已保留，请勿重启电脑。", 失败, 回滚失败);
                        }
                        // Reset only after a complete rollback, so the caller-visible flag
                        // reflects that nothing is left scheduled.
                        结果.已安排 = false;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a null request, a blank account or download directory, and a machine code of
        /// zero or less.
        /// </summary>
        private static void 验证准备请求(重装准备请求 请求)
        {
            if (请求 == null) throw new ArgumentNullException(nameof(请求));
            if (string.IsNullOrWhiteSpace(请求.账号)) throw new ArgumentException("账号不能为空。", nameof(请求));
            if (请求.机器码 <= 0) throw new ArgumentOutOfRangeException(nameof(请求), "机器码必须大于零。");
            if (string.IsNullOrWhiteSpace(请求.下载目录)) throw new ArgumentException("下载目录不能为空。", nameof(请求));
        }

        /// <summary>
        /// The manifest must declare UEFI only and name exactly this disk by unique id, serial,
        /// size and partition style. A disk or memory below the minimum throws
        /// InvalidOperationException rather than InvalidDataException.
        /// </summary>
        private static void 验证任务要求(重装任务清单 清单, windows.系统重装.系统盘探测结果 系统盘, long 内存字节数)
        {
            if (!清单.仅Uefi) throw new InvalidDataException("服务器任务未声明仅支持 UEFI，客户端拒绝执行。");
            if (!string.Equals(清单.目标磁盘唯一Id, 系统盘.唯一Id, StringComparison.Ordinal) ||
                !string.Equals(清单.目标磁盘序列号, 系统盘.规范化序列号, StringComparison.Ordinal) ||
                清单.目标磁盘字节数 != 系统盘.字节数 ||
                !string.Equals(清单.目标磁盘分区样式, 系统盘.分区样式, StringComparison.Ordinal))
                throw new InvalidDataException("签名任务的目标磁盘与当前系统盘身份不一致。");
            if (系统盘.字节数 < 清单.最小磁盘字节数) throw new InvalidOperationException("系统盘容量低于镜像要求。");
            if (内存字节数 < 清单.最小内存字节数) throw new InvalidOperationException("物理内存低于镜像要求。");
        }

        /// <summary>
        /// A null list counts as zero bytes. A checked overflow is rethrown as InvalidDataException
        /// so it is reported like other bad task data.
        /// </summary>
        private static long 求和驱动大小(IReadOnlyList<renvonix.系统重装.重装驱动包> 驱动包)
        {
            try
            {
                return (驱动包 ?? Array.Empty<renvonix.系统重装.重装驱动包>()).Aggregate(0L, (总数, 项) => checked(总数 + 项.字节数));
            }
            catch (OverflowException exception)
            {
                throw new InvalidDataException("驱动包总大小溢出。", exception);
            }
        }

        /// <summary>
        /// Every deployment field is compared, but download addresses are not, so a renewal may
        /// change where files come from but not what they are. Drivers are compared by position
        /// using size and hash only. A null driver list equals an empty one.
        /// </summary>
        private static bool 部署内容一致(重装任务清单 左, 重装任务清单 右)
        {
            if (左.机器码 != 右.机器码 ||
                !string.Equals(左.目标磁盘唯一Id, 右.目标磁盘唯一Id, StringComparison.Ordinal) ||
                !string.Equals(左.目标磁盘序列号, 右.目标磁盘序列号, StringComparison.Ordinal) ||
                左.目标磁盘字节数 != 右.目标磁盘字节数 ||
                !string.Equals(左.目标磁盘分区样式, 右.目标磁盘分区样式, StringComparison.Ordinal) ||
                !string.Equals(左.系统名称, 右.系统名称, StringComparison.Ordinal) ||
                !string.Equals(左.架构, 右.架构, StringComparison.Ordinal) ||
                左.镜像索引 != 右.镜像索引 || 左.安装包字节数 != 右.安装包字节数 ||
                !string.Equals(左.安装包Sha256, 右.安装包Sha256, StringComparison.Ordinal) ||
                左.WinPe字节数 != 右.WinPe字节数 ||
                !string.Equals(左.WinPeSha256, 右.WinPeSha256, StringComparison.Ordinal) || !string.Equals(左.WinPeBuild, 右.WinPeBuild, StringComparison.Ordinal) ||
                !string.Equals(左.Uefi证书颁发机构, 右.Uefi证书颁发机构, StringComparison.Ordinal) ||
                左.使用BootEx != 右.使用BootEx ||
                左.最小磁盘字节数 != 右.最小磁盘字节数 || 左.最小内存字节数 != 右.最小内存字节数 ||
                左.暂存冗余字节数 != 右.暂存冗余字节数 || 左.仅Uefi != 右.仅Uefi ||
                左.首次启动字节数 != 右.首次启动字节数 ||
                !string.Equals(左.首次启动Sha256, 右.首次启动Sha256, StringComparison.Ordinal)) return false;
            var 左驱动 = 左.驱动包 ?? Array.Empty<renvonix.系统重装.重装驱动包>();
            var 右驱动 = 右.驱动包 ?? Array.Empty<renvonix.系统重装.重装驱动包>();
            if (左驱动.Count != 右驱动.Count) return false;
            for (int i = 0; i < 左驱动.Count; i++)
                if (左驱动[i].字节数 != 右驱动[i].字节数 || !string.Equals(左驱动[i].Sha256, 右驱动[i].Sha256, StringComparison.Ordinal))
                    return false;
            return true;
        }

        /// <summary>
        /// Fixed order: the ISO, then WinPE, then drivers numbered from 001, then the bootstrap.
        /// The third driver (i = 2) becomes driver-003.zip. Only the ISO permits cross-host
        /// redirects.
        /// </summary>
        private static List<下载项> 创建下载项(重装任务清单 清单, string 任务目录)
        {
            var 项 = new List<下载项>
            {
                新建下载项("Windows 原版 ISO", 清单.安装包地址, Path.Combine(任务目录, "windows-install.iso"), 清单.安装包字节数, 清单.安装包Sha256, true),
                新建下载项("WinPE", 清单.WinPe地址, Path.Combine(任务目录, "ixlavio-winre.wim"), 清单.WinPe字节数, 清单.WinPeSha256)
            };
            for (int i = 0; i < 清单.驱动包.Count; i++)
            {
                var 驱动 = 清单.驱动包[i];
                项.Add(新建下载项(驱动.名称, 驱动.地址, Path.Combine(任务目录, "driver-" + (i + 1).ToString("D3") + ".zip"), 驱动.字节数, 驱动.Sha256));
            }
            项.Add(新建下载项("首次启动收尾器", 清单.首次启动地址, Path.Combine(任务目录, "ixlavio-bootstrap.exe"), 清单.首次启动字节数, 清单.首次启动Sha256));
            return 项;
        }

        private static 下载项 新建下载项(string 名称, Uri 地址, string 路径, long 字节数, string Sha256, bool 允许微软官方跨主机重定向 = false)
            => new 下载项
            {
                显示名称 = 名称,
                请求 = new 重装下载请求
                {
                    地址 = 地址, 目标路径 = 路径, 预期字节数 = 字节数,
                    预期Sha256 = Sha256,
                    允许微软官方跨主机重定向 = 允许微软官方跨主机重定向
                }
            };

        /// <summary>
        /// Every character that is not a letter, digit, '-' or '_' becomes '_', and leading and
        /// trailing underscores are trimmed. For example, "/a.b/" becomes "_a_b_" and then "a_b". A
        /// number made only of symbols trims to empty and throws. The result is cut to 80
        /// characters.
        /// </summary>
        private static string 规范化目录名(string 任务编号)
        {
            string 安全名 = new string(任务编号.Select(项 => char.IsLetterOrDigit(项) || 项 == '-' || 项 == '_' ? 项 : '_').ToArray());
            var 结果 = 安全名.Trim('_');
            if (结果.Length == 0) throw new InvalidDataException("任务编号不能形成安全的本地目录名。");
            return 结果.Length <= 80 ? 结果 : 结果.Substring(0, 80);
        }

        /// <summary>
        /// A null progress sink is ignored. Stages without byte counts report 0 of 0.
        /// </summary>
        private static void 报告(IProgress<重装协调进度> 进度, 重装协调阶段 阶段, string 说明, long 已完成 = 0, long 总数 = 0)
        {
            if (进度 == null) return;
            进度.Report(new 重装协调进度 { 阶段 = 阶段, 说明 = 说明, 已完成字节数 = 已完成, 总字节数 = 总数 });
        }

        /// <summary>
        /// Wraps a lambda as IProgress so each download's byte counts can be offset by the bytes
        /// already completed.
        /// </summary>
        private sealed class 文件下载进度 : IProgress<renvonix.系统重装.重装下载进度>
        {
            private readonly Action<renvonix.系统重装.重装下载进度> 回调;
            public 文件下载进度(Action<renvonix.系统重装.重装下载进度> 回调) { this.回调 = 回调; }
            public void Report(renvonix.系统重装.重装下载进度 value) { 回调(value); }
        }

        /// <summary>
        /// Private record of what was prepared: task number, expiry, and a staging request that
        /// only this class can reach.
        /// </summary>
        private sealed class 重装执行快照
        {
            private readonly windows.系统重装.重装暂存请求 请求;

            public 重装执行快照(string 任务编号, DateTime 过期Utc, windows.系统重装.重装暂存请求 请求)
            {
                this.任务编号 = 任务编号;
                this.过期Utc = 过期Utc;
                // The request is copied on construction and again in 创建请求, so neither caller edits
                // nor callee edits reach the stored copy.
                this.请求 = 复制请求(请求);
            }

            public string 任务编号 { get; }
            public DateTime 过期Utc { get; }
            public bool 已安排 { get; set; }
            public windows.系统重装.重装暂存请求 创建请求() { return 复制请求(请求); }

            /// <summary>
            /// True only when the result still carries the same task number, the same expiry and a
            /// field-for-field equal staging request. Any null task or manifest yields false.
            /// </summary>
            public bool 匹配(重装准备结果 结果)
            {
                if (结果.任务 == null || 结果.任务.清单 == null || !string.Equals(结果.任务.清单.任务编号, 任务编号, StringComparison.Ordinal) || 结果.任务.清单.过期Utc != 过期Utc)
                    return false;
                return 请求一致(请求, 结果.暂存请求);
            }

            private static bool 请求一致(windows.系统重装.重装暂存请求 左, windows.系统重装.重装暂存请求 右)
            {
                // Artifact lists must have the same count and match in order by relative path,
                // size and hash. A null list or null entry on either side means no match.
                if (右 == null || 左.目标磁盘号 != 右.目标磁盘号 || 左.目标磁盘字节数 != 右.目标磁盘字节数 ||
                    左.需要收缩字节数 != 右.需要收缩字节数 || 左.镜像暂存字节数 != 右.镜像暂存字节数 ||
                    左.启动暂存字节数 != 右.启动暂存字节数 || 左.镜像暂存起始字节 != 右.镜像暂存起始字节 ||
                    左.启动暂存起始字节 != 右.启动暂存起始字节 ||
                    !string.Equals(左.目标磁盘唯一Id, 右.目标磁盘唯一Id, StringComparison.Ordinal) ||
                    !string.Equals(左.目标磁盘序列号, 右.目标磁盘序列号, StringComparison.Ordinal) ||
                    !string.Equals(左.系统卷盘符, 右.系统卷盘符, StringComparison.Ordinal) ||
                    !string.Equals(左.任务目录, 右.任务目录, StringComparison.Ordinal) || 左.制品 == null || 右.制品 == null ||
                    左.制品.Count != 右.制品.Count) return false;
                for (int i = 0; i < 左.制品.Count; i++)
                    if (右.制品[i] == null || 左.制品[i].字节数 != 右.制品[i].字节数 ||
                        !string.Equals(左.制品[i].相对路径, 右.制品[i].相对路径, StringComparison.Ordinal) ||
                        !string.Equals(左.制品[i].Sha256, 右.制品[i].Sha256, StringComparison.Ordinal)) return false;
                return true;
            }

            private static windows.系统重装.重装暂存请求 复制请求(windows.系统重装.重装暂存请求 来源)
            {
                return new windows.系统重装.重装暂存请求
                {
                    目标磁盘号 = 来源.目标磁盘号,
                    目标磁盘唯一Id = 来源.目标磁盘唯一Id,
                    目标磁盘序列号 = 来源.目标磁盘序列号,
                    目标磁盘字节数 = 来源.目标磁盘字节数,
                    系统卷盘符 = 来源.系统卷盘符,
                    需要收缩字节数 = 来源.需要收缩字节数,
                    镜像暂存字节数 = 来源.镜像暂存字节数,
                    启动暂存字节数 = 来源.启动暂存字节数,
                    镜像暂存起始字节 = 来源.镜像暂存起始字节,
                    启动暂存起始字节 = 来源.启动暂存起始字节,
                    任务目录 = 来源.任务目录,
                    制品 = 来源.制品.Select(项 => new windows.系统重装.重装暂存制品
                    {
                        相对路径 = 项.相对路径,
                        字节数 = 项.字节数,
                        Sha256 = 项.Sha256
                    }).ToArray()
                };
            }
        }

        /// <summary>
        /// Pairs a user-facing label with the download request it reports progress for.
        /// </summary>
        private sealed class 下载项
        {
            public string 显示名称;
            public renvonix.系统重装.重装下载请求 请求;
        }
    }

    /// <summary>
    /// Forwards to the server task source; any null or exception handling comes from that source.
    /// </summary>
    public sealed class 服务器重装任务获取器 : I重装任务获取器
    {
        private readonly renvonix.系统重装.服务器重装任务源 任务源;
        public 服务器重装任务获取器(renvonix.系统重装.服务器重装任务源 任务源)
        {
            this.任务源 = 任务源 ?? throw new ArgumentNullException(nameof(任务源));
        }
        public renvonix.系统重装.已验证重装任务 获取(string 账号, long 机器码, renvonix.系统重装.重装客户端能力 能力)
        {
            return 任务源.获取已验证任务(账号, 机器码, 能力);
        }
    }

    /// <summary>
    /// Passes the request, token and progress straight to the downloader.
    /// </summary>
    public sealed class 重装镜像文件获取器 : I重装文件获取器
    {
        private readonly renvonix.系统重装.重装镜像下载器 下载器;
        public 重装镜像文件获取器(renvonix.系统重装.重装镜像下载器 下载器)
        {
            this.下载器 = 下载器 ?? throw new ArgumentNullException(nameof(下载器));
        }
        public Task 下载Async(renvonix.系统重装.重装下载请求 请求, CancellationToken 取消令牌, IProgress<renvonix.系统重装.重装下载进度> 进度)
            => 下载器.下载Async(请求, 取消令牌, 进度);
    }

    /// <summary>
    /// Adapts the staging service to the coordinator's interface; prepare and rollback both take
    /// the full staging request.
    /// </summary>
    public sealed class 重装暂存事务适配器 : I重装暂存事务
    {
        private readonly windows.系统重装.重装暂存区服务 服务;
        public 重装暂存事务适配器(windows.系统重装.重装暂存区服务 服务)
        {
            this.服务 = 服务 ?? throw new ArgumentNullException(nameof(服务));
        }
        public void 准备(windows.系统重装.重装暂存请求 请求) { 服务.准备(请求); }
        public void 回滚(windows.系统重装.重装暂存请求 请求) { 服务.回滚(请求); }
    }

    /// <summary>
    /// Adapts the boot service so the coordinator can schedule the one-time boot from a copy of the
    /// snapshot.
    /// </summary>
    public sealed class 重装启动事务适配器 : I重装启动事务
    {
        private readonly windows.系统重装.重装启动服务 服务;
        public 重装启动事务适配器(windows.系统重装.重装启动服务 服务)
        {
            this.服务 = 服务 ?? throw new ArgumentNullException(nameof(服务));
        }
        public void 安排一次性启动(windows.系统重装.重装暂存请求 请求) { 服务.安排一次性启动(请求); }
    }

    public sealed class 禁用重装系统协调器 : I重装系统协调器, IDisposable
    {
        private readonly string 原因;
        public 禁用重装系统协调器(string 原因)
        {
            this.原因 = string.IsNullOrWhiteSpace(原因) ? "系统重装功能尚未启用。" : 原因;
        }
        public Task<重装准备结果> 准备Async(重装准备请求 请求, CancellationToken 取消令牌, IProgress<重装协调进度> 进度)
        {
            // A cancelled token throws synchronously. Otherwise the reason is returned as a
            // faulted task, so awaiting callers see the exception.
            取消令牌.ThrowIfCancellationRequested();
            return Task.FromException<重装准备结果>(new InvalidOperationException(原因));
        }
        public void 确认并安排(重装准备结果 结果, string 确认文本) { throw new InvalidOperationException(原因); }
        public void Dispose() { }
    }
}
