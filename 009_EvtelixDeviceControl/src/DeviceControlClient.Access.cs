using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evtelix.DeviceControl {
public sealed partial class DeviceControlClient {
    /// <summary>Renewal starts this long before the access ticket expires.</summary>
    private const long RenewalMarginMilliseconds = 120000;

    /// <summary>
    /// A renewed ticket that already expires within the margin (a device clock ahead of the issuer)
    /// is renewed again only after this pause, not at once.
    /// </summary>
    private const long RenewalPauseMilliseconds = 30000;

    /// <summary>
    /// Presence task of a persistent session: renews the access ticket before it expires, for as
    /// long as the session lasts. A renewed ticket of another purpose (identity) aborts the session
    /// through RecheckAccessPurpose. It never faults or cancels; the result is the keep-link flag,
    /// true when the ticket held at the end is still valid past the renewal margin, so the next
    /// connect needs no renewal.
    /// </summary>
    private async Task<bool> MaintainAccess(DeviceControlConnection connection, DeviceConnectionPolicy policy, SemaphoreSlim policyChanged) {
        try {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string identity; long expirySeconds;
            // A ticket gives its own expiry; the first device token of a run relies on the policy.
            var expiresAt = TryDescribeRenewalTicket(Volatile.Read(ref deviceToken), out identity, out expirySeconds) ? expirySeconds * 1000 : now + policy.AuthenticationRemainingMilliseconds;
            var renewedBefore = false;
            while (!connection.Stopping.IsCancellationRequested) {
                var wait = expiresAt - RenewalMarginMilliseconds - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (renewedBefore && wait <= 0) wait = RenewalPauseMilliseconds;
                if (wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), connection.Stopping).ConfigureAwait(false);
                string renewed;
                using (var renewal = CancellationTokenSource.CreateLinkedTokenSource(connection.Stopping)) {
                    renewal.CancelAfter(20000);
                    renewed = await RenewAccessToken(renewal.Token).ConfigureAwait(false);
                }
                string renewedIdentity;
                if (!TryDescribeRenewalTicket(renewed, out renewedIdentity, out expirySeconds)) {
                    Report("授权续期失败：票据无效");
                    return false;
                }
                if (identity != null && renewedIdentity != identity) {
                    RecheckAccessPurpose(connection);
                    return false;
                }
                identity = renewedIdentity;
                expiresAt = expirySeconds * 1000;
                renewedBefore = true;
                Interlocked.Exchange(ref deviceToken, renewed);
                Report("授权已续期");
                // The relay reports the new expiry in its policy.
                RequestPolicyRefresh(policyChanged);
            }
        } catch (Exception error) {
            if (!connection.Stopping.IsCancellationRequested) Report("授权续期失败：" + FailureCode(error));
        }
        string held; long heldExpiry;
        return TryDescribeRenewalTicket(Volatile.Read(ref deviceToken), out held, out heldExpiry) && heldExpiry * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > RenewalMarginMilliseconds;
    }
}
}
