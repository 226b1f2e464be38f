using System;
using System.IO;
using System.Linq;
using 设备身份;
using Xunit;

public class 设备身份Tests
{
    /// <summary>
    /// The defaults describe a qualifying PCI physical adapter with medium 0, and each case
    /// overrides one field.
    /// </summary>
    static PCI物理有线网卡候选 候选(string 名称, string mac, string pnp = "PCI\\VEN_8086&DEV_10D3", uint? 序号 = 1, bool 物理 = true, ushort? 介质 = 0, string guid = null) =>
        new PCI物理有线网卡候选 { 名称 = 名称, 原始MAC = mac, PNP设备ID = pnp, 接口序号 = 序号, 是物理网卡 = 物理, Ndis介质 = 介质, 接口Guid = guid };

    [Fact]
    public void 获取_从网卡目录选出有线物理网卡()
    {
        string 根 = Path.Combine(Path.GetTempPath(), "net" + Guid.NewGuid().ToString("N"));
        // Builds a sysfs-like entry with address, type 1, ifindex and vendor/device, plus a
        // wireless folder for Wi-Fi.
        void 网卡(string 名, string mac, int 序号, bool 无线)
        {
            Directory.CreateDirectory(Path.Combine(根, 名, "device"));
            File.WriteAllText(Path.Combine(根, 名, "address"), mac + "\n");
            File.WriteAllText(Path.Combine(根, 名, "type"), "1\n");
            File.WriteAllText(Path.Combine(根, 名, "ifindex"), 序号 + "\n");
            File.WriteAllText(Path.Combine(根, 名, "device", "vendor"), "0x8086\n");
            File.WriteAllText(Path.Combine(根, 名, "device", "device"), "0x10d3\n");
            if (无线) Directory.CreateDirectory(Path.Combine(根, 名, "wireless"));
        }
        网卡("eth1", "00:1b:21:aa:bb:02", 3, false);
        网卡("eth0", "00:1b:21:aa:bb:01", 2, false);
        网卡("wlan0", "00:1b:21:aa:bb:03", 1, true);
        // lo has no files and must be skipped without an error.
        Directory.CreateDirectory(Path.Combine(根, "lo"));
        // Points the lookup at the fake tree; the finally block clears it again.
        Environment.SetEnvironmentVariable("DEVICE_IDENTITY_SYSFS", 根);
        try
        {
            var 结果 = 设备身份服务.获取();
            Assert.Equal("", 结果.查询异常);
            Assert.Equal("001B21AABB01", 结果.规范化MAC);
            Assert.Equal(设备身份服务.从规范化MAC生成设备ID("001B21AABB01"), 结果.设备ID);
            // eth0 (index 2) comes before eth1 (index 3) whatever the creation order, and wlan0 is
            // left out.
            Assert.Equal(new[] { "eth0", "eth1" }, 结果.合格候选.Select(x => x.名称).ToArray());
            // The PNP id is built from vendor 0x8086 and device 0x10d3.
            Assert.Equal("PCI\\VEN_8086&DEV_10D3", 结果.合格候选[0].PNP设备ID);
        }
        finally { Environment.SetEnvironmentVariable("DEVICE_IDENTITY_SYSFS", null); Directory.Delete(根, true); }
    }

    [Fact]
    public void 规范化MAC_与设备ID()
    {
        Assert.Equal("001B21AABB01", 设备身份服务.规范化MAC("00-1b-21-aa-bb-01"));
        // Multicast (low bit of the first byte set), all-zero and short addresses all give "".
        Assert.Equal("", 设备身份服务.规范化MAC("01:00:5e:00:00:01"));
        Assert.Equal("", 设备身份服务.规范化MAC("00:00:00:00:00:00"));
        Assert.Equal("", 设备身份服务.规范化MAC("00:1b:21"));
        long 编号 = 设备身份服务.从规范化MAC生成设备ID("001B21AABB01");
        Assert.True(编号 > 0);
        Assert.Equal(编号, 设备身份服务.从规范化MAC生成设备ID("001B21AABB01"));
        Assert.NotEqual(编号, 设备身份服务.从规范化MAC生成设备ID("001B21AABB02"));
        // The ID function accepts only normalized text, so separated input throws.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => 设备身份服务.从规范化MAC生成设备ID("00-1b-21-aa-bb-01"));
    }

    [Fact]
    public void 从候选选择_只取物理以太网卡且PCI优先()
    {
        var 结果 = 设备身份服务.从候选选择(new[]
        {
            候选("usb", "00:1b:21:aa:bb:09", "USB\\VID_0B95", 1),
            候选("虚拟", "00:1b:21:aa:bb:08", 物理: false),
            候选("无线", "00:1b:21:aa:bb:07", 介质: 9),
            候选("坏地址", "ff:ff:ff:ff:ff:ff"),
            候选("pci", "00:1b:21:aa:bb:05", 序号: 5),
        });
        // The PCI card wins over USB even though its index 5 is higher than 1. Virtual, medium 9
        // and broadcast candidates are excluded.
        Assert.Equal(new[] { "pci", "usb" }, 结果.合格候选.Select(x => x.名称).ToArray());
        Assert.Equal("001B21AABB05", 结果.规范化MAC);
        Assert.Equal(结果.设备ID.ToString(), 结果.合格候选[0].设备ID);
        // No candidates gives ID 0 and an empty list.
        var 空 = 设备身份服务.从候选选择(new PCI物理有线网卡候选[0]);
        Assert.Equal(0, 空.设备ID);
        Assert.Empty(空.合格候选);
    }

    [Fact]
    public void 从旧系统候选选择_用永久地址代替当前地址()
    {
        // The GUID matches regardless of case, and the permanent address replaces the locally
        // administered 02:… one.
        var 结果 = 设备身份服务.从旧系统候选选择(
            new[] { 候选("eth0", "02:00:00:00:00:01", guid: "{ABC}") },
            new[] { new PCI物理网卡永久地址 { 设备Guid = "{abc}", 原始MAC = "00:1b:21:aa:bb:01" } });
        Assert.Equal("001B21AABB01", 结果.规范化MAC);
    }

    [Fact]
    public void 接口分类()
    {
        Assert.True(设备身份服务.是Windows7物理网络接口(true, "PCI\\VEN_8086"));
        Assert.False(设备身份服务.是Windows7物理网络接口(false, "PCI\\VEN_8086"));
        Assert.False(设备身份服务.是Windows7物理网络接口(null, "ROOT\\NET\\0000"));
        // Win32 medium 5 maps to 0, other values pass through, and null stays null.
        Assert.Equal((ushort?)0, 设备身份服务.转换Win32介质(5));
        Assert.Equal((ushort?)9, 设备身份服务.转换Win32介质(9));
        Assert.Null(设备身份服务.转换Win32介质(null));
        // A true second flag or an unknown medium rejects the interface.
        Assert.True(设备身份服务.是MSFT物理网络接口(true, false, 0));
        Assert.False(设备身份服务.是MSFT物理网络接口(true, true, 0));
        Assert.False(设备身份服务.是MSFT物理网络接口(true, false, null));
    }
}
