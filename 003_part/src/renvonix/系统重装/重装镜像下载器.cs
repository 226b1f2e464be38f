/*
 * Downloads one file over HTTPS to a target path and accepts it only when its length and SHA256
 * match the request. A ".partial" file can be resumed using a strong ETag saved beside it. 下载Async
 * validates the request and takes a per-path semaphore shared by all instances, and 下载核心Async
 * retries whole attempts with backoff. Each attempt reuses a matching target, prepares resume
 * state, follows redirects by hand while checking every hop, validates status and range headers,
 * streams the body, hashes it and renames it into place. InvalidDataException deletes target,
 * partial and ETag file; network and IO failures keep the partial for the next attempt.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace renvonix.系统重装
{
    /// <summary>Windows ISO 满盘下载器；所有离盘字节均以 SHA256 验证。</summary>
    public sealed class 重装镜像下载器 : IDisposable
    {
        /// <summary>
        /// Used twice: as HttpClient.Timeout for the default client, and as a per-request linked
        /// cancellation so a timeout can be told apart from caller cancellation.
        /// </summary>
        private static readonly TimeSpan 请求头超时时间 = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Re-armed before every read, so it limits the stall between two chunks, not the total
        /// body time.
        /// </summary>
        private static readonly TimeSpan 正文空闲超时时间 = TimeSpan.FromSeconds(90);
        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Static and keyed by full path, case-insensitively. Entries are only ever added, so each
        /// distinct path keeps its semaphore for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> 目标锁 = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serves as the retry count per request and as the limit on redirect hops followed.
        /// </summary>
        private const int 最大网络重试次数 = 5;
        private const int 最大完整下载重试次数 = 8;
        private readonly HttpClient http;
        private readonly bool 负责释放Http;

        public 重装镜像下载器()
        {
            // Automatic redirects are off so that every hop passes 验证最终地址 before a request is sent
            // to it.
            var 处理器 = new HttpClientHandler {AllowAutoRedirect = false};
            http = new HttpClient(处理器) {Timeout = 请求头超时时间};
            负责释放Http = true;
        }

        /// <summary>
        /// Caller-supplied client; 负责释放Http stays false, so Dispose leaves it open.
        /// </summary>
        internal 重装镜像下载器(HttpClient http)
        {
            this.http = http ?? throw new ArgumentNullException(nameof(http));
        }

        public async Task 下载Async(重装下载请求 请求, CancellationToken 取消令牌, IProgress<重装下载进度> 进度)
        {
            验证请求(请求);
            var 目标路径 = Path.GetFullPath(请求.目标路径);
            // Two downloads to the same full path run one after another. The semaphore is released
            // in finally only after WaitAsync succeeded, so a cancelled wait never releases it.
            var 路径锁 = 目标锁.GetOrAdd(目标路径, _ => new SemaphoreSlim(1, 1));
            await 路径锁.WaitAsync(取消令牌).ConfigureAwait(false);
            try
            {
                await 下载核心Async(请求, 目标路径, 取消令牌, 进度).ConfigureAwait(false);
            }
            finally
            {
                路径锁.Release();
            }
        }

        private async Task 下载核心Async(重装下载请求 请求, string 目标路径, CancellationToken 取消令牌, IProgress<重装下载进度> 进度)
        {
            Exception 最后异常 = null;
            for (var 尝试次数 = 0; 尝试次数 < 最大完整下载重试次数; 尝试次数++)
            {
                try
                {
                    await 下载核心单次Async(请求, 目标路径, 取消令牌, 进度).ConfigureAwait(false);
                    return;
                }
                catch (Exception 异常) when (是可恢复下载异常(异常) && 尝试次数 + 1 < 最大完整下载重试次数)
                {
                    最后异常 = 异常;
                    // Backoff for caught attempts 0 to 6 is 1, 2, 4, 8, 16, 30 and 30 seconds. The
                    // eighth failure fails the filter and propagates unchanged.
                    var 延迟秒数 = Math.Min(30, 1 << Math.Min(尝试次数, 5));
                    await Task.Delay(TimeSpan.FromSeconds(延迟秒数), 取消令牌).ConfigureAwait(false);
                }
            }

            if (最后异常 != null) throw 最后异常;
        }

        private async Task 下载核心单次Async(重装下载请求 请求, string 目标路径, CancellationToken 取消令牌, IProgress<重装下载进度> 进度)
        {
            // The sidecar is named after the partial, for example "a.iso.partial.etag".
            var 临时路径 = 目标路径 + ".partial";
            var 元数据路径 = 临时路径 + ".etag";
            var 目录 = Path.GetDirectoryName(目标路径);
            if (!string.IsNullOrEmpty(目录)) Directory.CreateDirectory(目录);

            // A matching existing target is reported as complete without any network request. A
            // mismatching one is deleted so that File.Move below does not fail on an existing
            // file.
            if (File.Exists(目标路径))
            {
                if (await 文件匹配Async(目标路径, 请求.预期字节数, 请求.预期Sha256, 取消令牌).ConfigureAwait(false))
                {
                    报告进度(进度, 请求.预期字节数, 请求.预期字节数);
                    return;
                }

                File.Delete(目标路径);
            }

            // Returns a nonzero offset only when a partial with a usable strong ETag exists;
            // otherwise both files are cleared and the download starts at zero.
            var 已有字节数 = 准备断点(临时路径, 元数据路径, 请求.预期字节数, out var 已有Etag);
            using (var 响应 = await 发送并验证重定向Async(请求, 已有字节数, 已有Etag, 取消令牌).ConfigureAwait(false))
            {
                try
                {
                    验证最终地址(请求, 响应.RequestMessage?.RequestUri);
                    var 追加 = 验证响应并确定写入方式(响应, 已有字节数, 请求.预期字节数, 已有Etag);
                    // The server ignored If-Range or Range and sent a full 200, so writing
                    // restarts at offset zero.
                    if (!追加) 已有字节数 = 0;
                    await 写入响应Async(响应, 临时路径, 元数据路径, 追加, 已有字节数, 请求.预期字节数, 取消令牌, 进度).ConfigureAwait(false);
                }
                catch (InvalidDataException)
                {
                    清理无效文件(目标路径, 临时路径, 元数据路径);
                    throw;
                }
            }

            // Hashes the whole partial, including bytes kept from earlier attempts.
            if (!await 文件匹配Async(临时路径, 请求.预期字节数, 请求.预期Sha256, 取消令牌).ConfigureAwait(false))
            {
                清理无效文件(目标路径, 临时路径, 元数据路径);
                throw new InvalidDataException("下载镜像的长度或 SHA256 与服务器清单不一致。");
            }

            File.Move(临时路径, 目标路径);
            删除文件(元数据路径);
            报告进度(进度, 请求.预期字节数, 请求.预期字节数);
        }

        private async Task<HttpResponseMessage> 发送并验证重定向Async(重装下载请求 请求, long 已有字节数, EntityTagHeaderValue etag, CancellationToken 取消令牌)
        {
            var 初始地址 = 请求.地址;
            var 当前地址 = 初始地址;
            // Allows up to six responses, so at most five redirects are followed; a sixth redirect
            // response throws.
            for (var 跳转次数 = 0; 跳转次数 <= 最大网络重试次数; 跳转次数++)
            {
                // Range and If-Range are sent again on every hop.
                var 响应 = await 发送请求并有限重试Async(当前地址, 已有字节数, etag, 取消令牌).ConfigureAwait(false);
                if (!是重定向(响应.StatusCode)) return 响应;

                try
                {
                    if (跳转次数 == 最大网络重试次数) throw new InvalidDataException("镜像下载重定向次数超过上限。");
                    var 位置 = 响应.Headers.Location;
                    if (位置 == null) throw new InvalidDataException("镜像下载重定向缺少 Location。");
                    // A relative Location is resolved against the hop that returned it, not the
                    // first URL.
                    var 下一地址 = 位置.IsAbsoluteUri ? 位置 : new Uri(当前地址, 位置);
                    验证最终地址(请求, 下一地址);
                    当前地址 = 下一地址;
                }
                finally
                {
                    // Each redirect response is disposed whether it is followed or rejected; only
                    // the final non-redirect response goes to the caller.
                    响应.Dispose();
                }
            }

            throw new InvalidDataException("镜像下载重定向次数超过上限。");
        }

        private async Task<HttpResponseMessage> 发送请求并有限重试Async(Uri 地址, long 已有字节数, EntityTagHeaderValue etag, CancellationToken 取消令牌)
        {
            for (var 尝试次数 = 0; ; 尝试次数++)
            {
                var 请求 = new HttpRequestMessage(HttpMethod.Get, 地址);
                if (已有字节数 > 0)
                {
                    // Asks for "bytes=N-". With If-Range, the server should send the full entity
                    // as 200 if the ETag changed, which 验证响应并确定写入方式 treats as a restart.
                    请求.Headers.Range = new RangeHeaderValue(已有字节数, null);
                    请求.Headers.IfRange = new RangeConditionHeaderValue(etag);
                }

                try
                {
                    using (var 请求超时令牌 = CancellationTokenSource.CreateLinkedTokenSource(取消令牌))
                    {
                        请求超时令牌.CancelAfter(请求头超时时间);
                        // ResponseHeadersRead returns once headers arrive so the body can be
                        // streamed; the caller owns and disposes the response.
                        return await http.SendAsync(请求, HttpCompletionOption.ResponseHeadersRead, 请求超时令牌.Token).ConfigureAwait(false);
                    }
                }
                catch (TaskCanceledException 异常) when (!取消令牌.IsCancellationRequested)
                {
                    请求.Dispose();
                    if (尝试次数 >= 最大网络重试次数) throw new IOException("镜像请求头读取超时。", 异常);
                }
                catch (Exception 异常) when (是暂时网络异常(异常) && 尝试次数 < 最大网络重试次数)
                {
                    请求.Dispose();
                }
                catch
                {
                    请求.Dispose();
                    throw;
                }

                // Delays between request retries are 1, 2, 4, 8 and 16 seconds.
                var 延迟秒数 = Math.Min(1 << 尝试次数, 16);
                await Task.Delay(TimeSpan.FromSeconds(延迟秒数), 取消令牌).ConfigureAwait(false);
            }
        }

        private static bool 是暂时网络异常(Exception 异常)
        {
            while (异常 != null)
            {
                if (异常 is HttpRequestException || 异常 is WebException || 异常 is System.Net.Sockets.SocketException) return true;
                异常 = 异常.InnerException;
            }

            return false;
        }

        /// <summary>
        /// At each level of the inner-exception chain, non-recoverable types are checked first. Any
        /// OperationCanceledException, including caller cancellation, stops retrying. An
        /// IOException-wrapped header timeout is recoverable because the outer exception is tested
        /// first.
        /// </summary>
        private static bool 是可恢复下载异常(Exception 异常)
        {
            while (异常 != null)
            {
                if (异常 is InvalidDataException || 异常 is ArgumentException || 异常 is UnauthorizedAccessException || 异常 is OperationCanceledException) return false;
                if (异常 is HttpRequestException || 异常 is WebException || 异常 is System.Net.Sockets.SocketException) return true;
                if (异常 is IOException) return true;
                异常 = 异常.InnerException;
            }

            return false;
        }

        private static bool 是重定向(HttpStatusCode 状态码)
        {
            var code = (int)状态码;
            // Other 3xx codes are not followed; they reach EnsureSuccessStatusCode and fail as
            // HttpRequestException.
            return code == 301 || code == 302 || code == 303 || code == 307 || code == 308;
        }
        private static void 验证请求(重装下载请求 请求)
        {
            if (请求 == null) throw new ArgumentNullException(nameof(请求));
            if (请求.地址 == null || !请求.地址.IsAbsoluteUri || !string.Equals(请求.地址.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("镜像地址必须是绝对 HTTPS 地址。", nameof(请求));
            // In cross-host mode the starting URL must also pass 允许地址, not just the redirect
            // targets.
            if (请求.允许微软官方跨主机重定向 && !微软官方系统介质.允许地址(请求.地址)) throw new ArgumentException("Windows ISO 地址必须属于微软官方 HTTPS 域名。", nameof(请求));
            if (string.IsNullOrWhiteSpace(请求.目标路径)) throw new ArgumentException("镜像目标路径不能为空。", nameof(请求));
            if (请求.预期字节数 <= 0) throw new ArgumentOutOfRangeException(nameof(请求), "镜像预期字节数必须大于零。");
            // Only lowercase hex is accepted, matching the "x2" digest that 文件匹配Async produces.
            if (请求.预期Sha256 == null || !Sha256格式.IsMatch(请求.预期Sha256)) throw new ArgumentException("镜像 SHA256 必须是 64 位小写十六进制字符串。", nameof(请求));
        }

        private static long 准备断点(string 临时路径, string 元数据路径, long 预期字节数, out EntityTagHeaderValue etag)
        {
            etag = null;
            if (!File.Exists(临时路径))
            {
                删除文件(元数据路径);
                return 0;
            }

            var 已有字节数 = new FileInfo(临时路径).Length;
            // A partial at or above the expected size cannot be resumed by a range request. A weak
            // ETag cannot be used with If-Range, so either case restarts.
            if (已有字节数 <= 0 || 已有字节数 >= 预期字节数 || !File.Exists(元数据路径) || !EntityTagHeaderValue.TryParse(File.ReadAllText(元数据路径), out etag) || etag.IsWeak)
            {
                删除文件(临时路径);
                删除文件(元数据路径);
                etag = null;
                return 0;
            }

            return 已有字节数;
        }

        private static bool 验证响应并确定写入方式(HttpResponseMessage 响应, long 已有字节数, long 预期字节数, EntityTagHeaderValue 已有Etag)
        {
            // 206 is accepted only when resuming; a 206 without a local offset is rejected below.
            if (已有字节数 > 0 && 响应.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = 响应.Content?.Headers.ContentRange;
                // Example: expected 1000 with 400 local bytes requires "bytes 400-999/1000".
                if (range == null
                    || !string.Equals(range.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
                    || !range.HasRange
                    || !range.HasLength
                    || range.From != 已有字节数
                    || range.To != 预期字节数 - 1
                    || range.Length != 预期字节数) throw new InvalidDataException("服务器返回的续传 Content-Range 与本地分片不匹配。");

                // The ETag must be strong and match the stored one by its string form.
                if (响应.Headers.ETag == null || 响应.Headers.ETag.IsWeak || !string.Equals(响应.Headers.ETag.ToString(), 已有Etag.ToString(), StringComparison.Ordinal)) throw new InvalidDataException("服务器返回的续传 ETag 与本地分片不匹配。");
                // In the same example, Content-Length, if present, must be 600.
                if (响应.Content.Headers.ContentLength.HasValue && 响应.Content.Headers.ContentLength.Value != 预期字节数 - 已有字节数) throw new InvalidDataException("服务器返回的续传内容长度不正确。");
                return true;
            }

            // Other 2xx codes are invalid data. Non-2xx codes throw HttpRequestException, which is
            // retried as a network error.
            if (响应.StatusCode != HttpStatusCode.OK)
            {
                var code = (int)响应.StatusCode;
                if (code >= 200 && code < 300) throw new InvalidDataException("服务器返回了不支持的镜像下载响应：" + code + "。");
                响应.EnsureSuccessStatusCode();
            }

            if (响应.Content == null) throw new InvalidDataException("服务器未返回镜像内容。");
            if (响应.Content.Headers.ContentLength.HasValue && 响应.Content.Headers.ContentLength.Value != 预期字节数) throw new InvalidDataException("服务器返回的镜像长度与清单不一致。");
            return false;
        }

        private static void 验证最终地址(重装下载请求 请求, Uri 最终地址)
        {
            var 原地址 = 请求.地址;
            // Cross-host mode delegates entirely to 允许地址. Otherwise scheme, IDN host and port must
            // equal the request URL's; a null URI fails.
            if (请求.允许微软官方跨主机重定向)
            {
                if (!微软官方系统介质.允许地址(最终地址)) throw new InvalidDataException("Windows ISO 下载重定向到了非微软官方主机。");
                return;
            }
            if (最终地址 == null || !string.Equals(最终地址.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.Equals(最终地址.IdnHost, 原地址.IdnHost, StringComparison.OrdinalIgnoreCase) || 最终地址.Port != 原地址.Port)
                throw new InvalidDataException("镜像下载重定向到了未经清单授权的主机。");
        }

        private static async Task 写入响应Async(HttpResponseMessage 响应, string 临时路径, string 元数据路径, bool 追加, long 已有字节数, long 预期字节数, CancellationToken 取消令牌, IProgress<重装下载进度> 进度)
        {
            // Create truncates any existing partial on restart.
            var 模式 = 追加 ? FileMode.Append : FileMode.Create;
            var 当前字节数 = 已有字节数;
            var 缓冲区 = new byte[1024 * 1024];
            // Decides at the end whether a short body is a dropped connection or invalid data.
            var 响应声明了完整范围 = 响应.Content.Headers.ContentLength.HasValue || (追加 && 响应.Content.Headers.ContentRange != null);
            if (!追加)
            {
                // The old partial and ETag are removed before the new file opens, so stale resume
                // state cannot survive a restart.
                删除文件(临时路径);
                删除文件(元数据路径);
            }

            using (var 输入 = await 响应.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var 输出 = new FileStream(临时路径, 模式, FileAccess.Write, FileShare.None, 缓冲区.Length, true))
            using (var 正文超时令牌 = CancellationTokenSource.CreateLinkedTokenSource(取消令牌))
            {
                // Written before any body byte. Without a strong ETag the sidecar is deleted,
                // making this partial non-resumable.
                保存Etag(元数据路径, 响应.Headers.ETag);
                报告进度(进度, 当前字节数, 预期字节数);
                while (true)
                {
                    正文超时令牌.CancelAfter(正文空闲超时时间);
                    int 已读;
                    try
                    {
                        已读 = await 输入.ReadAsync(缓冲区, 0, 缓冲区.Length, 正文超时令牌.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException 异常) when (!取消令牌.IsCancellationRequested)
                    {
                        throw new IOException("镜像正文读取超时，已保留有效分片供续传。", 异常);
                    }
                    if (已读 == 0) break;
                    // Written as a subtraction so the sum of current and read can't overflow. It
                    // rejects the chunk before writing anything past the expected length.
                    if (当前字节数 > 预期字节数 - 已读) throw new InvalidDataException("服务器返回的镜像内容超过清单长度。");
                    await 输出.WriteAsync(缓冲区, 0, 已读, 取消令牌).ConfigureAwait(false);
                    当前字节数 += 已读;
                    报告进度(进度, 当前字节数, 预期字节数);
                }

                await 输出.FlushAsync(取消令牌).ConfigureAwait(false);
                // A short body after a declared length counts as a dropped connection and keeps
                // the partial. Without a declared length it counts as invalid data and deletes the
                // files.
                if (当前字节数 != 预期字节数)
                {
                    if (!响应声明了完整范围) throw new InvalidDataException("服务器返回的镜像长度与清单不一致。");
                    throw new IOException("镜像连接提前结束，已保留有效分片供下次续传。");
                }
            }
        }

        private static async Task<bool> 文件匹配Async(string 路径, long 预期字节数, string 预期Sha256, CancellationToken 取消令牌)
        {
            var 文件 = new FileInfo(路径);
            // The length is checked first so a wrong-sized file is never hashed.
            if (!文件.Exists || 文件.Length != 预期字节数) return false;

            using (var 输入 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
            using (var sha256 = SHA256.Create())
            {
                var 缓冲区 = new byte[1024 * 1024];
                while (true)
                {
                    var 已读 = await 输入.ReadAsync(缓冲区, 0, 缓冲区.Length, 取消令牌).ConfigureAwait(false);
                    if (已读 == 0) break;
                    sha256.TransformBlock(缓冲区, 0, 已读, null, 0);
                }

                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var 摘要 = sha256.Hash;
                var 实际Sha256 = string.Concat(摘要.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return string.Equals(实际Sha256, 预期Sha256, StringComparison.Ordinal);
            }
        }

        private static void 保存Etag(string 元数据路径, EntityTagHeaderValue etag)
        {
            // No sidecar is left for a weak or missing ETag, so 准备断点 will discard this partial.
            if (etag == null || etag.IsWeak) 删除文件(元数据路径);
            else File.WriteAllText(元数据路径, etag.ToString());
        }

        private static void 报告进度(IProgress<重装下载进度> 进度, long 已下载字节数, long 总字节数)
        {
            if (进度 == null) return;
            进度.Report(new 重装下载进度 {已下载字节数 = 已下载字节数, 总字节数 = 总字节数});
        }

        private static void 清理无效文件(string 目标路径, string 临时路径, string 元数据路径)
        {
            删除文件(目标路径);
            删除文件(临时路径);
            删除文件(元数据路径);
        }

        private static void 删除文件(string 路径)
        {
            if (File.Exists(路径)) File.Delete(路径);
        }

        public void Dispose()
        {
            // Only a client created by the parameterless constructor is disposed.
            if (负责释放Http) http.Dispose();
        }
    }
}
