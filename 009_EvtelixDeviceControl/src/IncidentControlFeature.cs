/*
 * Exchanges device incident records with the server. RunAsync reads the local reports as JSON
 * through the read callback and sends each one with ReportIncident. IncidentResolved receipts from
 * the server are checked, recorded by incident id in received under gate, and passed as JSON to
 * the accept callback. A report whose id already has a receipt on this connection is no longer
 * sent, so the two halves meet through received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl
{
    public sealed class IncidentControlFeature : DeviceControlFeature
    {
        private readonly Func<string> read;
        private readonly Action<string> accept;
        private readonly object gate = new object();
        /// <summary>
        /// Maps an incident id to the UTC ticks when its receipt was taken. It is cleared on each
        /// Register, so it covers only receipts taken since the latest registration.
        /// </summary>
        private readonly Dictionary<string, long> received = new Dictionary<string, long>(StringComparer.Ordinal);

        public IncidentControlFeature(Func<string> readIncidents, Action<string> acceptReceipt)
        {
            read = readIncidents ?? throw new ArgumentNullException("readIncidents");
            accept = acceptReceipt ?? throw new ArgumentNullException("acceptReceipt");
        }

        public override IDisposable Register(DeviceControlConnection connection)
        {
            lock (gate) received.Clear();
            return connection.On<IncidentReceipt>("IncidentResolved", delegate(IncidentReceipt receipt)
            {
                AcceptResolvedReceipt(receipt, connection.DeviceId, connection.Abort, connection.Report);
                return Task.CompletedTask;
            });
        }

        internal void AcceptResolvedReceipt(IncidentReceipt receipt, string deviceId, Action abort, Action<string> report)
        {
            // Receipts that fail IsValid, name another device, or carry any state other than
            // resolved are dropped without a report.
            if (receipt == null || !receipt.IsValid() || receipt.DeviceId != deviceId || receipt.State != "resolved") return;
            // A receipt already taken on this connection is not handed on again; the record keeps
            // the newest 1024 ids.
            lock (gate)
            {
                if (received.ContainsKey(receipt.IncidentId)) return;
                if (received.Count >= 1024) received.Remove(received.OrderBy(item => item.Value).First().Key);
                received[receipt.IncidentId] = DateTime.UtcNow.Ticks;
            }
            // If saving fails, the id is forgotten so a resent receipt can be taken, and the
            // connection is aborted.
            try { accept(ControlJson.Json(receipt)); }
            catch (Exception error)
            {
                lock (gate) received.Remove(receipt.IncidentId ?? string.Empty);
                report("故障修复回执保存失败：" + DeviceControlClient.FailureCode(error));
                abort();
            }
        }

        /// <summary>
        /// Sends each local report once per connection with ReportIncident, rereading the reports
        /// every 5 s. ControlFailurePolicy decides what a refusal means: wait until the reports
        /// change, wait for the next connection, reconnect now, or retry with backoff.
        /// </summary>
        public override async Task RunAsync(DeviceControlConnection connection)
        {
            // sent lives only for this call, so a later run sends every report again unless its
            // receipt has arrived.
            var sent = new HashSet<string>(StringComparer.Ordinal);
            string refused = null;
            int failures = 0;
            while (connection.IsReady)
            {
                int delay = 5000;
                try
                {
                    string json = read();
                    // refused holds the exact text read when a failure was classed as
                    // WaitForRevision. While read keeps returning that same text, the pass sends
                    // nothing; any change clears it.
                    if (json != refused)
                    {
                        refused = null;
                        foreach (IncidentReport report in ReadReports())
                        {
                            if (report?.IncidentId == null || sent.Contains(report.IncidentId)) continue;
                            lock (gate) if (received.ContainsKey(report.IncidentId)) continue;
                            using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping))
                            {
                                timeout.CancelAfter(7000);
                                await connection.InvokeAsync("ReportIncident", timeout.Token, report).ConfigureAwait(false);
                            }
                            // The id is added only after the call succeeds, so a failed or
                            // timed-out send is tried again on a later pass.
                            sent.Add(report.IncidentId);
                        }
                    }
                    failures = 0;
                }
                catch (OperationCanceledException) when (connection.Stopping.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    connection.Report("故障上报待续：" + DeviceControlClient.FailureCode(error));
                    switch (ControlFailurePolicy.Action(error))
                    {
                        case ControlRetryAction.WaitForConnection: return;
                        case ControlRetryAction.Reconnect: connection.Abort(); return;
                        case ControlRetryAction.WaitForRevision: try { refused = read(); } catch (Exception) { } break;
                        // Backoff doubles from 1 s and is capped at 30 s, with no jitter: failures
                        // 0 to 4 wait 1, 2, 4, 8 and 16 s, and from 5 on 30 s. All other outcomes
                        // keep the 5 s delay.
                        default: delay = Math.Min(30000, 1000 * (1 << Math.Min(failures++, 5))); break;
                    }
                }
                try { await Task.Delay(delay, connection.Stopping).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        private IncidentReport[] ReadReports()
        {
            string json = read();
            // A null read, text over 262144 characters, a null array or more than 32 reports
            // throws InvalidDataException. RunAsync reports that exception and passes it to
            // ControlFailurePolicy like any other error.
            if (json == null || json.Length > 262144) throw new InvalidDataException("本机故障消息超限。");
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                IncidentReport[] reports = (IncidentReport[])new DataContractJsonSerializer(typeof(IncidentReport[])).ReadObject(stream);
                if (reports == null || reports.Length > 32) throw new InvalidDataException("本机故障数量超限。");
                return reports;
            }
        }
    }
}
