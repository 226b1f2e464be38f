/*
 * Queries an NTP server over UDP and returns an estimate of the current local time, corrected by
 * the measured clock offset. The static constructor installs the process-wide certificate callback
 * before any overload runs. The endpoint overload sends a 48-byte client request and times the
 * round trip. It then reads the server receive (T2) and transmit (T3) timestamps and adds the
 * averaged offset to the local receive instant. The host-name overload resolves DNS and picks the
 * first IPv4 address. The parameterless overload tries a fixed server list in order.
 */
using System;
using System.Net;
using System.Net.Sockets;
public class NtpClient {
    static NtpClient() {
        网络.确保验证服务器证书();
    }
    public static DateTime 获取网络时间(IPEndPoint ep, out DateTime 接收瞬间的本地时间) {
        byte[] ntpData = new byte[48];
        ntpData[0] = 0x1B; // LI = 0, VN = 3, Mode = 3 (Client)
        DateTime t0;
        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
            s.ReceiveTimeout = 2000; // 设置2秒超时
            s.Connect(ep);
            // 记录发送前的基础时间
            t0 = DateTime.UtcNow;
            // The Stopwatch measures the round trip, so the receive instant is derived as t0 plus
            // elapsed time rather than from a second UtcNow read.
            sw.Start();
            s.Send(ntpData);
            // Blocks for at most the 2-second ReceiveTimeout; on timeout the socket throws a
            // SocketException and the out value is never assigned.
            s.Receive(ntpData);
            sw.Stop();
            接收瞬间的本地时间 = (t0 + sw.Elapsed).ToLocalTime();
        }
        // 解析服务器接收时间 T2
        ulong intPart = ((ulong)ntpData[32] << 24) | ((ulong)ntpData[33] << 16) | 
                        ((ulong)ntpData[34] << 8) | (ulong)ntpData[35];
        ulong fracPart = ((ulong)ntpData[36] << 24) | ((ulong)ntpData[37] << 16) | 
                         ((ulong)ntpData[38] << 8) | (ulong)ntpData[39];
        // 转换为毫秒数
         ulong serverMs = intPart * 1000 + (fracPart * 1000) / 0x100000000L;
        DateTime serverTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(serverMs);
        // 解析服务器发送时间 T3
        ulong intPart1 = ((ulong)ntpData[40] << 24) | ((ulong)ntpData[41] << 16) | 
                         ((ulong)ntpData[42] << 8) | (ulong)ntpData[43];
        ulong fracPart1 = ((ulong)ntpData[44] << 24) | ((ulong)ntpData[45] << 16) | 
                          ((ulong)ntpData[46] << 8) | (ulong)ntpData[47];
         ulong serverMs1 = intPart1 * 1000 + (fracPart1 * 1000) / 0x100000000L;
        DateTime serverTime1 = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(serverMs1);
        // 计算时钟偏移量 (NTP 算法)
        DateTime t3 = t0 + sw.Elapsed; // 接收瞬间对应的 UTC 时间
        TimeSpan sendDelay = serverTime - t0;
        TimeSpan recvDelay = serverTime1 - t3;
        
        // Offset is ((T2 - T1) + (T3 - T4)) / 2. Example: client 1000 ms behind, 10 ms each way,
        // t0 = 0, T2 = T3 = 1010, t3 = 20, giving (1010 + 990) / 2 = 1000 ms.
        TimeSpan offset = TimeSpan.FromTicks((sendDelay.Ticks + recvDelay.Ticks) / 2);
        
        // 最终校准点为接收瞬间的本地时间
        DateTime 精准时间 = 接收瞬间的本地时间 + offset;
        return 精准时间;
    }

    public static DateTime 获取网络时间(string ntp服务器, out DateTime 接收瞬间的本地时间) {
        IPAddress[] ipAddresses = Dns.GetHostEntry(ntp服务器).AddressList;
        if (ipAddresses == null || ipAddresses.Length == 0) {
            throw new ArgumentException("无法解析NTP服务器地址。", nameof(ntp服务器));
        }
        // The socket is IPv4-only, so only the first IPv4 address is tried, on the standard NTP
        // port 123.
        IPEndPoint ipep = new IPEndPoint(Array.Find(ipAddresses, a => a.AddressFamily == AddressFamily.InterNetwork), 123);
        return 获取网络时间(ipep, out 接收瞬间的本地时间);
    }

    public static DateTime 获取网络时间(out DateTime 接收瞬间的本地时间) {
        string[] servers = { "ntp.aliyun.com", "ntp.tencent.com", "cn.pool.ntp.org", "time.windows.com", "time.apple.com" };
        for (int i = 0; i < servers.Length; i++) {
            try {
                return 获取网络时间(servers[i], out 接收瞬间的本地时间);
            } catch (Exception ex) {
                // Failures before the last server are swallowed so the next host is tried; only
                // the last server's exception reaches the caller.
                if (i >= servers.Length - 1) {
                    throw ex;
                }
            }
        }
        throw new Exception("所有NTP服务器均无法连接。");
    }
}
