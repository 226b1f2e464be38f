// Stand-in for the device control relay server that 009 (Evtelix.DeviceControl) connects to at {ServerUrl}/control-relay.
// It answers the client's hub calls by the client's own rules and records them; /admin/* lets a test or the example
// push ConnectionProbe, ConnectionPolicyChanged and UpdateAssigned and read what the relay received.
// Start: dotnet ControlRelay.dll --urls http://127.0.0.1:PORT [--device-id D] [--device-token T] [--heartbeat MS]
//        [--timeout MS] [--expires-in MS] [--on-demand]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var settings = new RelaySettings(args);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddSingleton(settings);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<RelayHub>("/control-relay");
app.MapPost("/admin/probe", async (IHubContext<RelayHub> hub) => { var id = Guid.NewGuid().ToString("N"); await hub.Clients.All.SendAsync("ConnectionProbe", id); return id; });
app.MapPost("/admin/policy-changed", async (IHubContext<RelayHub> hub) => { settings.HeartbeatMilliseconds = Math.Max(1000, settings.HeartbeatMilliseconds / 2); await hub.Clients.All.SendAsync("ConnectionPolicyChanged", 1); return settings.HeartbeatMilliseconds; });
app.MapPost("/admin/update-assigned", async (IHubContext<RelayHub> hub) => { var revision = ++settings.Revision; await hub.Clients.All.SendAsync("UpdateAssigned", revision); return revision; });
app.MapGet("/admin/state", () => Results.Json(new
{
    ready = settings.ReadyCount, probes = settings.Probes.ToArray(), policies = settings.PolicyCount, onDemand = settings.OnDemandCount,
    incidents = settings.Incidents.ToArray(), registrations = settings.Registrations, updateResults = settings.UpdateResults.ToArray(),
    tokens = settings.Tokens.ToArray(), connections = settings.Connections,
}));
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("listening on " + string.Join(" ", app.Urls)));
app.Run();

public sealed class RelaySettings
{
    public string DeviceId = "device-1";
    public string DeviceToken = "device-token";
    public int HeartbeatMilliseconds = 2000;
    public int TimeoutMilliseconds = 8000;
    public long ExpiresInMilliseconds;
    public bool OnDemand;
    public long Revision = 1;
    public int ReadyCount, PolicyCount, OnDemandCount, Registrations, Connections;
    public readonly ConcurrentQueue<string> Probes = new(), Incidents = new(), UpdateResults = new(), Tokens = new();

    public RelaySettings(string[] args)
    {
        string Get(string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        DeviceId = Get("--device-id") ?? DeviceId;
        DeviceToken = Get("--device-token") ?? DeviceToken;
        HeartbeatMilliseconds = int.Parse(Get("--heartbeat") ?? HeartbeatMilliseconds.ToString());
        TimeoutMilliseconds = int.Parse(Get("--timeout") ?? TimeoutMilliseconds.ToString());
        ExpiresInMilliseconds = long.Parse(Get("--expires-in") ?? "0");
        OnDemand = Array.IndexOf(args, "--on-demand") >= 0;
    }

    /// <summary>The device token itself, or a renewal ticket (prefix.namespace.[hash.]issued.expiry.mac) whose expiry lies ahead.</summary>
    public long? ExpiryOf(string token)
    {
        if (token == DeviceToken) return ExpiresInMilliseconds > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ExpiresInMilliseconds : 0;
        var parts = (token ?? "").Split('.');
        if (parts.Length < 5 || !parts[0].StartsWith("ixlavio-") || !long.TryParse(parts[^2], out var expiry) || expiry * 1000 <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
        return expiry * 1000;
    }
}

public sealed class ConnectionPolicy
{
    public int Version { get; set; } = 1;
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

public sealed class IncidentReport
{
    public string IncidentId { get; set; }
    public string Kind { get; set; }
    public string Message { get; set; }
    public long OccurredAt { get; set; }
}

public sealed class UpdateResult
{
    public string RequestId { get; set; }
    public long Revision { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
}

public sealed class RelayHub : Hub
{
    private readonly RelaySettings settings;
    public RelayHub(RelaySettings settings) { this.settings = settings; }

    private string Token => Context.GetHttpContext()?.Request.Headers.Authorization.ToString().Replace("Bearer ", "");

    /// <summary>
    /// A wrong device token keeps the link (presence only) but is refused with "unauthorized" on the policy and
    /// control calls, the refusal the client reads.
    /// </summary>
    private void Authorize() { if (settings.ExpiryOf(Token) == null) throw new HubException("unauthorized"); }

    public override Task OnConnectedAsync()
    {
        if (settings.ExpiryOf(Token) == null) return base.OnConnectedAsync();
        settings.Connections++;
        settings.Tokens.Enqueue(Token);
        return base.OnConnectedAsync();
    }

    private ConnectionPolicy Policy()
    {
        var expiry = settings.ExpiryOf(Token) ?? throw new HubException("unauthorized");
        var active = Context.Items.ContainsKey("onDemand");
        return new ConnectionPolicy
        {
            HeartbeatMilliseconds = settings.HeartbeatMilliseconds, TimeoutMilliseconds = settings.TimeoutMilliseconds,
            AuthenticationExpiresAt = expiry > 0 ? expiry / 1000 : 0, AuthenticationRemainingMilliseconds = expiry > 0 ? Math.Min(630000, expiry - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) : 0,
            OnDemandSupported = settings.OnDemand, OnDemandActive = active,
            IdleKeepAliveMilliseconds = active ? 90000 : 0, ReceiveTimeoutMilliseconds = active ? 720000 : 0,
        };
    }

    public ConnectionPolicy ConnectionPolicy() { settings.PolicyCount++; return Policy(); }
    public ConnectionPolicy WatchConnectionPolicy() { settings.PolicyCount++; return Policy(); }
    public void Ready() { settings.ReadyCount++; }
    public void ProbeComplete(string requestId) { settings.Probes.Enqueue(requestId); }

    public ConnectionPolicy EnableOnDemand()
    {
        Authorize();
        if (!settings.OnDemand) throw new HubException("unsupported");
        settings.OnDemandCount++;
        Context.Items["onDemand"] = true;
        return Policy();
    }

    public object RegisterUpdates()
    {
        Authorize();
        settings.Registrations++;
        return new { DeviceId = settings.DeviceId, Revision = settings.Revision, Token = Guid.NewGuid().ToString("N") };
    }

    public bool ReportUpdateResult(UpdateResult result) { Authorize(); settings.UpdateResults.Enqueue(result.RequestId); return true; }

    /// <summary>Every reported incident is resolved at once: the receipt goes back to the reporting device.</summary>
    public async Task ReportIncident(IncidentReport report)
    {
        Authorize();
        settings.Incidents.Enqueue(report.IncidentId);
        await Clients.Caller.SendAsync("IncidentResolved", new { IncidentId = report.IncidentId, DeviceId = settings.DeviceId, State = "resolved" });
    }
}
