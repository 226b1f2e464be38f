/*
 * Builds a client WebSocket for SignalR on top of HttpWebRequest. ConnectAsync has the
 * WebSocketConnectionContext factory shape and hands off to 连接. 连接 checks the scheme and access
 * token, registers the system request prefixes once per process and requires the created request
 * to already be an upgrade request. It then copies cookies, proxy, credentials, certificates,
 * headers and the bearer token onto the request and sends it. 校验握手 checks the 101 reply against
 * this request's key, and the response stream becomes the transport of a client WebSocket, wrapped
 * in 响应流套接字 so the response lives as long as the socket. Any failure before that hand-off aborts
 * the request and releases whatever was opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace Evtelix.DeviceControl
{
    public static class FrameworkWebSocket
    {
        private const int 缓冲字节数 = 4096;
        /// <summary>
        /// This fixed WebSocket handshake GUID is appended to the client key when computing the
        /// expected Sec-WebSocket-Accept value.
        /// </summary>
        private const string 接受魔数 = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private static readonly object 前缀门 = new object();
        /// <summary>
        /// Stays 0 until 确保系统前缀 has registered the prefixes. It is written under 前缀门 and read with
        /// Volatile, so later calls skip the lock.
        /// </summary>
        private static int 已注册前缀;

        public static ValueTask<WebSocket> ConnectAsync(WebSocketConnectionContext context,
                                                        CancellationToken cancellationToken)
        {
            return new ValueTask<WebSocket>(连接(context, cancellationToken));
        }

        private static async Task<WebSocket> 连接(WebSocketConnectionContext context,
                                                   CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            Uri 地址 = context.Uri;
            HttpConnectionOptions 选项 = context.Options;
            if (地址 == null)
            {
                throw new ArgumentException("连接地址为空", "context");
            }
            if (选项 == null)
            {
                throw new ArgumentException("连接选项为空", "context");
            }
            // wss is always allowed, but plain ws only when the URI host is loopback, so a ws
            // connection never leaves the machine.
            if (!是允许的方案(地址))
            {
                throw new InvalidOperationException("明文 ws 只允许明确回环；其他地址请使用 wss，已拒绝本次连接。");
            }
            cancellationToken.ThrowIfCancellationRequested();

            string 令牌 = null;
            if (选项.AccessTokenProvider != null)
            {
                令牌 = await 选项.AccessTokenProvider().ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (令牌 != null)
            {
                // A CR or LF in the token could add extra header lines, so such a token stops the
                // connection before anything is sent.
                if (令牌.IndexOf('\r') >= 0 || 令牌.IndexOf('\n') >= 0)
                {
                    throw new InvalidOperationException("访问令牌含有换行，已拒绝写入请求头。");
                }
            }

            确保系统前缀();
            HttpWebRequest 请求 = WebRequest.Create(地址) as HttpWebRequest;
            if (请求 == null)
            {
                throw new InvalidOperationException("WebRequest.Create 没有返回 HttpWebRequest。");
            }
            // If the prefix registration did not take effect, the request lacks the upgrade
            // headers and connection group. In that case the connection is refused here instead of
            // going out as an ordinary HTTP request.
            if (!是框架准备的升级请求(请求))
            {
                throw new InvalidOperationException("系统没有为本次请求准备升级头和独立连接组，已停止，没有发送。");
            }

            // Redirects are not followed, so a redirect reply then fails the 101 check in 校验握手.
            请求.AllowAutoRedirect = false;
            请求.ServerCertificateValidationCallback = 只接受系统无误;
            写上连接材料(请求, 选项, 令牌);

            HttpWebResponse 响应 = null;
            WebSocket 裸套接字 = null;
            bool 已交接 = false;
            // Cancelling while the response is awaited aborts the request, which makes
            // GetResponseAsync fail. The catch below reports that failure as an
            // OperationCanceledException.
            CancellationTokenRegistration 取消注册 =
                cancellationToken.Register(() => 中止(请求));
            try
            {
                try
                {
                    WebResponse 原始响应 = await 请求.GetResponseAsync().ConfigureAwait(false);
                    响应 = (HttpWebResponse)原始响应;
                }
                catch (WebException 失败)
                {
                    // A non-success status arrives as a WebException. Its response is kept so the
                    // finally block can close it.
                    响应 = 失败.Response as HttpWebResponse;
                    throw;
                }
                finally
                {
                    // The registration is disposed as soon as the wait ends, so a late
                    // cancellation cannot abort a request whose stream is about to become the
                    // socket's transport.
                    取消注册.Dispose();
                }

                校验握手(请求, 响应);
                Stream 响应保活 = 响应.GetResponseStream();
                if (响应保活 == null)
                {
                    throw new InvalidOperationException("升级响应没有可交接的流。");
                }

                // The subprotocol argument is null, matching the handshake check that rejects any
                // returned subprotocol. The socket uses 4096-byte receive and send buffers, the
                // default keep-alive interval, and does not use the zero masking key.
                裸套接字 = WebSocket.CreateClientWebSocket(
                    响应保活,
                    null,
                    缓冲字节数,
                    缓冲字节数,
                    WebSocket.DefaultKeepAliveInterval,
                    false,
                    WebSocket.CreateClientBuffer(缓冲字节数, 缓冲字节数));
                响应流套接字 套接字 = new 响应流套接字(裸套接字, 响应);
                // Clearing the locals and setting 已交接 moves ownership of the socket and response
                // to the wrapper, so the finally block leaves them open.
                裸套接字 = null;
                响应 = null;
                已交接 = true;
                return 套接字;
            }
            catch (Exception 失败)
            {
                // Once the caller's token is cancelled, any failure is reported as cancellation
                // carrying that token. Otherwise the original exception is rethrown unchanged.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("本次 WebSocket 升级已取消。", 失败, cancellationToken);
                }
                throw;
            }
            finally
            {
                取消注册.Dispose();
                // On every path that did not hand over, the socket is disposed, the response
                // closed and the request aborted. Each step ignores its own exceptions so cleanup
                // cannot hide the original error.
                if (!已交接)
                {
                    if (裸套接字 != null)
                    {
                        try { 裸套接字.Dispose(); }
                        catch (Exception) { }
                    }
                    if (响应 != null)
                    {
                        try { 响应.Close(); }
                        catch (Exception) { }
                    }
                    中止(请求);
                }
            }
        }

        // 官方兼容点会修改全局前缀表，必须先排队再在请求创建前完成。
        private static void 确保系统前缀()
        {
            // This is double-checked locking: the lock-free read returns at once after the first
            // registration, and the recheck under the lock keeps two racing callers from
            // registering twice.
            if (Volatile.Read(ref 已注册前缀) != 0)
            {
                return;
            }
            lock (前缀门)
            {
                if (已注册前缀 != 0)
                {
                    return;
                }
                WebSocket.RegisterPrefixes();
                Volatile.Write(ref 已注册前缀, 1);
            }
        }

        private static bool 是允许的方案(Uri 地址)
        {
            if (string.Equals(地址.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(地址.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
                   && 地址.IsLoopback;
        }

        private static bool 是框架准备的升级请求(HttpWebRequest 请求)
        {
            string 组名 = 请求.ConnectionGroupName;
            if (string.IsNullOrEmpty(组名) ||
                组名.IndexOf("WebSocket", StringComparison.Ordinal) != 0)
            {
                return false;
            }
            if (!含有令牌(请求.Headers["Connection"], "Upgrade"))
            {
                return false;
            }
            if (!含有令牌(请求.Headers["Upgrade"], "websocket"))
            {
                return false;
            }
            if (string.IsNullOrEmpty(请求.Headers["Sec-WebSocket-Key"]))
            {
                return false;
            }
            return 请求.Headers["Sec-WebSocket-Version"] == "13";
        }

        // 握手未完成前任何证书错误都拒绝；这里不记录回调参数或端点标识。
        private static bool 只接受系统无误(object sender, X509Certificate certificate,
                                           X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Explicit Credentials take precedence, and UseDefaultCredentials is applied only when
        /// none are given and the option is true. Custom headers skip empty names and the reserved
        /// handshake names so they cannot overwrite the prepared upgrade headers; a null value
        /// becomes an empty header. The bearer token is trimmed and written last, so it replaces
        /// any Authorization entry from Options.Headers, and a blank token adds nothing.
        /// </summary>
        private static void 写上连接材料(HttpWebRequest 请求, HttpConnectionOptions 选项,
                                         string 令牌)
        {
            if (选项.Cookies != null)
            {
                请求.CookieContainer = 选项.Cookies;
            }
            if (选项.Proxy != null)
            {
                请求.Proxy = 选项.Proxy;
            }
            if (选项.Credentials != null)
            {
                请求.Credentials = 选项.Credentials;
            }
            else if (选项.UseDefaultCredentials.GetValueOrDefault())
            {
                请求.UseDefaultCredentials = true;
            }
            if (选项.ClientCertificates != null)
            {
                foreach (X509Certificate 证书 in 选项.ClientCertificates)
                {
                    请求.ClientCertificates.Add(证书);
                }
            }
            if (选项.Headers != null)
            {
                foreach (KeyValuePair<string, string> 项 in 选项.Headers)
                {
                    if (!string.IsNullOrEmpty(项.Key) && !是保留握手头(项.Key))
                    {
                        请求.Headers[项.Key] = 项.Value ?? string.Empty;
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(令牌))
            {
                请求.Headers[HttpRequestHeader.Authorization] = "Bearer " + 令牌.Trim();
            }
        }

        private static bool 是保留握手头(string 名称)
        {
            return 名称.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Host", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Sec-WebSocket-Version", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Sec-WebSocket-Protocol", StringComparison.OrdinalIgnoreCase)
                   || 名称.Equals("Sec-WebSocket-Extensions", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects any reply other than 101 that carries both upgrade tokens and an accept value
        /// equal, after trimming, to the one computed from this request's key. No subprotocol or
        /// extension was offered, so a reply naming either also fails.
        /// </summary>
        private static void 校验握手(HttpWebRequest 请求, HttpWebResponse 响应)
        {
            if (响应 == null)
            {
                throw new InvalidOperationException("没有升级响应。");
            }
            if (响应.StatusCode != HttpStatusCode.SwitchingProtocols)
            {
                throw new InvalidOperationException("WebSocket 升级需要 HTTP 101，实际 "
                                                    + ((int)响应.StatusCode).ToString() + "。");
            }
            if (!含有令牌(响应.Headers["Connection"], "Upgrade"))
            {
                throw new InvalidOperationException("响应 Connection 没有 Upgrade 令牌。");
            }
            if (!含有令牌(响应.Headers["Upgrade"], "websocket"))
            {
                throw new InvalidOperationException("响应 Upgrade 没有 websocket 令牌。");
            }
            string 应答 = 计算接受应答(请求.Headers["Sec-WebSocket-Key"]);
            string 实际 = 响应.Headers["Sec-WebSocket-Accept"];
            if (string.IsNullOrEmpty(实际) ||
                !string.Equals(实际.Trim(), 应答, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Sec-WebSocket-Accept 不是本次密钥的应答。");
            }
            if (!string.IsNullOrEmpty(响应.Headers["Sec-WebSocket-Protocol"]))
            {
                throw new InvalidOperationException("响应包含未提议的子协议。");
            }
            if (!string.IsNullOrEmpty(响应.Headers["Sec-WebSocket-Extensions"]))
            {
                throw new InvalidOperationException("响应包含未提议的扩展。");
            }
        }

        /// <summary>
        /// Returns the Base64 of the SHA-1 digest of the key with the fixed GUID appended; this is
        /// the value a compliant server sends in Sec-WebSocket-Accept.
        /// </summary>
        private static string 计算接受应答(string 密钥)
        {
            using (SHA1 算法 = SHA1.Create())
            {
                byte[] 摘要 = 算法.ComputeHash(Encoding.ASCII.GetBytes(密钥 + 接受魔数));
                return Convert.ToBase64String(摘要);
            }
        }

        /// <summary>
        /// Looks for a token in a comma list, case-insensitively, ignoring spaces and any
        /// ;parameters. For example, "keep-alive, Upgrade" and "upgrade; x=1" both contain Upgrade,
        /// while a null or empty header contains nothing.
        /// </summary>
        private static bool 含有令牌(string 头值, string 令牌)
        {
            if (string.IsNullOrEmpty(头值))
            {
                return false;
            }
            foreach (string 原片段 in 头值.Split(','))
            {
                string 片段 = 原片段.Trim();
                int 分号 = 片段.IndexOf(';');
                if (分号 >= 0)
                {
                    片段 = 片段.Substring(0, 分号).Trim();
                }
                if (片段.Equals(令牌, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by the cancellation callback and by cleanup, so any error from Abort is swallowed
        /// and neither caller can throw from it.
        /// </summary>
        private static void 中止(HttpWebRequest 请求)
        {
            try { 请求.Abort(); }
            catch (Exception) { }
        }

        // 交出套接字后必须保住响应流。
        private sealed class 响应流套接字 : WebSocket
        {
            private readonly WebSocket 内部;
            private readonly HttpWebResponse 响应;
            private int 已释放;

            public 响应流套接字(WebSocket 内部, HttpWebResponse 响应)
            {
                this.内部 = 内部;
                this.响应 = 响应;
            }

            public override WebSocketCloseStatus? CloseStatus { get { return 内部.CloseStatus; } }

            public override string CloseStatusDescription { get { return 内部.CloseStatusDescription; } }

            public override WebSocketState State { get { return 内部.State; } }

            public override string SubProtocol { get { return 内部.SubProtocol; } }

            public override void Abort() { 内部.Abort(); }

            public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            {
                return 内部.CloseAsync(closeStatus, statusDescription, cancellationToken);
            }

            public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            {
                return 内部.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
            }

            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            {
                return 内部.ReceiveAsync(buffer, cancellationToken);
            }

            public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            {
                return 内部.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
            }

            /// <summary>
            /// An atomic flag makes this run only once, so repeated Dispose calls are harmless. The
            /// inner socket is disposed before the response is closed; Abort on its own leaves the
            /// response open.
            /// </summary>
            public override void Dispose()
            {
                if (Interlocked.Exchange(ref 已释放, 1) == 0)
                {
                    try { 内部.Dispose(); }
                    catch (Exception) { }
                    try { 响应.Close(); }
                    catch (Exception) { }
                }
            }
        }
    }
}
