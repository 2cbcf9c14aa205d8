using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using JaldaZa.Services;
using Xunit;

// WMI_DATA and JALDAZA_API_URL are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaZa.Tests;

public class HardwareReaderTests
{
    /// <summary>
    /// machine.json is read from beside the test assembly, where the build places it.
    /// </summary>
    private static readonly string Machine = Path.Combine(AppContext.BaseDirectory, "machine.json");

    /// <summary>Points WMI at machine.json with the given classes removed.</summary>
    private static void UseMachineWithout(params string[] classes)
    {
        var data = JsonNode.Parse(File.ReadAllText(Machine))!.AsObject();
        foreach (var c in classes) data.Remove(c);
        // A new file name per call, so each test sees only the classes it asked for.
        var path = Path.Combine(Path.GetTempPath(), $"wmi-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, data.ToJsonString());
        Environment.SetEnvironmentVariable("WMI_DATA", path);
    }

    [Fact]
    public void Read_gives_the_whole_manifest()
    {
        UseMachineWithout();
        var reports = new List<string>();
        // SyncProgress fills reports before Read returns, so the order can be asserted at once.
        var m = HardwareReader.Read(new SyncProgress(reports.Add));

        Assert.Empty(m.ProbeErrors);
        // Probes report in this order, with the fingerprint last.
        Assert.Equal(new[] { "system", "cpu", "gpu", "ram", "storage", "motherboard", "fingerprint" }, reports);
        Assert.Equal(("Contoso", "Book 14", "Microsoft Windows 11 Home", "laptop"),
                     (m.System.Manufacturer, m.System.Model, m.System.Os, m.System.Chassis));
        Assert.Equal(("Intel(R) Core(TM) i7-12700H", 14, 2300), (m.Components.Cpu!.Raw, m.Components.Cpu.Cores, m.Components.Cpu.ClockMhz));

        Assert.Collection(m.Components.Gpu,
            g => Assert.Equal(("NVIDIA GeForce RTX 3060 Laptop GPU", 4293918720L, "10de", "2520", "0b2a1028", "nvlddmkm", 0),
                              (g.Raw, g.VramBytes, g.VendorId, g.DeviceId, g.SubsysId, g.Driver, g.ProblemCode)),
            g => Assert.Equal(("Intel(R) Iris(R) Xe Graphics", (long?)null, "8086", "46a6", "igfx", 22),
                              (g.Raw, g.VramBytes, g.VendorId, g.DeviceId, g.Driver, g.ProblemCode)));

        // Each of the two sticks is 8 GiB, that is 8 × 1024³ = 8589934592 bytes.
        Assert.All(m.Components.Ram, r => Assert.Equal((8589934592L, 2933, "DDR4"), (r.CapacityBytes, r.SpeedMhz, r.Ddr)));
        Assert.Equal(2, m.Components.Ram.Count);
        var disk = Assert.Single(m.Components.Storage);
        Assert.Equal(("Samsung PM9A1 NVMe 512GB", 512110190592L, "SSD", "NVMe"), (disk.Raw, disk.SizeBytes, disk.Media, disk.Bus));
        Assert.Equal("Contoso Inc. 0X7T4K", m.Components.Motherboard!.Raw);

        // Baseboard serial, ProcessorId and the first physical adapter's MAC, in that order.
        var expected = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("cfp:CN1296|BFEBFBFF000906A3|A4:C3:F0:11:22:33"))).ToLowerInvariant();
        // Read and the standalone Fingerprint must agree, since MainWindow looks up a resumable
        // session with Fingerprint while the quote sends the manifest's value.
        Assert.Equal(expected, m.MachineFingerprint);
        Assert.Equal(expected, HardwareReader.Fingerprint());
    }

    [Fact]
    public void Storage_falls_back_to_disk_drives_without_removable_or_usb()
    {
        // With the physical-disk class gone, storage comes from the disk-drive rows, and Media is
        // then unknown.
        UseMachineWithout("MSFT_PhysicalDisk");
        var m = HardwareReader.Read();

        var disk = Assert.Single(m.Components.Storage);
        Assert.Equal(("Samsung PM9A1 NVMe 512GB", 512110190592L, (string?)null), (disk.Raw, disk.SizeBytes, disk.Media));
        // Falling back to the disk-drive rows does not count as a probe error.
        Assert.Empty(m.ProbeErrors);
    }

    [Fact]
    public void A_missing_class_fails_only_its_probe()
    {
        UseMachineWithout("Win32_PhysicalMemory");
        var m = HardwareReader.Read();

        Assert.Equal(new[] { "ram" }, m.ProbeErrors);
        Assert.Empty(m.Components.Ram);
        Assert.NotNull(m.Components.Cpu);
        Assert.Equal(2, m.Components.Gpu.Count);
    }

    /// <summary>Reports at once on the calling thread, unlike Progress, which posts them.</summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
