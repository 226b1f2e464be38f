/*
 * Defines the shape of a device control feature and the connection view that features share. Each
 * feature attaches hub handlers in Register and returns an IDisposable that removes them. It may
 * also do ongoing work in RunAsync, while the base RunAsync and StopAsync complete at once.
 * DeviceControlConnection wraps one SignalR HubConnection with a per-session cancellation source,
 * a readiness check and a report callback, so features can listen, invoke and cancel without
 * holding the hub. DeviceControlPresence uses the same connection to answer server probes.
 */
using System;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl
{
    public abstract class DeviceControlFeature
    {
        public abstract IDisposable Register(DeviceControlConnection connection);

        public virtual Task RunAsync(DeviceControlConnection connection)
        {
            return Task.CompletedTask;
        }

        public virtual Task StopAsync()
        {
            return Task.CompletedTask;
        }
    }

    public sealed class DeviceControlConnection
    {
        private readonly Microsoft.AspNetCore.SignalR.Client.HubConnection connection;
        private readonly System.Threading.CancellationTokenSource session;
        private readonly Func<bool> ready;
        private readonly Action<string> report;

        internal DeviceControlConnection(Microsoft.AspNetCore.SignalR.Client.HubConnection connection, string deviceId, Func<bool> ready, Action<string> report, System.Threading.CancellationTokenSource session, System.Threading.CancellationToken lifetime)
        {
            this.connection = connection;
            this.session = session;
            this.ready = ready;
            this.report = report;
            DeviceId = deviceId;
            Lifetime = lifetime;
        }

        public string DeviceId { get; }

        /// <summary>
        /// Stopping comes from the shared session source, so one Abort cancels it for every feature
        /// using this connection. Lifetime is a separate token given at construction and is not
        /// affected by Abort.
        /// </summary>
        public System.Threading.CancellationToken Stopping
        {
            get { return session.Token; }
        }

        public System.Threading.CancellationToken Lifetime { get; }

        /// <summary>
        /// This turns false once Abort has run, even if the supplied readiness check still returns
        /// true. The feature loops use it as their run condition.
        /// </summary>
        public bool IsReady
        {
            get { return !Stopping.IsCancellationRequested && ready(); }
        }

        public void Abort()
        {
            session.Cancel();
        }

        public void Report(string message)
        {
            report(message);
        }

        public IDisposable On<T>(string method, Func<T, Task> handler)
        {
            return Microsoft.AspNetCore.SignalR.Client.HubConnectionExtensions.On(connection, method, handler);
        }

        /// <summary>
        /// The params array is passed through as the hub argument list, so a call with one report
        /// object sends exactly one hub argument.
        /// </summary>
        public Task InvokeAsync(string method, System.Threading.CancellationToken cancellation, params object[] arguments)
        {
            return Microsoft.AspNetCore.SignalR.Client.HubConnectionExtensions.InvokeCoreAsync(connection, method, arguments, cancellation);
        }

        public Task<T> InvokeAsync<T>(string method, System.Threading.CancellationToken cancellation, params object[] arguments)
        {
            return Microsoft.AspNetCore.SignalR.Client.HubConnectionExtensions.InvokeCoreAsync<T>(connection, method, arguments, cancellation);
        }
    }

    internal static class DeviceControlPresence
    {
        internal static IDisposable Listen(DeviceControlConnection connection)
        {
            return connection.On<string>("ConnectionProbe", delegate(string requestId)
            {
                return Answer(connection, requestId);
            });
        }

        /// <summary>
        /// Echoes the probe id back through ProbeComplete within 2 s. A probe that arrives while
        /// the connection is not ready, or without an id, gets no answer. Any failure, including
        /// the timeout, is swallowed so a probe can never fault the handler.
        /// </summary>
        private static async Task Answer(DeviceControlConnection connection, string requestId)
        {
            if (!connection.IsReady || string.IsNullOrEmpty(requestId)) return;
            using (System.Threading.CancellationTokenSource call = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping))
            {
                call.CancelAfter(2000);
                try
                {
                    if (!connection.IsReady) return;
                    await connection.InvokeAsync("ProbeComplete", call.Token, requestId).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
