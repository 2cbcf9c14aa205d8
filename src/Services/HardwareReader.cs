using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using JaldaZa.Models;

namespace JaldaZa.Services;

/// <summary>
/// WMI hardware reader. Every CIM class is a separate probe; a failed probe is recorded
/// (ProbeErrors) and left null — it never throws.
/// </summary>
public static class HardwareReader
{
    // Win32_VideoController.AdapterRAM is UINT32 — caps at 4 GB (0xFFFFFFFF), which is
    // why the registry MatchingDeviceId qwMemorySize is preferred when readable.
    /// <summary>Display-class setup GUID — enumerates all installed GPUs.</summary>
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Probes run in this fixed order and each one is isolated, so a failure leaves only its own
    /// field null and adds its name to ProbeErrors. Progress is reported once per probe, seven
    /// reports in all, whether it succeeded or not.
    /// </summary>
    public static HardwareManifest Read(IProgress<string>? progress = null)
    {
        var m = new HardwareManifest();
        Safe(m, "system", () => { m.System = ReadSystem(); }, progress);
        Safe(m, "cpu", () => { m.Components.Cpu = ReadCpu(); }, progress);
        Safe(m, "gpu", () => { m.Components.Gpu = ReadGpus(); }, progress);
        Safe(m, "ram", () => { m.Components.Ram = ReadRam(); }, progress);
        Safe(m, "storage", () => { m.Components.Storage = ReadStorage(); }, progress);
        Safe(m, "motherboard", () => { m.Components.Motherboard = ReadMotherboard(); }, progress);
        Safe(m, "fingerprint", () => { m.MachineFingerprint = BuildFingerprint(); }, progress);
        return m;
    }

    /// <summary>
    /// Swallows every exception from the probe so Read never throws; the finally block reports
    /// progress even after a failure.
    /// </summary>
    private static void Safe(HardwareManifest m, string probe, Action a, IProgress<string>? progress = null)
    {
        try { a(); }
        catch { m.ProbeErrors.Add(probe); }
        finally { progress?.Report(probe); }
    }

    /// <summary>
    /// Lazy iterator: the searcher, its results and each row are disposed when enumeration moves on,
    /// ends or the caller breaks out, so callers that break after the first row still release them.
    /// </summary>
    private static IEnumerable<ManagementObject> Query(string wql, string scope = @"root\CIMV2")
    {
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var results = searcher.Get();
        foreach (ManagementObject o in results)
            using (o) yield return o;
    }

