using System;
using System.Linq;
using ElroVel;
using Xunit;

public class ShopCommandTests
{
    const long Now = 1700000000000;
    static ShopCommand Rename(string name, string expected) => new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "shop.rename", Name = name, ExpectedName = expected, Deadline = Now + 5000 };

    [Fact]
    public void IsValid_字段规则()
    {
        Assert.True(Rename("新店", "旧店").IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("N"), DeviceId = "d1", Action = "shop.read" }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "shop.read", Volume = 5 }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "volume.set", Volume = 101 }.IsValid());
        Assert.True(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "settings.set", SettingKey = "skin", SettingValue = "a", ExpectedValue = "b" }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "settings.set", SettingKey = "shopName", SettingValue = "a", ExpectedValue = "b" }.IsValid());
        Assert.True(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "changes.open", Topics = new[] { "settings", "receipts" } }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "changes.open", Topics = new[] { "a", "a" } }.IsValid());
        var video = new VideoTransfer { UploadId = Guid.NewGuid().ToString("N"), Data = "AAAA" };
        Assert.True(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "video.chunk", Video = video }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "shop.read", Video = video }.IsValid());
        Assert.True(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "support.expiry-notices", From = "2024-01-01", To = "2024-01-30" }.IsValid());
        Assert.False(new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "support.expiry-notices", From = "2024-01-01", To = "2024-01-31" }.IsValid());
    }

    [Fact]
    public void SameOperation_比较操作者()
    {
        var a = Rename("x", "y");
        var b = Rename("x", "y"); b.RequestId = a.RequestId;
        a.SettingActor = new SettingActor { Id = "1", Name = "n", Source = "s" };
        Assert.False(a.SameOperation(b));
        b.SettingActor = new SettingActor { Id = "1", Name = "n", Source = "s" };
        Assert.True(a.SameOperation(b));
    }

    [Fact]
    public void Handler_改名读取并重放()
    {
        string name = "旧店";
        int saves = 0;
        var handler = new ShopCommandHandler("d1", () => name, n => { saves++; name = n; return true; }, () => Now);
        var command = Rename(" 新店 ", "旧店");
        var result = handler.Execute(command);
        Assert.Equal("ok", result.Code);
        Assert.Equal("新店", name);
        Assert.Equal(0, result.Capability);
        Assert.Same(result, handler.Execute(command));
        Assert.Equal(1, saves);
        var other = Rename("别的", "旧店"); other.RequestId = command.RequestId;
        Assert.Equal("invalid", handler.Execute(other).Code);
        Assert.Equal("conflict", handler.Execute(Rename("再改", "旧店")).Code);
        var read = new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "shop.read", Deadline = Now + 1000 };
        Assert.Equal("新店", handler.Execute(read).Name);
    }

    [Fact]
    public void Handler_控制与过期()
    {
        var handler = new ShopCommandHandler("d1", () => "", n => true, () => Now);
        var screen = new ShopCommand { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d1", Action = "screen.off", Deadline = Now + 1000 };
        Assert.Equal("unsupported", handler.Execute(screen).Code);
        handler.Control = c => null;
        handler.Features = new[] { "f" };
        screen.RequestId = Guid.NewGuid().ToString("D");
        var result = handler.Execute(screen);
        Assert.Equal("unsupported", result.Code);
        Assert.Equal(new[] { "f" }, result.Features);
        var late = Rename("x", ""); late.Deadline = Now + 20000;
        Assert.Equal("expired", handler.Execute(late).Code);
        Assert.Equal("invalid", new ShopCommandHandler("d2", () => "", n => true, () => Now).Execute(Rename("x", "")).Code);
        var unconfirmed = new ShopCommandHandler("d1", () => "", n => { throw new ShopSaveUnconfirmedException(); }, () => Now);
        Assert.Equal("unknown", unconfirmed.Execute(Rename("x", "")).Code);
    }
}

