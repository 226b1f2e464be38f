using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using renvonix.系统重装;
using Xunit;

public sealed class 下载器Tests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder and partial files
    /// never carry over.
    /// </summary>
    readonly string 目录 = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
    static readonly byte[] 镜像 = Encoding.ASCII.GetBytes("0123456789abcdefghij");
    public 下载器Tests() { Directory.CreateDirectory(目录); }
    /// <summary>
    /// Cleanup errors are ignored so that a locked file cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(目录, true); } catch { } }
    static string 哈希(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>Serves the image by range with a strong ETag; a redirect can be configured.</summary>
    sealed class 服务 : HttpMessageHandler
    {
        public readonly List<string> 请求 = new List<string>();
        public Uri 重定向到;
        public byte[] 正文 = 镜像;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            请求.Add(request.RequestUri + " " + request.Headers.Range);
            // Only requests not yet at the target are redirected, so the redirected request is
            // served instead of looping.
            if (重定向到 != null && request.RequestUri != 重定向到)
            {
                var r = new HttpResponseMessage(HttpStatusCode.Found) { RequestMessage = request };
                r.Headers.Location = 重定向到;
                return Task.FromResult(r);
            }
            // A Range start above 0 gets 206 with Content-Range; otherwise the full body comes
            // back with 200.
            long 起点 = request.Headers.Range?.Ranges.First().From ?? 0;
            var 响应 = new HttpResponseMessage(起点 > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(正文.Skip((int)起点).ToArray()) };
            // This matches the ETag saved next to the partial, so an existing partial counts as
            // the same resource.
            响应.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            if (起点 > 0) 响应.Content.Headers.ContentRange = new ContentRangeHeaderValue(起点, 正文.Length - 1, 正文.Length);
            return Task.FromResult(响应);
        }
    }

    重装下载请求 请求(string 地址) => new 重装下载请求 { 地址 = new Uri(地址), 目标路径 = Path.Combine(目录, "win.iso"), 预期字节数 = 镜像.Length, 预期Sha256 = 哈希(镜像), 允许微软官方跨主机重定向 = true };

    [Fact]
    public void 续传_从已有分片继续并校验()
    {
        // 8 of the 20 bytes are already on disk; the download should ask only for bytes=8- and
        // append the other 12.
        File.WriteAllBytes(Path.Combine(目录, "win.iso.partial"), 镜像.Take(8).ToArray());
        File.WriteAllText(Path.Combine(目录, "win.iso.partial.etag"), "\"v1\"");
        var 服务 = new 服务();
        new 重装镜像下载器(new HttpClient(服务)).下载Async(请求("https://software.download.prss.microsoft.com/win.iso"), CancellationToken.None, null).GetAwaiter().GetResult();
        Assert.Equal(镜像, File.ReadAllBytes(Path.Combine(目录, "win.iso")));
        // Single(): the resume takes exactly one request, with no full re-download.
        Assert.Contains("bytes=8-", 服务.请求.Single());
        Assert.False(File.Exists(Path.Combine(目录, "win.iso.partial")));
    }

    [Fact]
    public void 重定向_只允许微软官方主机()
    {
        var 服务 = new 服务 { 重定向到 = new Uri("https://cdn.microsoft.com/win.iso") };
        new 重装镜像下载器(new HttpClient(服务)).下载Async(请求("https://software.download.prss.microsoft.com/win.iso"), CancellationToken.None, null).GetAwaiter().GetResult();
        Assert.True(File.Exists(Path.Combine(目录, "win.iso")));
        File.Delete(Path.Combine(目录, "win.iso"));
        // A host outside the allowed set fails with InvalidDataException and leaves no final file.
        服务.重定向到 = new Uri("https://evil.example/win.iso");
        Assert.Throws<InvalidDataException>(() => new 重装镜像下载器(new HttpClient(服务)).下载Async(请求("https://software.download.prss.microsoft.com/win.iso"), CancellationToken.None, null).GetAwaiter().GetResult());
        Assert.False(File.Exists(Path.Combine(目录, "win.iso")));
    }

    [Fact]
    public void 摘要不符_丢弃文件()
    {
        // The body has the same 20-byte length but a different SHA-256, so only the digest check
        // can reject it; both the file and the partial must go.
        var 服务 = new 服务 { 正文 = Encoding.ASCII.GetBytes("XXXXXXXXXXXXXXXXXXXX") };
        Assert.Throws<InvalidDataException>(() => new 重装镜像下载器(new HttpClient(服务)).下载Async(请求("https://software.download.prss.microsoft.com/win.iso"), CancellationToken.None, null).GetAwaiter().GetResult());
        Assert.False(File.Exists(Path.Combine(目录, "win.iso")));
        Assert.False(File.Exists(Path.Combine(目录, "win.iso.partial")));
    }
}
