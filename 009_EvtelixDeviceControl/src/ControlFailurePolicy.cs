/*
 * Turns failures from SignalR hub calls into a retry action. HubCode removes a known
 * server-invocation wrapper from a HubException message and returns the bare code if it is in a
 * fixed list, otherwise "unclassified". Action walks an exception chain and returns the first
 * action a recognised hub code selects.
 */
using System;
using Microsoft.AspNetCore.SignalR;

namespace Evtelix.DeviceControl;

internal static class ControlFailurePolicy
{
    internal static string HubCode(HubException error)
    {
        string message = error.Message;
        // Only the first matching prefix is removed, so a message without a prefix is compared
        // whole.
        foreach (string method in new[] { "ReportIncident", "RegisterUpdates", "ReportUpdateResult" })
        {
            string prefix = "An unexpected error occurred invoking '" + method + "' on the server. HubException: ";
            if (message.StartsWith(prefix, StringComparison.Ordinal))
            {
                message = message.Substring(prefix.Length);
                break;
            }
        }
        // The match is exact and case-sensitive, so "Busy" gives "unclassified".
        switch (message)
        {
            case "invalid":
            case "timeout":
            case "invalid_request":
            case "conflict":
            case "capacity":
            case "revision_conflict":
            case "incident_capacity":
            case "forbidden":
            case "unauthorized":
            case "rate_limited":
            case "unsupported":
            case "unavailable":
            case "superseded":
            case "busy":
                return message;
            default:
                return "unclassified";
        }
    }

    internal static ControlRetryAction Action(Exception error)
    {
        // Checks the exception itself plus at most seven inner exceptions.
        for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException)
        {
            // Codes such as timeout, capacity or busy match no case here, so the walk moves to the
            // inner exception and can end in Retry.
            if (error is HubException hub) switch (HubCode(hub))
            {
                case "invalid":
                case "invalid_request":
                case "conflict":
                case "revision_conflict":
                    return ControlRetryAction.WaitForRevision;
                case "forbidden":
                case "unauthorized":
                case "unsupported":
                    return ControlRetryAction.WaitForConnection;
                case "superseded":
                    return ControlRetryAction.Reconnect;
            }
        }
        return ControlRetryAction.Retry;
    }
}
