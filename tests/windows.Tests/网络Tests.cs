using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class 网络Tests
{
    [Fact]
    public void Ntp_从本机应答取得时间()
    {
        var 服务 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int 端口 = ((IPEndPoint)服务.Client.LocalEndPoint).Port;
        var 服务器时间 = DateTime.UtcNow.AddHours(1);
        var 应答 = Task.Run(() =>
        {
            IPEndPoint 来源 = null;
            var 请求 = 服务.Receive(ref 来源);
            // 0x1B is the standard NTP client request byte: version 3, client mode.
            Assert.Equal(0x1B, 请求[0]);
            var 包 = new byte[48];
            // NTP timestamps count seconds from 1900-01-01 UTC.
            ulong 秒 = (ulong)(服务器时间 - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Writes the seconds big-endian into the integer parts of the receive timestamp (bytes
            // 32–35) and transmit timestamp (bytes 40–43). The fractions stay zero.
            for (int i = 0; i < 4; i++) { 包[35 - i] = (byte)(秒 >> (8 * i)); 包[43 - i] = (byte)(秒 >> (8 * i)); }
            服务.Send(包, 包.Length, 来源);
        });
        var 时间 = NtpClient.获取网络时间(new IPEndPoint(IPAddress.Loopback, 端口), out DateTime 本地);
        应答.Wait();
        服务.Dispose();
        // The fake server is one hour ahead. The 59–61 minute range allows for truncated fractions
        // and round-trip delay.
        Assert.InRange((时间 - 本地).TotalMinutes, 59, 61);
    }

    [Fact]
    public void 下载_读取本机网页()
    {
        var 监听 = new TcpListener(IPAddress.Loopback, 0);
        监听.Start();
        int 端口 = ((IPEndPoint)监听.LocalEndpoint).Port;
        var 服务 = Task.Run(() =>
        {
            using (var 连接 = 监听.AcceptTcpClient())
            {
                var 流 = 连接.GetStream();
                var 缓冲 = new byte[4096];
                // The request is read once before replying. Content-Length and Connection: close
                // let the client know where the body ends.
                流.Read(缓冲, 0, 缓冲.Length);
                var 正文 = Encoding.UTF8.GetBytes("收款成功");
                var 头 = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + 正文.Length + "\r\nConnection: close\r\n\r\n");
                流.Write(头, 0, 头.Length);
                流.Write(正文, 0, 正文.Length);
            }
        });
        Assert.Equal("收款成功", 网络.下载("http://127.0.0.1:" + 端口 + "/", Encoding.UTF8));
        服务.Wait();
        监听.Stop();
    }
}