public class DesktopTests
{
    [Fact]
    public void 推流与布局与画面检查()
    {
        string session = Guid.NewGuid().ToString("N");
        var publish = new DesktopStreamPublish { Address = "rtsps://h:322/desktop-" + session, Secret = new string('a', 64) };
        Assert.True(publish.Valid(session));
        publish.Address = "rtsp://h/desktop-" + session;
        Assert.False(publish.Valid(session));
        var layout = new DesktopStreamLayout { Width = 1920, Height = 1080, VideoWidth = 1280, VideoHeight = 720, ContentWidth = 1280, ContentHeight = 720 };
        Assert.True(layout.Valid());
        layout.ContentLeft = 1;
        Assert.False(layout.Valid());
        Assert.True(new DesktopPreview { Width = 10, Height = 10 }.ValidDelta(null));
        var delta = new DesktopPreview { DeltaVersion = 1, FrameId = session, Width = 10, Height = 10, CanvasWidth = 10, CanvasHeight = 10, RegionWidth = 10, RegionHeight = 10 };
        Assert.True(delta.ValidDelta("/9j/abc"));
        Assert.False(delta.ValidDelta("abc"));
    }
}

public class WireTests
{
    [Fact]
    public void 会员转让_报文往返与校验()
    {
        var request = new MembershipTransferRequest { Action = MembershipTransferWire.Prepare, RequestId = Guid.NewGuid().ToString("N"), SourceId = "a1", ConnectionId = "c", TargetInput = "t", Days = 3 };
        Assert.True(MembershipTransferWire.ValidRequest(request));
        var back = MembershipTransferWire.Parse<MembershipTransferRequest>(MembershipTransferWire.Json(request));
        Assert.Equal(MembershipTransferWire.RequestHash(request), MembershipTransferWire.RequestHash(back));
        request.Days = double.NaN;
        Assert.False(MembershipTransferWire.ValidRequest(request));
        Assert.Throws<System.IO.InvalidDataException>(() => MembershipTransferWire.Parse<MembershipTransferRequest>(new string('a', 20000)));
    }

    [Fact]
    public void 设备字段_规则与报文()
    {
        Assert.True(DeviceFieldPolicy.ValidValue("supportPhone", "13800000000"));
        Assert.False(DeviceFieldPolicy.ValidValue("supportPhone", "23800000000"));
        Assert.False(DeviceFieldPolicy.ValidFieldScope("skin", ""));
        Assert.True(DeviceFieldPolicy.Known("catalog." + new string('a', 64)));
        var change = new DeviceFieldChange { RequestId = Guid.NewGuid().ToString("D"), DeviceId = "d", Key = "shopName", Value = "店", Actor = new DeviceFieldActor { Id = "1", Name = "n", Source = "s" } };
        Assert.True(change.Valid());
        var back = DeviceFieldWire.Parse<DeviceFieldChange>(DeviceFieldWire.Json(change));
        Assert.Equal("店", back.Value);
        Assert.Equal("s", back.Actor.Source);
    }

    [Fact]
    public void 显示编号_请求与结果()
    {
        var request = new DisplayCodeRequest { RequestId = DisplayCodeWire.NewRequestId(), MachineCode = "9223372036854775807" };
        Assert.True(DisplayCodeWire.ValidRequest(request));
        request.MachineCode = "9223372036854775808";
        Assert.False(DisplayCodeWire.ValidRequest(request));
        var fail = DisplayCodeWire.Fail(DisplayCodeWire.Busy, request);
        Assert.True(DisplayCodeWire.ValidFailure(fail));
        Assert.Null(fail.MachineCode);
    }
}

