/*
 * Keeps a device connected to a SignalR hub at the server URL plus "/control-relay" until the
 * stopping token fires, reconnecting with capped exponential backoff after each session ends. Each
 * pass of RunAsync builds a new HubConnection, registers presence, policy-change and feature
 * handlers, starts the connection, negotiates a timing policy and then stays in RunPresence.
 * RunPresence either sends Ready pulses or idles in on-demand mode. The deviceToken field is
 * shared by the HTTP handler, the access token provider and renewal, and is read and replaced
 * through Volatile and Interlocked. When a policy carries an authentication expiry and
 * RenewAccessToken is set, the session is persistent, and the token is renewed before the next
 * connect unless MaintainAccess reported that the connection can be kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Evtelix.DeviceControl {
public sealed partial class DeviceControlClient {
    private readonly DeviceConnectionOptions options;
    private readonly Action<string> report;
    private readonly Func<bool> ready;
    private readonly DeviceControlFeature[] features;
    /// <summary>
    /// Current bearer token, seeded from the options and replaced after each successful renewal;
    /// every request and access token read takes the latest value.
    /// </summary>
    private string deviceToken;
    /// <summary>
    /// Presence state of the current session: 0 until presence starts after a connect, 1 for
    /// heartbeat pulses, 2 for on-demand idling.
    /// </summary>
    private int presenceMode;

    /// <summary>
    /// Gets a 20-second linked token before a persistent session reconnects; a null or blank result
    /// ends RunAsync. When unset, WatchConnectionPolicy is never tried and no session is
    /// persistent.
    /// </summary>
    public Func<CancellationToken, Task<string>> RenewAccessToken { get; set; }
    public Action AccessPurposeChanged { get; set; }
    /// <summary>
    /// Validates the options and copies three of their fields. Null report and ready delegates
    /// become a no-op and an always-true check. The features array is cloned so the caller's array
    /// can change without effect, and any null entry throws ArgumentException.
    /// </summary>
    public DeviceControlClient(DeviceConnectionOptions options, Action<string> report, Func<bool> ready = null, params DeviceControlFeature[] features) {
        if (options == null) throw new ArgumentNullException("options");
        options.Validate();
        this.options = new DeviceConnectionOptions { DeviceId = options.DeviceId, ServerUrl = options.ServerUrl, DeviceToken = options.DeviceToken };
        deviceToken = options.DeviceToken;
        this.report = report ?? delegate { };
        this.ready = ready ?? delegate { return true; };
        this.features = features == null ? new DeviceControlFeature[0] : (DeviceControlFeature[])features.Clone();
        foreach (var feature in this.features) if (feature == null) throw new ArgumentException("控制功能不能为空。");
    }

    /// <summary>
    /// Returns when stopping is cancelled or a renewal yields an empty token, and any other
    /// exception propagates; every exit path still runs StopAsync on all features and reports their
    /// failures.
    /// </summary>
    public async Task RunAsync(CancellationToken stopping) {
        var attempts = 0;
        var random = new Random();
        var persistent = false;
        var keepConnected = false;
        try {
            while (!stopping.IsCancellationRequested) {
                // While not ready, it polls once a second and clears keepConnected, so a
                // persistent session renews its token before the next connect.
                if (!ready()) {
                    keepConnected = false;
                    await Task.Delay(1000, stopping).ConfigureAwait(false);
                    continue;
                }

                // Renewal runs only when the previous session was persistent and its maintenance
                // task did not report the connection as keepable.
                if (persistent && !keepConnected) {
                    using (var renewal = CancellationTokenSource.CreateLinkedTokenSource(stopping)) {
                        renewal.CancelAfter(20000);
                        var renewed = await RenewAccessToken(renewal.Token).ConfigureAwait(false);
                        // If the 20-second limit passed but stopping did not fire, this throws
                        // OperationCanceledException; the catch filter lets it leave RunAsync,
                        // after the features are stopped.
                        renewal.Token.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(renewed)) return;
                        Interlocked.Exchange(ref deviceToken, renewed);
                    }
                }
                keepConnected = false;

                // The session token cancels on a close, on stopping, or in the finally block, and
                // it ends the HTTP handler's streams, feature tasks and the presence loop
                // together.
                using (var session = CancellationTokenSource.CreateLinkedTokenSource(stopping)) {
                    var transportOptions = new Action<HttpConnectionOptions>(http => {
                        http.AccessTokenProvider = ReadAccessToken;
                        // Requires an HttpClientHandler, turns off redirects, accepts a server
                        // certificate only with no SSL policy errors, and wraps the handler so
                        // each request carries the current token.
                        http.HttpMessageHandlerFactory = inner => {
                            var client = inner as System.Net.Http.HttpClientHandler;
                            if (inner is System.Net.Http.HttpClientHandler == false) throw new InvalidOperationException("设备控制证书校验不可用。");
                            client.AllowAutoRedirect = false;
                            client.ServerCertificateCustomValidationCallback = delegate(System.Net.Http.HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
                                return errors == System.Net.Security.SslPolicyErrors.None;
                            };
                            return new SessionHttpHandler(inner, session.Token, delegate { return Volatile.Read(ref deviceToken); });
                        };
                        http.WebSocketFactory = FrameworkWebSocket.ConnectAsync;
                        http.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
                    });
                    var connection = new HubConnectionBuilder().WithUrl(options.ServerUrl.TrimEnd('/') + "/control-relay", transportOptions)
                        .ConfigureLogging(logging => logging.ClearProviders()).Build();
                    // Defaults before a policy is known; they match ApplyPresenceTiming with a
                    // null policy: 5 s keep-alive and 20 s server timeout.
                    connection.KeepAliveInterval = TimeSpan.FromSeconds(5);
                    connection.ServerTimeout = TimeSpan.FromSeconds(20);
                    // Only closes that occur before the session is cancelled are reported;
                    // cancelling here wakes RunPresence and the feature tasks.
                    connection.Closed += error => {
                        if (!session.IsCancellationRequested) Report("连接关闭：" + FailureCode(error));
                        session.Cancel();
                        return Task.CompletedTask;
                    };
                    var connectedAt = DateTime.UtcNow;
                    var context = new DeviceControlConnection(connection, options.DeviceId, ready, Report, session, stopping);
                    var subscriptions = new List<IDisposable>();
                    var pendingFeatures = new List<DeviceControlFeature>();
                    var tasks = new List<Task>();
                    Task<bool> presenceTask = null;
                    var stage = "建立连接";
                    try {
                        Volatile.Write(ref presenceMode, 0);
                        subscriptions.Add(DeviceControlPresence.Listen(context));
                        // A maximum count of 1 folds any number of change notices into one pending
                        // refresh.
                        var policyChanged = new SemaphoreSlim(0, 1);
                        subscriptions.Add(context.On<int>("ConnectionPolicyChanged", version => { if (version == 1) RequestPolicyRefresh(policyChanged); return Task.CompletedTask; }));
                        // A feature whose Register throws is reported and skipped, so its RunAsync
                        // does not start for this session.
                        foreach (var feature in features) {
                            try {
                                subscriptions.Add(feature.Register(context));
                                pendingFeatures.Add(feature);
                            } catch (Exception error) { Report("控制功能注册失败：" + FailureCode(error)); }
                        }
                        Report("connecting");
                        using (var call = CancellationTokenSource.CreateLinkedTokenSource(session.Token)) {
                            call.CancelAfter(10000);
                            await connection.StartAsync(call.Token).ConfigureAwait(false);
                        }
                        stage = "连接策略协商";
                        // With a renewal callback, WatchConnectionPolicy is tried first; a
                        // HubException yields null and falls back to ConnectionPolicy. An invalid
                        // policy throws and ends the session.
                        var policy = RenewAccessToken == null ? null : await NegotiatePolicy(context, "WatchConnectionPolicy").ConfigureAwait(false);
                        policy = policy ?? await NegotiatePolicy(context).ConfigureAwait(false);
                        ApplyPresenceTiming(connection, policy);
                        // A null policy or a zero expiry makes the session non-persistent, so the
                        // next connect reuses the current token.
                        persistent = policy?.AuthenticationExpiresAt > 0 && RenewAccessToken != null;
                        if (persistent) {
                            presenceTask = MaintainAccess(context, policy, policyChanged);
                            tasks.Add(presenceTask);
                            Report("persistent");
                        }
                        connectedAt = DateTime.UtcNow;
                        foreach (var registered in pendingFeatures) {
                            var feature = registered;
                            // Features start on the thread pool only after negotiation, so they
                            // run against a connection that is online.
                            tasks.Add(Task.Run(() => RunFeature(feature, context)));
                        }
                        stage = "连接在线";
                        await RunPresence(context, connection, policy, persistent, policyChanged).ConfigureAwait(false);
                    } catch (Exception error) {
                        // The stage string records whether the failure came during connect,
                        // negotiation or online presence.
                        if (!stopping.IsCancellationRequested) Report("offline；阶段=" + stage + "；原因=" + FailureCode(error));
                    } finally {
                        // Order matters: cancel first so tasks can finish, wait for them, then
                        // read the presence result, and only then unbind handlers and dispose the
                        // connection.
                        session.Cancel();
                        await Task.WhenAll(tasks).ConfigureAwait(false);
                        keepConnected = presenceTask != null && await presenceTask.ConfigureAwait(false);
                        foreach (var subscription in subscriptions) {
                            try { if (subscription != null) subscription.Dispose(); } catch (Exception error) { Report("控制功能解绑失败：" + FailureCode(error)); }
                        }
                        try { await connection.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
                    }
                    // Example: a session lasting 75 s resets attempts to 0, so the next delay is
                    // about 1 s.
                    if ((DateTime.UtcNow - connectedAt).TotalSeconds >= 60) attempts = 0;
                }
                // Attempts 0 to 5 give 1, 2, 4, 8, 16 and min(30, 32) = 30 seconds, plus 0 to 1 s
                // of jitter; the post-increment means later attempts stay at 30.
                var delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempts++, 5))) + random.NextDouble());
                await Task.Delay(delay, stopping).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (stopping.IsCancellationRequested) {
        } finally {
            foreach (var feature in features) {
                try { await feature.StopAsync().ConfigureAwait(false); } catch (Exception error) { Report("控制功能停止失败：" + FailureCode(error)); }
            }
        }
    }

    /// <summary>
    /// A cancellation is swallowed only once the connection's Stopping token is cancelled; other
    /// failures are reported rather than rethrown, so the WhenAll in RunAsync does not fault on
    /// features.
    /// </summary>
    private async Task RunFeature(DeviceControlFeature feature, DeviceControlConnection connection) {
        try { await feature.RunAsync(connection).ConfigureAwait(false); }
        catch (OperationCanceledException) when (connection.Stopping.IsCancellationRequested) { }
        catch (Exception error) { Report("控制功能后台任务失败：" + FailureCode(error)); }
    }

    /// <summary>
    /// Exceptions from the caller's report delegate are discarded so reporting cannot break the
    /// reconnect loop.
    /// </summary>
    private void Report(string state) {
        try { report(state); } catch (Exception) {}
    }

    /// <summary>
    /// The lock makes the check and the Release one step; otherwise two callers could both see 0,
    /// and the second Release would exceed the maximum of 1 and throw.
    /// </summary>
    private static void RequestPolicyRefresh(SemaphoreSlim changed) {
        lock (changed) if (changed.CurrentCount == 0) changed.Release();
    }

    /// <summary>
    /// Examples: with no policy, 5 s and 20 s; with a 10 s heartbeat and 30 s timeout, 20 s and 30
    /// s; on demand, 90 s and 720 s. With WebSocketKeepAliveOnly on demand, the client keep-alive
    /// is pushed out to one day.
    /// </summary>
    private static void ApplyPresenceTiming(HubConnection connection, DeviceConnectionPolicy policy, bool onDemand = false) {
        var idleOnly = onDemand && policy != null && policy.WebSocketKeepAliveOnly;
        connection.KeepAliveInterval = idleOnly ? TimeSpan.FromDays(1) : TimeSpan.FromMilliseconds(onDemand ? 90000 : policy == null ? 5000 : policy.HeartbeatMilliseconds * 2);
        connection.ServerTimeout = TimeSpan.FromMilliseconds(onDemand ? 720000 : policy == null ? 20000 : policy.TimeoutMilliseconds);
    }

    /// <summary>
    /// The outer loop picks a mode again after each accepted policy refresh. The inner loop pulses
    /// or only waits, and both loops end when the context is no longer ready; pulse or wait
    /// failures propagate to RunAsync.
    /// </summary>
    private async Task RunPresence(DeviceControlConnection context, HubConnection connection, DeviceConnectionPolicy policy, bool renewable, SemaphoreSlim policyChanged) {
        while (context.IsReady) {
            var onDemand = policy != null && policy.OnDemandSupported && renewable;
            if (onDemand) {
                // Skips EnableOnDemand when the server already reports on-demand as active and
                // this client is already idling, for example after a refresh.
                var alreadyIdle = policy.OnDemandActive && Volatile.Read(ref presenceMode) == 2;
                onDemand = alreadyIdle || await TryEnterOnDemand(context, connection, policy).ConfigureAwait(false);
            }
            ApplyPresenceTiming(connection, policy, onDemand);
            Volatile.Write(ref presenceMode, onDemand ? 2 : 1);
            // On demand, the 1-second interval only bounds how often readiness and policy changes
            // are checked.
            var interval = onDemand ? 1000 : policy == null ? 5000 : policy.HeartbeatMilliseconds;
            while (context.IsReady) {
                if (!onDemand) {
                    await PulsePresence(context, policy).ConfigureAwait(false);
                }
                // A signalled refresh that returns null from a HubException keeps the old policy
                // and stays in the inner loop; an invalid policy throws.
                if (await policyChanged.WaitAsync(interval, context.Stopping).ConfigureAwait(false)) {
                    var refreshed = await NegotiatePolicy(context).ConfigureAwait(false);
                    if (refreshed != null) { policy = refreshed; break; }
                }
            }
        }
    }

    /// <summary>
    /// Sends one pulse, then applies the on-demand timing before asking, so the connection
    /// tolerates the long idle once it is granted. The grant must echo the exact 90000 and 720000
    /// values and the same keep-alive-only flag. A HubException returns false, and the caller then
    /// restores normal timing.
    /// </summary>
    private async Task<bool> TryEnterOnDemand(DeviceControlConnection context, HubConnection connection, DeviceConnectionPolicy policy) {
        await PulsePresence(context, policy).ConfigureAwait(false);
        try {
            using (var call = CancellationTokenSource.CreateLinkedTokenSource(context.Stopping)) {
                call.CancelAfter(7000);
                ApplyPresenceTiming(connection, policy, true);
                var granted = await context.InvokeAsync<DeviceConnectionPolicy>("EnableOnDemand", call.Token).ConfigureAwait(false);
                return granted != null && granted.OnDemandActive && granted.OnDemandSupported && granted.IdleKeepAliveMilliseconds == 90000 && granted.ReceiveTimeoutMilliseconds == 720000 && granted.WebSocketKeepAliveOnly == (policy != null && policy.WebSocketKeepAliveOnly);
            }
        } catch (HubException) { return false; }
    }

    private async Task PulsePresence(DeviceControlConnection context, DeviceConnectionPolicy policy) {
        using (var call = CancellationTokenSource.CreateLinkedTokenSource(context.Stopping)) {
            // Example: a 30000 ms timeout and 10000 ms heartbeat give a 20000 ms limit. Validation
            // ensures timeout is at least twice the heartbeat, so the limit is at least one
            // heartbeat.
            call.CancelAfter(policy == null ? 7000 : policy.TimeoutMilliseconds - policy.HeartbeatMilliseconds);
            await context.InvokeAsync("Ready", call.Token).ConfigureAwait(false);
        }
        Report("online");
    }

    /// <summary>
    /// A HubException returns null. Otherwise the policy must be version 1, with a heartbeat of 1
    /// to 60 s and a timeout from twice the heartbeat up to 180 s. When it has an expiry, the
    /// remaining time must be 1 to 630000 ms. When on-demand is active, it must be supported with
    /// exactly 90000 and 720000 ms.
    /// </summary>
    private static async Task<DeviceConnectionPolicy> NegotiatePolicy(DeviceControlConnection connection, string method = "ConnectionPolicy") {
        using (var call = CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping)) {
            call.CancelAfter(7000);
            DeviceConnectionPolicy policy;
            try {
                policy = await connection.InvokeAsync<DeviceConnectionPolicy>(method, call.Token).ConfigureAwait(false);
            } catch (HubException) { return null; }
            if (policy == null || policy.Version != 1 || policy.HeartbeatMilliseconds < 1000 || policy.HeartbeatMilliseconds > 60000 || policy.TimeoutMilliseconds < policy.HeartbeatMilliseconds * 2 || policy.TimeoutMilliseconds > 180000 || (policy.AuthenticationExpiresAt > 0 && (policy.AuthenticationRemainingMilliseconds <= 0 || policy.AuthenticationRemainingMilliseconds > 10 * 60 * 1000 + 30 * 1000)) || (policy.OnDemandActive && (!policy.OnDemandSupported || policy.IdleKeepAliveMilliseconds != 90000 || policy.ReceiveTimeoutMilliseconds != 720000))) throw new InvalidOperationException("设备连接策略无效。");
            return policy;
        }
    }

    /// <summary>
    /// One handler per session; its registration on the session token disposes the most recent
    /// event-stream response when the session is cancelled, and disposal removes the registration.
    /// </summary>
    private sealed class SessionHttpHandler : System.Net.Http.DelegatingHandler {
        private readonly CancellationToken stopping;
        private readonly CancellationTokenRegistration cancellation;
        private readonly Func<string> token;
        private System.Net.Http.HttpResponseMessage streamResponse;

        internal SessionHttpHandler(System.Net.Http.HttpMessageHandler inner, CancellationToken stopping, Func<string> token) : base(inner) {
            this.stopping = stopping;
            this.token = token;
            cancellation = stopping.Register(AbortStream);
        }

        protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken) {
            // Sets the header on every request, so a token renewed between requests is picked up
            // without rebuilding the handler.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token());
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (string.Equals(response.Content?.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase)) {
                // The client still holds this response stream while relaying it.
                // Closing the connection alone can leave that direct stream open.
                Interlocked.Exchange(ref streamResponse, response)?.Dispose();
                // If the session was cancelled during the send, the registered abort has already
                // run, so this response is disposed here and the call throws.
                if (stopping.IsCancellationRequested) {
                    AbortStream();
                    stopping.ThrowIfCancellationRequested();
                }
            }
            return response;
        }

        private void AbortStream() {
            try { Interlocked.Exchange(ref streamResponse, null)?.Dispose(); } catch (Exception) { }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                cancellation.Dispose();
                AbortStream();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Walks at most eight exceptions down the InnerException chain and joins their type names with
    /// " -&gt; ", adding hub, native exit, cancellation, socket or web status details. A null error
    /// means a close with no exception, reported as "remote_closed".
    /// </summary>
    public static string FailureCode(Exception error) {
        if (error == null) return "remote_closed";
        var codes = new List<string>();
        for (var depth = 0; error != null && depth < 8; depth++, error = error.InnerException) {
            var code = error.GetType().Name;
            if (error is HubException hub) code += ":" + ControlFailurePolicy.HubCode(hub);
            if (error is NativeUpdateCheckException native) code += ":native_" + native.ExitCode;
            if (error is OperationCanceledException) code += ":timeout_or_cancelled";
            if (error is System.Net.Sockets.SocketException socket) code += ":" + socket.SocketErrorCode;
            if (error is WebException web) code += ":" + web.Status;
            codes.Add(code);
        }
        return string.Join(" -> ", codes);
    }

    /// <summary>
    /// Accepts a dot-separated token of at most 256 characters: one prefix needs six parts with 64
    /// lowercase hex characters in part 2, and two others need five parts. The issue and expiry
    /// fields sit at Length-3 and Length-2 as plain digits exactly 600 apart. Part 1 must decode to
    /// 1 to 64 word characters or hyphens, and the last part to 32 bytes. The identity is the parts
    /// before the issue field.
    /// </summary>
    private static bool TryDescribeRenewalTicket(string token, out string identity, out long expirySeconds) {
        identity = null;
        expirySeconds = 0;
        if (string.IsNullOrEmpty(token) || token.Length > 256) return false;
        var parts = token.Split('.');
        if (parts[0] == "ixlavio-operations-recovery-v1") {
            if (parts.Length != 6 || !Regex.IsMatch(parts[2], "\\A[0-9a-f]{64}\\z")) return false;
        } else if (parts.Length != 5 || (parts[0] != "ixlavio-mobile-device-v1" && parts[0] != "ixlavio-operations-device-v1")) {
            return false;
        }
        var expirationIndex = parts.Length - 3;
        long issued;
        if (!long.TryParse(parts[expirationIndex], NumberStyles.None, CultureInfo.InvariantCulture, out issued) ||
            !long.TryParse(parts[expirationIndex + 1], NumberStyles.None, CultureInfo.InvariantCulture, out expirySeconds) ||
            expirySeconds - issued != 600) return false;
        var namespacePart = DecodeTicketField(parts[1]);
        if (namespacePart == null || !Regex.IsMatch(System.Text.Encoding.ASCII.GetString(namespacePart), "\\A[A-Za-z0-9_-]{1,64}\\z") ||
            DecodeTicketField(parts[expirationIndex + 2])?.Length != 32) return false;
        identity = string.Join(".", parts, 0, expirationIndex);
        return true;
    }

    /// <summary>
    /// Reads unpadded base64url: for example, 43 characters pad to 44 and decode to 32 bytes.
    /// Re-encoding must reproduce the input exactly, so non-canonical text returns null, as does
    /// malformed text.
    /// </summary>
    private static byte[] DecodeTicketField(string value) {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        try {
            var decoded = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
            return Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_') == value ? decoded : null;
        } catch (FormatException) { return null; }
    }

    /// <summary>
    /// Reports the change, runs the caller's callback with failures reported, and always aborts the
    /// connection so RunAsync starts a new session.
    /// </summary>
    private void RecheckAccessPurpose(DeviceControlConnection connection) {
        Report("授权用途已变化，自动重新连接");
        try { AccessPurposeChanged?.Invoke(); }
        catch (Exception error) { Report("连接用途重新核验通知失败：" + FailureCode(error)); }
        finally { connection.Abort(); }
    }

    /// <summary>
    /// Serves SignalR's access token provider with whatever token is current at the moment of the
    /// call.
    /// </summary>
    private Task<string> ReadAccessToken() {
        return Task.FromResult(Volatile.Read(ref deviceToken));
    }
}
}
