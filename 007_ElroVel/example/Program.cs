using System;
using ElroVel;

static class Program
{
    static void Main(string[] args)
    {
        string newName = args.Length > 0 ? args[0] : "新店名";
        string shopName = "旧店名";
        // The handler reads and writes the local shopName, so the printed stored value shows
        // whether the rename was applied.
        var handler = new ShopCommandHandler("device-1", () => shopName, name => { shopName = name; return true; });
        var command = new ShopCommand
        {
            RequestId = Guid.NewGuid().ToString("D"), DeviceId = "device-1", Action = "shop.rename",
            Name = newName, ExpectedName = shopName, Deadline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10000
        };
        ShopResult result = handler.Execute(command);
        Console.WriteLine("shop.rename -> code={0} name={1} stored={2}", result.Code, result.Name, shopName);
        byte[] key = new byte[32];
        // Seed 1 produces the same key on every run. Issuing and validating must use the same key.
        new Random(1).NextBytes(key);
        string ticket = DeviceAccessTicket.Issue("device-1", key, DateTimeOffset.UtcNow);
        bool valid = DeviceAccessTicket.TryValidate(ticket, key, DateTimeOffset.UtcNow, out string device, out DateTimeOffset expires);
        Console.WriteLine("ticket {0} -> valid={1} device={2} expires={3:O}", ticket, valid, device, expires);
    }
}
