using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl
{
    public sealed class DeviceConnectionOptions
    {
        public string DeviceId { get; set; }
        public string ServerUrl { get; set; }
        public string DeviceToken { get; set; }

        /// <summary>
        /// The relay must be https, or plain http only to an explicit loopback address, the same
        /// rule FrameworkWebSocket applies to ws and wss.
        /// </summary>
        public void Validate()
        {
            // DeviceId must be non-blank and at most 64 characters, the same limit
            // IncidentReceipt.IsValid applies to a receipt's device.
            if (string.IsNullOrWhiteSpace(DeviceId) || DeviceId.Length > 64) throw new ArgumentException("设备编号无效。");
            if (string.IsNullOrWhiteSpace(DeviceToken)) throw new ArgumentException("设备令牌不能为空。");
            Uri address;
            // The address may carry only scheme, host, port and path; any user info, query string
            // or fragment makes it invalid.
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out address) || address.UserInfo.Length != 0 || address.Query.Length != 0 || address.Fragment.Length != 0)
                throw new ArgumentException("控制服务器地址无效。");
            if (!(address.Scheme == Uri.UriSchemeHttps || (address.Scheme == Uri.UriSchemeHttp && address.IsLoopback)))
                throw new ArgumentException("明文 http 只允许明确回环；其他地址请使用 https。");
        }
    }

    /// <summary>The relay's connection policy; times are milliseconds, AuthenticationExpiresAt Unix seconds.</summary>
    public sealed class DeviceConnectionPolicy
    {
        public int Version { get; set; }
        public int HeartbeatMilliseconds { get; set; }
        public int TimeoutMilliseconds { get; set; }
        public long AuthenticationExpiresAt { get; set; }
        public long AuthenticationRemainingMilliseconds { get; set; }
        public bool OnDemandSupported { get; set; }
        public bool OnDemandActive { get; set; }
        public int IdleKeepAliveMilliseconds { get; set; }
        public int ReceiveTimeoutMilliseconds { get; set; }
        public bool WebSocketKeepAliveOnly { get; set; }
    }

    public enum ControlRetryAction { Retry, WaitForRevision, WaitForConnection, Reconnect }

    [DataContract]
    public sealed class IncidentReceipt
    {
        [DataMember(Name = "incidentId")] public string IncidentId { get; set; }
        [DataMember(Name = "deviceId")] public string DeviceId { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }

        /// <summary>
        /// A receipt counts only with a hyphenated GUID ("D" form, 32 hex digits in 8-4-4-4-12
        /// groups), a device id of 1 to 64 characters and a state of 1 to 32 characters.
        /// </summary>
        public bool IsValid()
        {
            Guid id;
            return Guid.TryParseExact(IncidentId, "D", out id) && !string.IsNullOrWhiteSpace(DeviceId) && DeviceId.Length <= 64 && !string.IsNullOrEmpty(State) && State.Length <= 32;
        }
    }

    /// <summary>One local fault report, as the host writes them (a JSON array).</summary>
    [DataContract]
    public sealed class IncidentReport
    {
        [DataMember(Name = "incidentId")] public string IncidentId { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "occurredAt")] public long OccurredAt { get; set; }
    }

    public sealed class DeviceUpdateRegistration
    {
        public string DeviceId { get; set; }
        public long Revision { get; set; }
        public string Token { get; set; }
    }

    [DataContract]
    public sealed class DeviceUpdateResult
    {
        [DataMember(Name = "requestId")] public string RequestId { get; set; }
        [DataMember(Name = "revision")] public long Revision { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        /// <summary>The result file it was read from, removed on acknowledgement.</summary>
        [IgnoreDataMember] internal string File { get; set; }
    }

    /// <summary>A launcher update check that ended with a native failure code.</summary>
    public sealed class NativeUpdateCheckException : Exception
    {
        public uint ExitCode { get; }
        public string RequestId { get; }
        public int SystemError { get; }

        public NativeUpdateCheckException(uint exitCode, string requestId, int systemError) : base("启动器更新检查失败：" + exitCode)
        {
            ExitCode = exitCode;
            RequestId = requestId;
            SystemError = systemError;
        }

        /// <summary>Codes 3000–3099 wait for a state or assignment change (3021: blocked by security software); retrying does not help.</summary>
        public static bool 需要持久阻断(uint exitCode) { return exitCode >= 3000 && exitCode < 3100; }
    }

    public interface ILauncherUpdateBridge
    {
        bool Supported { get; }
        string ResultsDirectory { get; }
        void SaveRoute(string serverUrl, DeviceUpdateRegistration registration);
        Task RequestCheckAsync(CancellationToken cancellation);
        DeviceUpdateResult[] ReadResults();
        void Acknowledge(DeviceUpdateResult result);
    }

    public interface ILauncherUpdateConditions
    {
        IDisposable WatchConditions(Action changed);
    }

    /// <summary>
    /// The launcher beside the program (version 0.1.0.59 or newer): the route is saved as
    /// route.json in its data folder, a check runs the launcher with --check-updates, and results
    /// are the *.json files of the results folder, deleted once acknowledged.
    /// </summary>
    public sealed class LauncherUpdateBridge : ILauncherUpdateBridge
    {
        private readonly string launcherPath;
        private readonly string dataDirectory;

        public LauncherUpdateBridge(string launcherPath, string dataDirectory)
        {
            this.launcherPath = launcherPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
            this.dataDirectory = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evtelix", "updates");
        }

        public bool Supported
        {
            get
            {
                if (!File.Exists(launcherPath)) return false;
                Version version;
                return Version.TryParse(FileVersionInfo.GetVersionInfo(launcherPath).FileVersion ?? "", out version) && version >= new Version(0, 1, 0, 59);
            }
        }

        public string ResultsDirectory => Path.Combine(dataDirectory, "results");

        public void SaveRoute(string serverUrl, DeviceUpdateRegistration registration)
        {
            Directory.CreateDirectory(dataDirectory);
            // The route is written to a temporary file and then swapped in, so route.json never
            // holds a half-written route.
            string temp = Path.Combine(dataDirectory, "route.json.tmp"), path = Path.Combine(dataDirectory, "route.json");
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(temp, ControlJson.Json(new Route { ServerUrl = serverUrl, DeviceId = registration.DeviceId, Revision = registration.Revision, Token = registration.Token }), new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save moves the file into place
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        public Task RequestCheckAsync(CancellationToken cancellation)
        {
            string requestId = Guid.NewGuid().ToString("D");
            // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
            // Exited.
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process { StartInfo = new ProcessStartInfo(launcherPath, "--check-updates --request " + requestId) { UseShellExecute = false, CreateNoWindow = true }, EnableRaisingEvents = true };
            // The handler is attached before Start, so an immediate exit still completes the task.
            process.Exited += delegate { exited.TrySetResult(true); };
            process.Start();
            // Because the outer method is not async, a failing Start throws from RequestCheckAsync
            // itself rather than from the returned task.
            return Wait();

            async Task Wait()
            {
                using (process)
                using (cancellation.Register(() => exited.TrySetCanceled()))
                {
                    await exited.Task.ConfigureAwait(false);
                    // The exit code is reinterpreted as unsigned, so -1 becomes 4294967295;
                    // SystemError is always 0 from this path.
                    if (process.ExitCode != 0) throw new NativeUpdateCheckException((uint)process.ExitCode, requestId, 0);
                }
            }
        }

        public DeviceUpdateResult[] ReadResults()
        {
            if (!Directory.Exists(ResultsDirectory)) return new DeviceUpdateResult[0];
            // Files are taken in ordinal name order, at most 128 per call; later ones are read
            // once earlier results are acknowledged and deleted.
            return Directory.GetFiles(ResultsDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal).Take(128).Select(file =>
            {
                try
                {
                    using (var stream = File.OpenRead(file))
                    {
                        var result = (DeviceUpdateResult)new DataContractJsonSerializer(typeof(DeviceUpdateResult)).ReadObject(stream);
                        result.File = file;
                        return result;
                    }
                }
                // A half-written or damaged result is left for a later round; the others are still
                // reported. (Mono's serializer throws the parse error wrapped in a
                // TargetInvocationException, so no narrower type is caught.)
                catch (Exception) { return null; }
            }).Where(result => result != null).ToArray();
        }

        public void Acknowledge(DeviceUpdateResult result)
        {
            // A result with no file, or whose file is already gone, is ignored, so acknowledging
            // twice does nothing.
            if (result?.File != null && File.Exists(result.File)) File.Delete(result.File);
        }

        [DataContract]
        private sealed class Route
        {
            [DataMember(Name = "serverUrl")] public string ServerUrl { get; set; }
            [DataMember(Name = "deviceId")] public string DeviceId { get; set; }
            [DataMember(Name = "revision")] public long Revision { get; set; }
            [DataMember(Name = "token")] public string Token { get; set; }
        }
    }

    internal static class ControlJson
    {
        /// <summary>DataContract JSON of the value's own type.</summary>
        internal static string Json(object value)
        {
            using (var stream = new MemoryStream())
            {
                // The runtime type is serialized, so a value passed as object keeps all of its
                // data members.
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
