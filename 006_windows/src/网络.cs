/*
 * Process-wide network helpers: enabling TLS versions on ServicePointManager and installing a
 * certificate callback that accepts only error-free chains. A string download retries once after
 * enabling those protocols.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

public static class 网络 {
    static void 尝试设置安全协议(params SecurityProtocolType[] 协议列表) {
        foreach (SecurityProtocolType 协议 in 协议列表) {
            try {
                // OR-ing adds the protocol without dropping any already enabled; a value the
                // runtime rejects throws NotSupportedException and is skipped.
                ServicePointManager.SecurityProtocol |= 协议;
            } catch (NotSupportedException) { } // 如果系统不支持则忽略
        }
    }
    public static void 确保安全协议() {
        // 优先尝试最新协议（.NET 4.5+ 或安装了补丁的 4.0）
        尝试设置安全协议(
            SecurityProtocolType.Tls,
            SecurityProtocolType.Tls11,
            SecurityProtocolType.Tls12
        );
    }
    public static bool 验证服务器证书的回调(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    public static void 确保验证服务器证书() {
        ServicePointManager.ServerCertificateValidationCallback = 验证服务器证书的回调del;
    }
    /// <summary>
    /// Kept as a static delegate so every call to 确保验证服务器证书 assigns the same instance.
    /// </summary>
    public static RemoteCertificateValidationCallback 验证服务器证书的回调del = 验证服务器证书的回调;
    public static string 下载(string v, Encoding 编码) {
        var wc = new WebClient { Encoding = 编码 };
        try {
            return wc.DownloadString(v);
        } catch (WebException) {
            // After a WebException, TLS versions are widened and the download is retried exactly
            // once; a second failure propagates to the caller.
            确保安全协议();
        }
        return wc.DownloadString(v);
    }
}