public class ProofTests
{
    static readonly byte[] Key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void 位置令牌_签发验证与过期()
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1700000000000);
        string token = DeviceLocationAuthorization.IssueDeviceSelf("app", "dev", Key, now);
        Assert.True(DeviceLocationAuthorization.TryValidate(token, Key, now.AddSeconds(10), out var identity));
        Assert.True(identity.DeviceSelf);
        Assert.Equal("dev", identity.KeyHash);
        Assert.False(DeviceLocationAuthorization.TryValidate(token, Key, now.AddSeconds(601), out _));
        string forged = DeviceLocationAuthorization.Issue(new DeviceLocationIdentity { AppId = "a", DeviceId = "d", AccountId = DeviceLocationAuthorization.SelfAccount, KeyHash = "k", Version = "v" }, Key, now);
        Assert.False(DeviceLocationAuthorization.TryValidate(forged, Key, now, out _));
    }

    [Fact]
    public void 位置报告_校验()
    {
        long now = 1700000000000;
        var attempt = new DeviceLocationPoint { ObservationId = Guid.NewGuid().ToString("N"), Sequence = 2, AttemptedAt = now, Status = "timeout" };
        var success = new DeviceLocationPoint { ObservationId = Guid.NewGuid().ToString("N"), Sequence = 1, AttemptedAt = now - 10, Status = "success", CoordinateSystem = "WGS84", Latitude = 30, Longitude = 120, AccuracyMeters = 5, PositionSource = "Wifi", PositionTimestamp = now,
            Wifi = new[] { new DeviceWifiAccessPoint { Bssid = "aa:bb:cc:dd:ee:ff", Rssi = -50, ObservedAt = now - 20 } } };
        var report = new DeviceLocationReport { Epoch = Guid.NewGuid().ToString("N"), LastAttempt = attempt, LastSuccess = success };
        Assert.True(DeviceLocationValidation.Valid(report, now));
        success.Wifi[0].Bssid = "aa-bb-cc-dd-ee-ff";
        Assert.False(DeviceLocationValidation.Valid(report, now));
        success.Wifi = null; success.Sequence = 3;
        Assert.False(DeviceLocationValidation.Valid(report, now));
        attempt.Latitude = 1;
        Assert.False(DeviceLocationValidation.Point(attempt, now));
    }

    [Fact]
    public void 访问票据_按用途签发与验证()
    {
        var now = DateTimeOffset.UtcNow;
        string ticket = DeviceAccessTicket.Issue("dev-1", Key, now);
        Assert.True(DeviceAccessTicket.TryValidate(ticket, Key, now, out string device, out _));
        Assert.Equal("dev-1", device);
        Assert.False(DeviceAccessTicket.TryValidateOperations(ticket, Key, now, out _, out _));
        Assert.False(DeviceAccessTicket.TryValidate(ticket, Key, now.AddMinutes(11), out _, out _));
    }

    [Fact]
    public void 变化授权_签名与比较()
    {
        string token = new string('a', 64);
        string proof = ChangeAuthorizationProof.Sign(Key, token, "dev", "t");
        Assert.True(ChangeAuthorizationProof.Matches(proof, ChangeAuthorizationProof.Sign(Key, token, "dev", "t")));
        Assert.False(ChangeAuthorizationProof.Matches(proof, ChangeAuthorizationProof.Sign(Key, token, "dev2", "t")));
        Assert.Throws<ArgumentException>(() => ChangeAuthorizationProof.Sign(Key, token, "a\nb", "t"));
    }

    [Fact]
    public void 敏感操作与运维挑战_哈希()
    {
        Assert.NotEqual(SensitiveOperationProof.Hash("转天数", 1), SensitiveOperationProof.Hash("转天数", "1"));
        Assert.Equal(SensitiveOperationProof.Hash("转天数", 0.0), SensitiveOperationProof.Hash("转天数", -0.0));
        Assert.Throws<ArgumentException>(() => SensitiveOperationProof.Hash("删库"));
        Assert.NotEqual(OperationsAccessProof.Challenge(1, "n"), OperationsAccessProof.Challenge(2, "n"));
    }
}