    /// <summary>
    /// Trims the value and turns empty or whitespace-only values into null, so callers can use ??
    /// fallbacks and null checks.
    /// </summary>
    private static string? Str(ManagementObject o, string prop)
    {
        var v = o[prop]?.ToString()?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    // ---- System ---------------------------------------------------------

    /// <summary>Win32_SystemEnclosure.ChassisTypes values that mean a laptop/portable.</summary>
    private static readonly HashSet<int> LaptopChassis =
        new() { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };

    private static SystemInfo ReadSystem()
    {
        var s = new SystemInfo();
        // Only the first row is used; a machine has one computer-system and one OS instance.
        foreach (var o in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
        {
            s.Manufacturer = Str(o, "Manufacturer");
            s.Model = Str(o, "Model");
            break;
        }
        foreach (var o in Query("SELECT Caption, Version FROM Win32_OperatingSystem"))
        {
            s.Os = Str(o, "Caption") ?? Str(o, "Version");
            break;
        }
        s.Chassis = ReadChassis();
        return s;
    }

    private static string ReadChassis()
    {
        // Any laptop code in the enclosure's ChassisTypes array wins. An array with no laptop code
        // gives "desktop", and no enclosure row or no array gives "unknown".
        foreach (var o in Query("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
        {
            if (o["ChassisTypes"] is System.Collections.IEnumerable arr)
            {
                foreach (var x in arr)
                {
                    if (int.TryParse(x?.ToString(), out var code) && LaptopChassis.Contains(code))
                        return "laptop";
                }
                return "desktop";
            }
        }
        return "unknown";
    }

    // ---- CPU ------------------------------------------------------------

    private static CpuInfo? ReadCpu()
    {
        foreach (var o in Query("SELECT Name, NumberOfCores, MaxClockSpeed FROM Win32_Processor"))
        {
            var name = Str(o, "Name");
            // Skips processors that have no name; on multi-socket machines only the first named
            // processor is returned.
            if (name == null) continue;
            return new CpuInfo
            {
                Raw = name,
                Cores = int.TryParse(o["NumberOfCores"]?.ToString(), out var c) ? c : null,
                ClockMhz = int.TryParse(o["MaxClockSpeed"]?.ToString(), out var hz) ? hz : null,
            };
        }
        return null;
    }

    // ---- GPU ------------------------------------------------------------

    // Virtual / remote display adapters that are not the real GPU.
    private static readonly string[] VirtualDisplay =
    { "remote display", "mirror driver", "rdp", "meta virtual", "citrix",
      "vmware", "virtualbox", "parsec", "teamviewer" };

    /// <summary>PCI vendor ids worth querying in Win32_PnPEntity: NVIDIA, AMD, Intel.</summary>
    private static readonly string[] GpuVendorIds = { "10DE", "1002", "8086" };

    /// <summary>Parses VEN_xxxx&amp;DEV_xxxx[&amp;SUBSYS_xxxxxxxx] out of a PNPDeviceID.</summary>
    private static readonly Regex PciIdRe = new(
        @"VEN_(?<ven>[0-9A-Fa-f]{4})&DEV_(?<dev>[0-9A-Fa-f]{4})(&SUBSYS_(?<sub>[0-9A-Fa-f]{8}))?",
        RegexOptions.Compiled);

    /// <summary>
    /// Every installed GPU, merged by PNPDeviceID from three sources:
    /// <list type="bullet">
    ///   <item>Win32_VideoController — the active adapter(s); VRAM via AdapterRAM/registry.</item>
    ///   <item>Win32_PnPEntity WHERE PNPClass='Display' — every display-class device.
    ///         Carries driver name + ConfigManagerErrorCode.</item>
    ///   <item>Win32_PnPEntity WHERE PNPDeviceID LIKE 'PCI\VEN_xxxx%' — PCI functions of
    ///         the GPU vendors (NVIDIA 0x10DE, AMD 0x1002, Intel 0x8086), non-display
    ///         functions filtered out.</item>
    /// </list>
    /// Vendor/device/subsystem ids come from PNPDeviceID and are stored lowercase.
    /// </summary>
    private static List<GpuInfo> ReadGpus()
    {
        var byId = new Dictionary<string, GpuInfo>(StringComparer.OrdinalIgnoreCase);
        var unidentified = new List<GpuInfo>();

        // Merge rule: the first source to see a PNPDeviceID owns the entry, and later sources fill
        // only fields that are still null or empty. The order of the TryEach calls below therefore
        // decides which Name and VRAM win.
        void Add(string? name, string? pnp, long? vram, string? driver, int? problem)
        {
            // Virtual/remote display adapters are not real GPUs.
            if (name != null && VirtualDisplay.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase)))
                return;

            var g = new GpuInfo { Raw = name ?? "", VramBytes = vram, PnpDeviceId = pnp,
                                  Driver = driver, ProblemCode = problem };
            if (pnp != null)
            {
                var match = PciIdRe.Match(pnp);
                if (match.Success)
                {
                    g.VendorId = match.Groups["ven"].Value.ToLowerInvariant();
                    g.DeviceId = match.Groups["dev"].Value.ToLowerInvariant();
                    if (match.Groups["sub"].Success) g.SubsysId = match.Groups["sub"].Value.ToLowerInvariant();
                }
            }
            // Adapters without a PNPDeviceID cannot be de-duplicated, so the same device reported
            // by two sources appears twice.
            if (pnp == null) { unidentified.Add(g); return; }      // no PNPDeviceID to key on
            if (byId.TryGetValue(pnp, out var existing))
            {
                existing.VramBytes ??= g.VramBytes;
                existing.Driver ??= g.Driver;
                existing.ProblemCode ??= g.ProblemCode;
                if (existing.Raw.Length == 0) existing.Raw = g.Raw;
            }
            else byId[pnp] = g;
        }

        // Runs first so its Name and VRAM seed the entries; the PnP sources below then add Driver
        // and ProblemCode.
        TryEach(
            "SELECT Name, AdapterRAM, PNPDeviceID FROM Win32_VideoController",
            o => Add(Str(o, "Name"), Str(o, "PNPDeviceID"), ReadVram(o, Str(o, "PNPDeviceID")), null, null));

        // Every display-class PnP device (catches discrete GPUs idled on integrated output).
        TryEach(
            "SELECT Name, PNPDeviceID, Service, ConfigManagerErrorCode FROM Win32_PnPEntity " +
            "WHERE PNPClass = 'Display'",
            o => Add(Str(o, "Name"), Str(o, "PNPDeviceID"), null, Str(o, "Service"), Int(o, "ConfigManagerErrorCode")));

        // PCIe display functions by vendor-id prefix.
        foreach (var ven in GpuVendorIds)
        {
            // The doubled backslash escaping produces LIKE 'PCI\\VEN_10DE%' in WQL, where a
            // backslash must itself be escaped.
            TryEach(
                "SELECT Name, PNPDeviceID, PNPClass, Service, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE PNPDeviceID LIKE 'PCI\\\\VEN_" + ven + "%'",
                o => {
                    var pnp = Str(o, "PNPDeviceID");
                    // Devices already found by an earlier source are skipped here instead of being
                    // merged, so this pass only adds new devices.
                    if (pnp == null || byId.ContainsKey(pnp)) return;
                    var pnpClass = Str(o, "PNPClass");
                    if (pnpClass != null && !pnpClass.Equals("Display", StringComparison.OrdinalIgnoreCase)) return;
                    var name = Str(o, "Name");
                    // No PNPClass filter on some providers: drop known non-display functions.
                    if (pnpClass == null && name != null &&
                        NonDisplayFunction.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))) return;
                    Add(name, pnp, null, Str(o, "Service"), Int(o, "ConfigManagerErrorCode"));
                });
        }

        // Keyed GPUs come first, in dictionary order, followed by the unidentified ones.
        var result = byId.Values.ToList();
        result.AddRange(unidentified);
        return result;
    }

