/*
 * Plans the byte ranges of a GPT layout on one disk. The staging size is the sum of the file sizes
 * rounded up to a whole GiB, plus a fixed 1 GiB boot staging area. EFI and MSR sit at the start of
 * the disk, and boot staging ends just before a reserve at the disk's end. Every boundary is
 * aligned to the larger of 1 MiB and the physical sector size. Arithmetic overflow is reported as
 * InvalidOperationException.
 */
using System;

namespace windows.系统重装
{
    /// <summary>按物理扇区对齐规划 GPT 分区的字节范围。</summary>
    public static class 重装分区规划器
    {
        private const long MiB = 1L << 20;
        private const long GiB = 1L << 30;
        private const long Efi字节数 = 300L << 20;
        private const long Msr字节数 = 16L << 20;
        private const long Recovery字节数 = 1L << 30;
        private const long 启动暂存字节数 = 1L << 30;

        /// <summary>规划分区起点和长度；空间不足时抛出异常而不是生成近似布局。</summary>
        public static 重装分区规划 规划(重装分区规划输入 输入)
        {
            if (输入 == null) { throw new ArgumentNullException(nameof(输入)); }
            验证输入(输入);
            try
            {
                // For example, a 4096-byte sector gives 1 MiB alignment, and a 2 MiB sector gives
                // 2 MiB. 新建范围 rejects lengths that are not multiples of this value, so the fixed
                // EFI, MSR and Recovery sizes must divide it.
                long 对齐 = Math.Max(MiB, 输入.物理扇区字节数);
                long 需要收缩基准 = checked(输入.镜像文件字节数 + 输入.WinPe文件字节数 + 输入.驱动文件字节数 + 输入.首次启动文件字节数 + 输入.暂存冗余字节数);
                // For example, files totaling 5.3 GiB round up to a 6 GiB image staging area.
                long 镜像长度 = 向上对齐(需要收缩基准, GiB);
                // With the 6 GiB example, the full shrink needed is 6 + 1 = 7 GiB.
                long 完整需收缩 = checked(镜像长度 + 启动暂存字节数);
                if (输入.可收缩字节数 < 完整需收缩)
                {
                    throw new InvalidOperationException("系统卷可收缩空间不足，需要至少 " + 完整需收缩.ToString() + " 字节。");
                }

                long Windows起点 = 向上对齐(MiB, 对齐);
                // Rounds the position 1 MiB before the disk end down to the alignment, so at least
                // 1 MiB at the end of the disk stays unused.
                long 末尾预留起点 = 向下对齐(checked(输入.磁盘字节数 - MiB), 对齐);
                long 启动暂存起点 = checked(末尾预留起点 - 启动暂存字节数);
                // Image staging sits directly before boot staging, matching the contiguity rule
                // checked by the executor.
                long 中间Windows末端 = checked(启动暂存起点 - 镜像长度);
                long EfiStart = Windows起点;
                long EfiEnd = 向上对齐(checked(EfiStart + Efi字节数), 对齐);
                long MsrEnd = 向上对齐(checked(EfiEnd + Msr字节数), 对齐);
                long 恢复起点 = 向下对齐(checked(末尾预留起点 - Recovery字节数), 对齐);

                // With 1 MiB alignment, MsrEnd is 1 + 300 + 16 = 317 MiB. The intermediate Windows
                // partition needs room between that point and the start of image staging.
                if (MsrEnd >= 中间Windows末端)
                {
                    throw new InvalidOperationException("磁盘空间不足以建立中间 Windows 分区和暂存分区。");
                }
                if (MsrEnd >= 恢复起点)
                {
                    throw new InvalidOperationException("磁盘空间不足以建立最终 Windows 分区和恢复分区。");
                }

                return new 重装分区规划
                {
                    对齐字节数 = 对齐,
                    暂存所需收缩字节数 = 完整需收缩,
                    镜像暂存区 = 新建范围(中间Windows末端, 镜像长度, 对齐),
                    启动暂存区 = 新建范围(启动暂存起点, 启动暂存字节数, 对齐),
                    正式Efi = 新建范围(EfiStart, Efi字节数, 对齐),
                    Msr = 新建范围(EfiEnd, Msr字节数, 对齐),
                    中间Windows = 新建范围(MsrEnd, checked(中间Windows末端 - MsrEnd), 对齐),
                    最终Windows = 新建范围(MsrEnd, checked(恢复起点 - MsrEnd), 对齐),
                    Recovery = 新建范围(恢复起点, Recovery字节数, 对齐)
                };
            }
            catch (OverflowException 异常)
            {
                throw new InvalidOperationException("分区大小计算溢出。", 异常);
            }
        }

        private static void 验证输入(重装分区规划输入 输入)
        {
            if (输入.磁盘字节数 <= 0 || 输入.磁盘字节数 < 输入.最小磁盘字节数)
            {
                throw new ArgumentException("磁盘容量低于任务最小要求。", nameof(输入));
            }
            if (输入.可收缩字节数 < 0)
            {
                throw new ArgumentException("可收缩字节数不能为负数。", nameof(输入));
            }
            if (输入.镜像文件字节数 <= 0 || 输入.WinPe文件字节数 <= 0 || 输入.首次启动文件字节数 <= 0)
            {
                throw new ArgumentException("镜像、WinPE 和首次启动文件大小必须大于零。", nameof(输入));
            }
            if (输入.驱动文件字节数 < 0 || 输入.暂存冗余字节数 < 0)
            {
                throw new ArgumentException("驱动文件和暂存冗余大小不能为负数。", nameof(输入));
            }
            if (输入.最小磁盘字节数 <= 0)
            {
                throw new ArgumentException("最小磁盘字节数必须大于零。", nameof(输入));
            }
            if (输入.物理扇区字节数 < 512 || !是二的幂(输入.物理扇区字节数))
            {
                throw new ArgumentException("物理扇区字节数必须是至少 512 的二次幂。", nameof(输入));
            }
        }

        /// <summary>
        /// Every planned range must be non-negative in start, positive in length, and aligned at
        /// both start and length.
        /// </summary>
        private static 分区字节范围 新建范围(long 起点, long 长度, long 对齐)
        {
            if (起点 < 0 || 长度 <= 0 || 起点 % 对齐 != 0 || 长度 % 对齐 != 0)
            {
                throw new InvalidOperationException("分区范围无效或未对齐。");
            }
            return new 分区字节范围(起点, 长度);
        }

        private static long 向上对齐(long 值, long 对齐)
        {
            // For example, 1.5 MiB with 1 MiB alignment gives (1.5 + 1 − ε) / 1 truncated to 2,
            // times 1 MiB, so 2 MiB. checked catches overflow in the addition.
            return checked(((值 + 对齐 - 1) / 对齐) * 对齐);
        }

        private static long 向下对齐(long 值, long 对齐)
        {
            return (值 / 对齐) * 对齐;
        }

        private static bool 是二的幂(int 值)
        {
            // A power of two has a single set bit. For example, 4096 & 4095 is 0, while 3000 &
            // 2999 is not.
            return 值 > 0 && (值 & (值 - 1)) == 0;
        }
    }
}
