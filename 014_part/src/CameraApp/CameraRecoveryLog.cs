/*
 * Writes camera recovery events to daily log files under local application data. Writes are
 * rate-limited per event and device, files are capped in size and pruned, and every error is
 * swallowed so callers are never disturbed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CameraApp
{
    static class CameraRecoveryLog
    {
        static readonly object Sync = new object();
        static readonly Dictionary<string, DateTime> LastWrite = new Dictionary<string, DateTime>();
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        internal static void Write(string state, string moniker)
        {
            try
            {
                var now = DateTime.UtcNow;
                string stable;
                // The device is logged as the first 12 hex characters of the SHA-256 of its
                // moniker, so the raw moniker never reaches the file; a null moniker is hashed as
                // empty.
                using (var sha = SHA256.Create()) stable = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(moniker ?? string.Empty))).Replace("-", "").Substring(0, 12);
                lock (Sync)
                {
                    var key = state + ":" + stable;
                    DateTime last;
                    // The same event for the same device is written at most once every 60 seconds.
                    if (LastWrite.TryGetValue(key, out last) && now - last < TimeSpan.FromSeconds(60)) return;
                    LastWrite[key] = now;
                    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renvonix", "Logs", "CameraRecovery");
                    Directory.CreateDirectory(root);
                    var path = Path.Combine(root, "camera-" + now.ToString("yyyyMMdd") + ".log");
                    var line = now.ToString("o") + " build=round-robin-20261113 mode=sequential device=" + stable + " event=" + state + Environment.NewLine;
                    // When appending would push the daily file past 256 KiB, the file is copied to
                    // .previous.log and then truncated.
                    if (File.Exists(path) && new FileInfo(path).Length + Utf8.GetByteCount(line) > 256 * 1024)
                    {
                        File.Copy(path, path + ".previous.log", true);
                        File.WriteAllText(path, string.Empty, Utf8);
                    }
                    File.AppendAllText(path, line, Utf8);
                    // The pattern also matches the .previous.log copies. The newest 14 files are
                    // kept, and any file not written for seven days is deleted.
                    var files = new DirectoryInfo(root).GetFiles("camera-*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                    for (int i = 0; i < files.Length; i++)
                        if (i >= 14 || now - files[i].LastWriteTimeUtc > TimeSpan.FromDays(7)) files[i].Delete();
                }
            }
            catch { }
        }
    }
}