    /// <summary>
    /// A failure partway through keeps the rows already passed to onRow, so a source can be partly
    /// read.
    /// </summary>
    private static void TryEach(string wql, Action<ManagementObject> onRow)
    {
        try { foreach (var o in Query(wql)) onRow(o); }
        catch { /* provider unavailable or WMI error — source simply absent for this machine */ }
    }

    /// <summary>Parse an integer WMI property (Win32_PnPEntity.ConfigManagerErrorCode).</summary>
    private static int? Int(ManagementObject o, string prop)
        => int.TryParse(o[prop]?.ToString(), out var v) ? v : null;

    /// <summary>Functions of a shared GPU multi-function device that are not display adapters.</summary>
    private static readonly string[] NonDisplayFunction =
        { "audio", "usb", "ucsi", "host controller", "serial bus" };

    /// <summary>
    /// VRAM: the display-class registry key holds the true 64-bit size;
    /// Win32_VideoController.AdapterRAM is UINT32 and caps at 4 GB.
    /// </summary>
    private static long? ReadVram(ManagementObject g, string? pnp)
    {
        if (pnp != null)
        {
            var real = ReadVramFromRegistry(pnp);
            // Registry size is preferred because AdapterRAM is capped at 4 GB; zero or a missing
            // value falls through to AdapterRAM.
            if (real.HasValue && real.Value > 0) return real;
        }
        return long.TryParse(g["AdapterRAM"]?.ToString(), out var v) && v > 0 ? v : null;
    }

    private static long? ReadVramFromRegistry(string pnpDeviceId)
    {
        try
        {
            using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\" + DisplayClassGuid);
            if (cls == null) return null;
            foreach (var sub in cls.GetSubKeyNames())
            {
                // Only numbered instance subkeys such as 0000 are adapters; other subkeys, for
                // example Properties, are skipped.
                if (!sub.All(char.IsDigit)) continue;          // 0000, 0001, ...
                using var key = cls.OpenSubKey(sub);
                if (key == null) continue;
                if (key.GetValue("MatchingDeviceId") is not string match) continue;
                // Prefix match: MatchingDeviceId such as PCI\VEN_10DE&DEV_2484 matches the fuller
                // PNPDeviceID that also carries SUBSYS and instance parts. The first matching
                // subkey with a usable size wins.
                if (!pnpDeviceId.StartsWith(match, StringComparison.OrdinalIgnoreCase)) continue;
                var v = key.GetValue("HardwareInformation.qwMemorySize");
                if (v is long l && l > 0) return l;
                if (v is int i && i > 0) return i;
                // REG_BINARY form: 8 bytes read in machine byte order.
                if (v is byte[] b && b.Length == 8) return BitConverter.ToInt64(b, 0);
            }
        }
        catch { /* registry unreadable — caller falls back to AdapterRAM */ }
        return null;
    }

    // ---- RAM ------------------------------------------------------------

    private static string? DdrFromSmbios(object? code) => code?.ToString() switch
    {
        "20" => "DDR", "21" => "DDR2", "24" => "DDR3", "26" => "DDR4", "34" => "DDR5",
        _ => null,
    };

