/*
 * Creates and protects a directory, protects a whole directory tree, or protects one file;
 * 重装ISO失败任务复用文件获取器 calls all three.
 */
using System.Security.AccessControl;
using System.Security.Principal;


namespace windows.系统重装
{
    public interface I重装受保护路径服务
    {
        void 创建并保护目录(string 路径);

        void 保护目录树(string 路径);

        void 保护文件(string 路径);
    }
}
