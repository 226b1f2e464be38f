/*
 * Sets the Windows clock from an NTP server's transmit timestamp in a single call. It resolves the
 * host and sends a 48-byte client request to UDP port 123. It converts bytes 40–47 to a UTC
 * DateTime, then to local time, and passes that to SetLocalTime through SYSTEMTIME. No round-trip
 * delay correction is applied. All failures are written to the console instead of being thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
public class NtpTimeSync {
    /// <summary>
    /// Sequential layout with eight shorts in this order mirrors the Win32 SYSTEMTIME struct;
    /// reordering fields would corrupt the marshalled call. DayOfWeek is never filled in here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME {
        public short Year;
        public short Month;
        public short DayOfWeek;
        public short Day;
        public short Hour;
        public short Minute;
        public short Second;
        public short Milliseconds;
    }

    /// <summary>
    /// SetLastError = true keeps the Win32 error code readable through Marshal.GetLastWin32Error
    /// after a false return.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetLocalTime(ref SYSTEMTIME time);

    public static void SyncTimeWithNtpServer(string ntpServer = "ntp.aliyun.com") {
        try {
            // NTP数据包大小为48字节
            byte[] ntpData = new byte[48];
            ntpData[0] = 0x1B; // LI, Version, Mode

            // DNS解析NTP服务器地址
            IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;
            // The socket is IPv4-only, so the first IPv4 address is used.
            IPEndPoint ipEndPoint = new IPEndPoint(Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork), 123);

            // 使用UDP发送请求
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                socket.Connect(ipEndPoint);
                socket.ReceiveTimeout = 3000; // 设置超时
                socket.Send(ntpData);
                socket.Receive(ntpData);
            }

            // 提取返回的时间戳（从字节数组中提取）
            ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | (ulong)ntpData[43];
            ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | (ulong)ntpData[47];

            // 计算NTP时间（以毫秒为单位）
            ulong milliseconds = (intPart * 1000ul) + (fractPart * 1000ul / 0x100000000L);

            // 将NTP时间转换为DateTime对象
            DateTime ntpTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);

            // 获取本地时区的时间（根据需要调整时区）
            DateTime localTime = ntpTime.ToLocalTime();

            // 将DateTime转换为SYSTEMTIME结构
            SYSTEMTIME systemTime = new SYSTEMTIME();
            systemTime.Year = (short)localTime.Year;
            systemTime.Month = (short)localTime.Month;
            systemTime.Day = (short)localTime.Day;
            systemTime.Hour = (short)localTime.Hour;
            systemTime.Minute = (short)localTime.Minute;
            systemTime.Second = (short)localTime.Second;
            systemTime.Milliseconds = (short)localTime.Millisecond;

            // 调用Windows API来设置系统时间
            bool result = SetLocalTime(ref systemTime);

            // A false return is only printed; the method still returns normally.
            if (!result) {
                Console.WriteLine("时间已同步失败");
            }
        } catch (Exception ex) {
            // DNS errors, receive timeouts and a missing IPv4 address all end here, so the caller
            // of this void method cannot tell success from failure.
            Console.WriteLine("同步时间失败: " + ex.Message);
        }
    }
}