    private static List<RamStick> ReadRam()
    {
        var sticks = new List<RamStick>();
        foreach (var o in Query(
            "SELECT Capacity, Speed, PartNumber, Manufacturer, " +
            "SMBIOSMemoryType, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
        {
            // Rows with no capacity or zero capacity are skipped rather than recorded as empty
            // sticks.
            if (!long.TryParse(o["Capacity"]?.ToString(), out var cap) || cap <= 0) continue;
            sticks.Add(new RamStick
            {
                CapacityBytes = cap,
                SpeedMhz = int.TryParse(o["ConfiguredClockSpeed"]?.ToString(), out var cfg) && cfg > 0
                    ? cfg : (int.TryParse(o["Speed"]?.ToString(), out var spd) ? spd : null),
                Ddr = DdrFromSmbios(o["SMBIOSMemoryType"]),
                PartNumber = Str(o, "PartNumber"),
                Raw = Str(o, "Manufacturer"),
            });
        }
        return sticks;
    }

    // ---- Storage --------------------------------------------------------

    private static string? BusName(object? code) => code?.ToString() switch
    {
        // MSFT_PhysicalDisk.BusType values: 17=NVMe, 11=SATA, 8=RAID.
        "17" => "NVMe", "11" => "SATA", "8" => "RAID",
        _ => null,
    };

    private static List<StorageDrive> ReadStorage()
    {
        var drives = new List<StorageDrive>();

        // Microsoft Storage provider first: real MediaType + BusType; removable buses are skipped.
        try
        {
            foreach (var o in Query(
                "SELECT FriendlyName, Size, MediaType, BusType FROM MSFT_PhysicalDisk",
                @"root\Microsoft\Windows\Storage"))
            {
                if (!long.TryParse(o["Size"]?.ToString(), out var size) || size <= 0) continue;
                var bus = o["BusType"]?.ToString();        // 7=USB, 12=SD, 13=MMC
                // External USB and card-reader disks are not part of the machine being valued.
                if (bus == "7" || bus == "12" || bus == "13") continue;
                string? media = o["MediaType"]?.ToString() switch
                {
                    "3" => "HDD", "4" => "SSD", _ => null,
                };
                drives.Add(new StorageDrive
                {
                    Raw = Str(o, "FriendlyName"),
                    SizeBytes = size,
                    Media = media,
                    Bus = BusName(o["BusType"]),
                });
            }
        }
        catch { /* storage provider unavailable — fall back to Win32_DiskDrive */ }
        // The fallback runs only when the storage provider threw or produced no usable drive, so
        // the two sources are never mixed. Fallback drives have no Media or Bus.
        if (drives.Count > 0) return drives;

        // Fallback when MSFT storage returned nothing: Win32_DiskDrive MediaType is text
        // ("Fixed hard disk media", "Removable Media", …); exclusions are MediaType/Interface.
        foreach (var o in Query(
            "SELECT Model, Size, MediaType, InterfaceType FROM Win32_DiskDrive"))
        {
            var size = long.TryParse(o["Size"]?.ToString(), out var v) ? v : 0;
            if (size <= 0) continue;
            var iface = Str(o, "InterfaceType");
            if (string.Equals(iface, "USB", StringComparison.OrdinalIgnoreCase)) continue;
            var media = Str(o, "MediaType");
            if (media != null && media.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            drives.Add(new StorageDrive { Raw = Str(o, "Model"), SizeBytes = size });
        }
        return drives;
    }

    // ---- Motherboard ----------------------------------------------------

    private static MotherboardInfo? ReadMotherboard()
    {
        foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            var mfr = Str(o, "Manufacturer");
            var prod = Str(o, "Product");
            // Rows with neither manufacturer nor product are skipped. Raw joins whichever of the
            // two is present, for example "ASUSTeK PRIME B450".
            if (prod == null && mfr == null) continue;
            return new MotherboardInfo
            {
                Raw = string.Join(" ", new[] { mfr, prod }.Where(x => x != null)),
                Manufacturer = mfr,
            };
        }
        return null;
    }

    public static string Fingerprint()
        => BuildFingerprint();

    private static string BuildFingerprint()
    {
        var parts = new List<string>();
        try { foreach (var o in Query("SELECT SerialNumber FROM Win32_BaseBoard")) { if (Str(o, "SerialNumber") is { } s) parts.Add(s); break; } } catch { }
        try { foreach (var o in Query("SELECT ProcessorId FROM Win32_Processor")) { if (Str(o, "ProcessorId") is { } s) parts.Add(s); break; } } catch { }
        // Takes the first physical adapter that has a MAC. The break sits inside the if, unlike
        // the two lines above, so rows with an empty MAC are passed over.
        try { foreach (var o in Query("SELECT MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND MACAddress IS NOT NULL")) { if (Str(o, "MACAddress") is { } s) { parts.Add(s); break; } } } catch { }

        // Parts are joined in the order baseboard serial, ProcessorId, MAC. With none available
        // the machine name alone is hashed. The "cfp:" prefix is part of the hashed input, so
        // changing it changes every fingerprint.
        var blob = parts.Count > 0 ? string.Join("|", parts) : Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("cfp:" + blob));
        // Returns 64 lowercase hex characters, the SHA-256 digest of 32 bytes.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
