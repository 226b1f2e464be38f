/*
 * Eighteen command kinds with no explicit values, so each member's underlying number is its
 * position counting from zero.
 */
namespace windows.系统重装
{
    public enum 重装命令类型
    {
        复核目标磁盘,
        记录原始布局,
        收缩系统卷,
        创建镜像暂存区,
        格式化镜像暂存区,
        创建启动暂存区,
        格式化启动暂存区,
        写入暂存文件,
        复核暂存文件,
        备份启动配置,
        写入WinPe启动文件,
        创建一次性启动,
        验证一次性启动,
        撤销一次性启动,
        恢复启动配置,
        删除启动暂存区,
        删除镜像暂存区,
        恢复系统卷大小
    }
}
