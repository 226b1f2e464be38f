/*
 * Decides whether a URI may serve as official Windows reinstall media, and names cached ISO files
 * after a validated hash. 允许地址 accepts only absolute HTTPS URIs with no user info and a host that
 * is not an IP literal. That host must equal microsoft.com or microsoft.com.cn, or end in a dot
 * plus one of them. The manifest parser applies it to the ISO address.
 */
using System;
using System.Text.RegularExpressions;

namespace renvonix.系统重装;

/// <summary>
/// 统一定义系统重装使用的微软官方 HTTPS 子域白名单，防止清单或页面重定向偷换来源。
/// </summary>
public static class 微软官方系统介质
{
    /// <summary>
    /// Accepts upper- or lower-case hex; 创建缓存文件名 lowercases after matching, so both spellings of
    /// one hash give one file name.
    /// </summary>
    private static readonly Regex Sha256格式 = new("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 判定地址是否为微软官方 HTTPS 域或其子域，并校验完整有效的 IDN 主机名。
    /// </summary>
    /// <param name="地址">待校验的绝对 URI。</param>
    /// <returns>当协议、非 IP 主机和根域条件全部满足时返回 true。</returns>
    public static bool 允许地址(Uri 地址)
    {
        if (地址 == null ||
            !地址.IsAbsoluteUri ||
            !string.Equals(地址.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(地址.UserInfo) ||
            string.IsNullOrWhiteSpace(地址.IdnHost))
        {
            return false;
        }
        if (地址.HostNameType == UriHostNameType.IPv4 ||
            地址.HostNameType == UriHostNameType.IPv6)
        {
            return false;
        }
        // A trailing dot is stripped, so a fully qualified host such as download.microsoft.com.
        // still compares equal to its root.
        var 主机 = 地址.IdnHost.TrimEnd('.');
        return 是域或子域(主机, "microsoft.com") ||
               是域或子域(主机, "microsoft.com.cn");
    }

    /// <summary>
    /// 使用已验证的 SHA256 生成不会被用户和服务器路径输入影响的缓存文件名。
    /// </summary>
    /// <param name="sha256">签名清单中的 64 位十六进制 SHA256。</param>
    /// <returns>写入 Windows 安装缓存目录的小写文件名。</returns>
    public static string 创建缓存文件名(string sha256)
    {
        if (sha256 == null || !Sha256格式.IsMatch(sha256))
            throw new ArgumentException("Windows ISO SHA256 必须是 64 位十六进制字符串。", nameof(sha256));
        // Only the hash text enters the name, giving windows-install-<64 lowercase hex>.iso, so no
        // path characters from a URI or user input can reach it.
        return "windows-install-" + sha256.ToLowerInvariant() + ".iso";
    }

    private static bool 是域或子域(string 主机, string 根域)
    {
        // The leading dot in the suffix test keeps lookalikes out: evilmicrosoft.com fails both
        // tests, while a.b.microsoft.com ends with .microsoft.com and passes.
        return string.Equals(主机, 根域, StringComparison.OrdinalIgnoreCase) ||
               主机.EndsWith("." + 根域, StringComparison.OrdinalIgnoreCase);
    }
}
