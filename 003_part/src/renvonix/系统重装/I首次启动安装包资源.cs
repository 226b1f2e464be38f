/*
 * Exposes an expected byte count and an expected SHA256, plus a method that opens a Stream.
 */
using System.IO;

namespace renvonix.系统重装
{
    public interface I首次启动安装包资源
    {
        long 预期字节数 { get; }

        string 预期Sha256 { get; }

        Stream 打开();
    }
}
