/*
 * Reads the system drive letter, whether the firmware is UEFI, and read-only lists of disk and
 * partition snapshots.
 */
using System.Collections.Generic;

namespace windows.系统重装
{
    public interface I存储信息提供器
    {
        string 读取系统盘符();

        bool 读取是否Uefi();

        IReadOnlyList<重装磁盘快照> 读取磁盘();

        IReadOnlyList<重装分区快照> 读取分区();
    }
}
