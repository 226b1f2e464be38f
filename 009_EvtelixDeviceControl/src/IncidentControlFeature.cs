using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl
{
    /// <summary>
    /// Stores resolution receipts sent by the server and reads local fault reports under size
    /// limits.
    /// </summary>
    public sealed class IncidentControlFeature : DeviceControlFeature
    {
        private readonly Func<string> read;
        private readonly Action<string> accept;
        private readonly object gate = new object();
        private readonly Dictionary<string, long> received = new Dictionary<string, long>(StringComparer.Ordinal);

        public IncidentControlFeature(Func<string> readIncidents, Action<string> acceptReceipt)
        {
            read = readIncidents ?? throw new ArgumentNullException("readIncidents");
            accept = acceptReceipt ?? throw new ArgumentNullException("acceptReceipt");
        }

        public override IDisposable Register(DeviceControlConnection connection)
        {
            // A new connection clears the per-connection record of received receipts.
            lock (gate) received.Clear();
            return connection.On<IncidentReceipt>("IncidentResolved", delegate(IncidentReceipt receipt)
            {
                AcceptResolvedReceipt(receipt, connection.DeviceId, connection.Abort, connection.Report);
                return Task.CompletedTask;
            });
        }

        internal void AcceptResolvedReceipt(IncidentReceipt receipt, string deviceId, Action abort, Action<string> report)
        {
            // Receipts that are invalid, for another device or not "resolved" are dropped without
            // a report.
            if (receipt == null || !receipt.IsValid() || receipt.DeviceId != deviceId || receipt.State != "resolved") return;
            try { accept(ControlJson.Json(receipt)); }
            catch (Exception error)
            {
                // When saving fails, the id is forgotten so a later copy is not skipped, and the
                // session is aborted so it can reconnect.
                lock (gate) received.Remove(receipt.IncidentId ?? string.Empty);
                report("故障修复回执保存失败：" + DeviceControlClient.FailureCode(error));
                abort();
            }
        }

        private IncidentReport[] ReadReports()
        {
            string json = read();
            // Null input and input over 262144 characters are both refused; at most 32 reports are
            // accepted.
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
