/*
 * Builds a verified, per-architecture cache of the WebView2 managed assemblies, native loader and
 * license file, and returns the folder that holds them. 确保可用Async lets one caller through at a
 * time. It returns the first existing ready-* folder whose four files all match their expected
 * length and SHA-256. Otherwise it fills a fresh staging folder, either by copying from a reusable
 * older installation or by downloading the package and extracting only the listed entries. The
 * staged files are checked again before they are moved to a new ready-* name, and the staging
 * folder is then deleted whether the run succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;

namespace 浏览器组件 {
    internal static class WebView2依赖准备 {
    /// <summary>
    /// Used in the cache path, the package file name and both download URLs, so changing it moves
    /// the cache to a new folder.
    /// </summary>
    internal const string 版本 = "1.0.4258.31";
    /// <summary>
    /// Exact byte count of the package; a download with any other total is rejected even before
    /// hashing.
    /// </summary>
    private const long 包长度 = 9801922L;
    /// <summary>
    /// 10 MiB (10485760 bytes), above the expected package size; both the declared Content-Length
    /// and the streamed byte total are held to this cap.
    /// </summary>
    private const long 最大下载长度 = 10L * 1024 * 1024;
    /// <summary>
    /// Uppercase hex SHA-256 of the package, compared case-insensitively with the computed digest.
    /// </summary>
    private const string 包哈希 = "56F7F4B8BF9AEE4B8EFEFBBDD4F67D5F74EBD1B100ED0806DA71BF76AF481AA9";
    private const string 包文件名 = "microsoft.web.webview2." + 版本 + ".nupkg";
    /// <summary>
    /// Tried in this order, and also the only host and path pairs that a redirect is allowed to
    /// lead to.
    /// </summary>
    private static readonly Uri[] 官方下载地址 = {
        new Uri("https://api.nuget.org/v3-flatcontainer/microsoft.web.webview2/" + 版本 + "/" + 包文件名),
        new Uri("https://globalcdn.nuget.org/packages/" + 包文件名)
    };
    /// <summary>
    /// Lazy, so the cache root, assembly folder and lowercased architecture (for example "x64") are
    /// resolved on first use. Automatic redirects are off so that 下载单个地址Async can vet every hop
    /// itself.
    /// </summary>
    private static readonly Lazy<准备器> 默认准备器 = new Lazy<准备器>(() =>
        new 准备器(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeTia", "Components", "WebView2"),
            Path.GetDirectoryName(typeof(WebView2依赖准备).Assembly.Location),
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            () => new HttpClientHandler { AllowAutoRedirect = false }));
    internal static Task<string> 确保可用Async(CancellationToken 取消, Action<string> 更新状态, IEnumerable<string> 可复用目录 = null) {
        return 默认准备器.Value.确保可用Async(取消, 更新状态, 可复用目录);
    }
    private static bool 是官方同包地址(Uri 地址) {
        return 地址 != null && 地址.Scheme == Uri.UriSchemeHttps && 地址.IsDefaultPort && string.IsNullOrEmpty(地址.UserInfo)
            && string.IsNullOrEmpty(地址.Fragment) && 官方下载地址.Any(官方 =>
                string.Equals(官方.Host, 地址.Host, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(官方.AbsolutePath, 地址.AbsolutePath, StringComparison.Ordinal));
    }
    /// <summary>
    /// Matches 301, 302, 303, 307 and 308; 308 is compared by its numeric value.
    /// </summary>
    private static bool 是重定向(HttpStatusCode 状态) {
        return 状态 == HttpStatusCode.MovedPermanently || 状态 == HttpStatusCode.Found || 状态 == HttpStatusCode.SeeOther ||
            状态 == HttpStatusCode.TemporaryRedirect || 状态 == (HttpStatusCode)308;
    }
    /// <summary>
    /// A missing, locked or unreadable file yields false rather than an exception, because
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException; cancellation
    /// still throws.
    /// </summary>
    private static bool 校验文件(string 路径, long 长度, string 哈希, CancellationToken 取消) {
        取消.ThrowIfCancellationRequested();
        try {
            using (FileStream 文件 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 摘要 = SHA256.Create()) {
                // 先校验长度，避免误替换的大文件触发耗时的哈希计算
                if (文件.Length != 长度) return false;
                // BitConverter produces "AB-CD-..." pairs, so removing the dashes leaves 64
                // uppercase hex characters comparable with the stored hash.
                string 实际 = BitConverter.ToString(摘要.ComputeHash(文件)).Replace("-", "");
                取消.ThrowIfCancellationRequested();
                return string.Equals(实际, 哈希, StringComparison.OrdinalIgnoreCase);
            }
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }
    /// <summary>
    /// Any exception thrown by the callback is swallowed here.
    /// </summary>
    private static void 报告(Action<string> 更新状态, string 内容) {
        try {
            if (更新状态 != null) 更新状态(内容);
        } catch (Exception) {
            // 进度回调属于 UI 边界，失败不能改变组件安装结果
        }
    }
    /// <summary>
    /// One required file: its name in the output folder, its entry path inside the package, and its
    /// expected length and hash.
    /// </summary>
    private sealed class 依赖文件 {
        internal readonly string 文件名;
        internal readonly string 包内路径;
        internal readonly long 长度;
        internal readonly string 哈希;
        internal 依赖文件(string 文件名, string 包内路径, long 长度, string 哈希) {
            this.文件名 = 文件名;
            this.包内路径 = 包内路径;
            this.长度 = 长度;
            this.哈希 = 哈希;
        }
    }
    /// <summary>
    /// Only the native loader depends on the architecture; anything other than x86 or arm64 takes
    /// the x64 entry, and the constructor lets only x64 reach that branch.
    /// </summary>
    private static 依赖文件[] 创建文件清单(string 架构) {
        依赖文件 原生 = 架构 == "x86"
            ? new 依赖文件("WebView2Loader.dll", "runtimes/win-x86/native/WebView2Loader.dll", 155488L, "87C61E2CAE380112C60853E28178B8EA9A0D63739FC03CEAD680D4AD3FDE6B7D")
            : 架构 == "arm64"
                ? new 依赖文件("WebView2Loader.dll", "runtimes/win-arm64/native/WebView2Loader.dll", 180064L, "4F48CB32D34298C86CCA2108057EEA0D900B5E422575E926E8086318A0B9CBF0")
                : new 依赖文件("WebView2Loader.dll", "runtimes/win-x64/native/WebView2Loader.dll", 194912L, "3426DCC55FDFB8B5E7AC623CF33B4CCF283FBF68A0C5A65BDDFDB4D749A8ABEE");
        // 顺序必须固定，少一个都不能视为可用
        return new[] {
            new 依赖文件("Microsoft.Web.WebView2.Core.dll", "lib/net462/Microsoft.Web.WebView2.Core.dll", 698208L, "D60E6E94245078CB56E44EBD5F360DC04BF18E460136BE93BFC4CFCA43B98505"),
            new 依赖文件("Microsoft.Web.WebView2.WinForms.dll", "lib/net462/Microsoft.Web.WebView2.WinForms.dll", 38752L, "6A9E6856F23C463783C3AFB0CA5D78F56324C86657162CCB16D5227B3233B32A"),
            原生,
            new 依赖文件("WebView2-LICENSE.txt", "LICENSE.txt", 1487L, "0AF8F1B807512AAE39C2AC1AA4D0CAE65CABECB6FD554B8439A5162A0D6ECA55")
        };
    }
    // 只接受与官方包哈希一致的同一文件名和路径提取的四个白名单文件
    internal sealed class 准备器 {
        /// <summary>
        /// Resolves to &lt;root&gt;/&lt;version&gt;/win-&lt;arch&gt; and holds the ready-* and
        /// .staging-* subfolders.
        /// </summary>
        private readonly string 缓存目录;
        /// <summary>
        /// Always the first reuse candidate, ahead of any folders the caller supplies.
        /// </summary>
        private readonly string 旧安装目录;
        private readonly string 架构;
        private readonly Func<HttpMessageHandler> 创建处理器;
        private readonly 依赖文件[] 文件清单;
        /// <summary>
        /// Serializes preparation per instance; a second caller waits and then normally finds the
        /// first caller's ready folder.
        /// </summary>
        private readonly SemaphoreSlim 门禁 = new SemaphoreSlim(1, 1);
        internal 准备器(string 缓存根目录, string 旧安装目录, string 架构, Func<HttpMessageHandler> 创建处理器) {
            // Any other architecture string, such as "arm", fails construction, so a lazy default
            // instance rethrows on every access.
            if (架构 != "x86" && 架构 != "x64" && 架构 != "arm64") throw new PlatformNotSupportedException("当前处理器架构不支持 WebView2 组件");
            缓存目录 = Path.Combine(缓存根目录, 版本, "win-" + 架构);
            this.旧安装目录 = 旧安装目录;
            this.架构 = 架构;
            this.创建处理器 = 创建处理器;
            文件清单 = 创建文件清单(架构);
        }
        internal async Task<string> 确保可用Async(CancellationToken 取消, Action<string> 更新状态, IEnumerable<string> 可复用目录 = null) {
            // The wait sits outside the try block, so a wait that is cancelled never reaches the
            // Release in finally.
            await 门禁.WaitAsync(取消).ConfigureAwait(false);
            string 暂存目录 = null;
            try {
                取消.ThrowIfCancellationRequested();
                // 原子改名后才可见 ready，目录本身与全部文件均会再次校验
                if (Directory.Exists(缓存目录)) {
                    // Stale ready folders left by earlier runs are tolerated; each one is fully
                    // re-verified, so a folder with altered files is skipped.
                    foreach (string 已准备 in Directory.EnumerateDirectories(缓存目录, "ready-*", SearchOption.TopDirectoryOnly))
                        if (目录完整(已准备, false, 取消)) return 已准备;
                }
                报告(更新状态, "正在准备浏览器内核，需要几十秒到几分钟，请保持网络畅通...");
                Directory.CreateDirectory(缓存目录);
                // A GUID name keeps every attempt in its own staging folder.
                暂存目录 = Path.Combine(缓存目录, ".staging-" + Guid.NewGuid().ToString("N"));
                string 输出目录 = Path.Combine(暂存目录, "files");
                Directory.CreateDirectory(输出目录);

                // Blank entries and case-insensitive duplicates are dropped before checking.
                string 可用旧目录 = 查找可复用目录(new[] { 旧安装目录 }.Concat(可复用目录 ?? Enumerable.Empty<string>()), 取消);
                if (可用旧目录 != null) {
                    foreach (依赖文件 文件 in 文件清单) {
                        取消.ThrowIfCancellationRequested();
                        // Copies without overwrite; the output folder is new, so names cannot
                        // collide. The loader path may come from the older runtimes layout.
                        File.Copy(获取文件路径(可用旧目录, 文件, true), Path.Combine(输出目录, 文件.文件名));
                    }
                } else {
                    报告(更新状态, "正在准备浏览器内核，需要几十秒到几分钟，请保持网络畅通...");
                    string 包路径 = Path.Combine(暂存目录, 包文件名);
                    await 下载官方包Async(包路径, 取消).ConfigureAwait(false);
                    await 提取白名单Async(包路径, 输出目录, 取消).ConfigureAwait(false);
                }
                // The re-check catches files that changed after the source was verified, or
                // extracted content that has the right length but the wrong hash.
                if (!目录完整(输出目录, false, 取消)) throw new InvalidDataException("WebView2 组件校验失败，请重试");
                取消.ThrowIfCancellationRequested();
                string 目标 = Path.Combine(缓存目录, "ready-" + Guid.NewGuid().ToString("N"));
                // Only the files subfolder is moved out, so the ready name appears only after
                // verification; the package left in staging is removed in finally.
                Directory.Move(输出目录, 目标);
                return 目标;
            } finally {
                if (暂存目录 != null) {
                    // Cleanup failures are ignored so that they cannot replace the method's result
                    // or its original exception.
                    try { Directory.Delete(暂存目录, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                门禁.Release();
            }
        }
        /// <summary>
        /// Each candidate is first tried as a flat folder in the older layout, then through its own
        /// &lt;version&gt;/win-&lt;arch&gt;/ready-* subfolders, so another cache root can be
        /// reused.
        /// </summary>
        private string 查找可复用目录(IEnumerable<string> 候选, CancellationToken 取消) {
            foreach (string 目录 in 候选.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase)) {
                取消.ThrowIfCancellationRequested();
                if (目录完整(目录, true, 取消)) return 目录;
                string 架构目录 = Path.Combine(目录, 版本, "win-" + 架构);
                if (Directory.Exists(架构目录)) {
                    foreach (string 已准备 in Directory.EnumerateDirectories(架构目录, "ready-*", SearchOption.TopDirectoryOnly))
                        if (目录完整(已准备, true, 取消)) return 已准备;
                }
            }
            return null;
        }
        /// <summary>
        /// All four files must pass; 旧安装 also lets the loader be found under a runtimes subfolder.
        /// </summary>
        private bool 目录完整(string 目录, bool 旧安装, CancellationToken 取消) {
            if (string.IsNullOrWhiteSpace(目录) || !Directory.Exists(目录)) return false;
            foreach (依赖文件 文件 in 文件清单) {
                if (!校验文件(获取文件路径(目录, 文件, 旧安装), 文件.长度, 文件.哈希, 取消)) return false;
            }
            return true;
        }
        private string 获取文件路径(string 目录, 依赖文件 文件, bool 旧安装) {
            // In the older layout, dir/runtimes/win-x64/native/WebView2Loader.dll is preferred
            // when present; otherwise the flat dir/WebView2Loader.dll is used.
            if (旧安装 && 文件.文件名 == "WebView2Loader.dll") {
                string 架构目录 = Path.Combine(目录, "runtimes", "win-" + 架构, "native", 文件.文件名);
                if (File.Exists(架构目录)) return 架构目录;
            }
            return Path.Combine(目录, 文件.文件名);
        }
        /// <summary>
        /// One 120-second budget covers both URLs and is linked to the caller's token.
        /// </summary>
        private async Task 下载官方包Async(string 包路径, CancellationToken 取消) {
            using (CancellationTokenSource 限时 = CancellationTokenSource.CreateLinkedTokenSource(取消)) {
                限时.CancelAfter(TimeSpan.FromSeconds(120));
                Exception 失败 = null;
                try {
                    foreach (Uri 地址 in 官方下载地址) {
                        限时.Token.ThrowIfCancellationRequested();
                        try {
                            await 下载单个地址Async(地址, 包路径, 限时.Token).ConfigureAwait(false);
                            if (!校验文件(包路径, 包长度, 包哈希, 限时.Token)) throw new InvalidDataException("官方 WebView2 组件包的完整性校验失败");
                            return;
                        } catch (Exception e) when (e is HttpRequestException || e is IOException || e is InvalidDataException) {
                            // If the time limit fired during the failure, this rethrows so the
                            // outer handler reports a timeout instead of trying the next URL.
                            限时.Token.ThrowIfCancellationRequested();
                            失败 = e;
                            if (File.Exists(包路径)) File.Delete(包路径);
                        }
                    }
                } catch (Exception) when (限时.IsCancellationRequested) {
                    取消.ThrowIfCancellationRequested();
                    throw new TimeoutException("WebView2 组件下载超时，请检查网络后重试");
                }
                // Reached only after every URL failed, carrying the last failure as the inner
                // exception.
                throw new IOException("WebView2 组件下载失败，请检查网络后重试", 失败);
            }
        }
        private async Task 下载单个地址Async(Uri 地址, string 包路径, CancellationToken 取消) {
            // The client timeout is disabled because the linked token already enforces the time
            // limit.
            using (HttpClient client = new HttpClient(创建处理器()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan }) {
                int 跳转次数 = 0;
                // Allows four requests in total, the first plus three redirects (the counter
                // passes 0 to 3). Each address, including every redirect target, is re-vetted at
                // the top of the loop.
                while (跳转次数++ < 4) {
                    if (!是官方同包地址(地址)) throw new InvalidDataException("WebView2 组件下载地址不是官方 HTTPS 同版本地址");
                    using (HttpRequestMessage 请求 = new HttpRequestMessage(HttpMethod.Get, 地址))
                    using (HttpResponseMessage 响应 = await client.SendAsync(请求, HttpCompletionOption.ResponseHeadersRead, 取消).ConfigureAwait(false)) {
                        if (是重定向(响应.StatusCode)) {
                            if (响应.Headers.Location == null) throw new InvalidDataException("官方组件下载跳转地址缺失");
                            // A relative Location header is resolved against the current address.
                            地址 = new Uri(地址, 响应.Headers.Location);
                            continue;
                        }
                        响应.EnsureSuccessStatusCode();
                        // A response with no Content-Length passes this check; the streamed total
                        // below still enforces the cap.
                        if (响应.Content == null || 响应.Content.Headers.ContentLength > 最大下载长度) throw new InvalidDataException("WebView2 组件下载大小异常");
                        // Disposing the response on cancellation aborts a read that is blocked on
                        // the network.
                        using (取消.Register(() => 响应.Dispose()))
                        using (Stream 输入 = await 响应.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream 输出 = new FileStream(包路径, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) {
                            byte[] 缓冲 = new byte[81920];
                            long 累计 = 0;
                            int 读取;
                            while ((读取 = await 输入.ReadAsync(缓冲, 0, 缓冲.Length, 取消).ConfigureAwait(false)) > 0) {
                                累计 += 读取;
                                if (累计 > 最大下载长度) throw new InvalidDataException("WebView2 组件下载超出大小限制");
                                await 输出.WriteAsync(缓冲, 0, 读取, 取消).ConfigureAwait(false);
                            }
                            // A short or truncated body is rejected even when it stays under the
                            // cap.
                            if (累计 != 包长度) throw new InvalidDataException("WebView2 组件包长度不完整");
                            return;
                        }
                    }
                }
                throw new InvalidDataException("官方组件下载跳转次数异常");
            }
        }
        /// <summary>
        /// Writes only the listed entries into the flat output folder under their file names;
        /// nothing else in the package is extracted.
        /// </summary>
        private async Task 提取白名单Async(string 包路径, string 输出目录, CancellationToken 取消) {
            using (ZipArchive 包 = ZipFile.OpenRead(包路径)) {
                foreach (依赖文件 文件 in 文件清单) {
                    取消.ThrowIfCancellationRequested();
                    ZipArchiveEntry[] 候选 = 包.Entries.Where(e => string.Equals(e.FullName, 文件.包内路径, StringComparison.Ordinal)).ToArray();
                    // The entry name must match exactly (ordinal comparison) and occur exactly
                    // once, and its uncompressed length must equal the listed length.
                    if (候选.Length != 1 || 候选[0].Length != 文件.长度) throw new InvalidDataException("官方组件包内文件不完整：" + 文件.文件名);
                    using (Stream 输入 = 候选[0].Open())
                    using (FileStream 输出 = new FileStream(Path.Combine(输出目录, 文件.文件名), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) {
                        await 输入.CopyToAsync(输出, 81920, 取消).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
}
