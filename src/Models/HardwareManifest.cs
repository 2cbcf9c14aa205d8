/*
 * Defines the JSON shape of a hardware report: a root manifest holding the app version, a machine
 * fingerprint, system facts, per-component details and a list of probe error messages. Each
 * property maps to a snake_case JSON key through JsonPropertyName, so renaming a C# property
 * leaves the wire format unchanged, while editing a key string changes it. Lists and non-nullable
 * strings start initialized, so a freshly built manifest serializes with empty lists and strings
 * rather than nulls.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using JaldaZa.Services;

namespace JaldaZa.Models;

public sealed class HardwareManifest
{
    /// <summary>
    /// Starts as AppConfig.AppVersion when the object is constructed; on deserialization, an
    /// app_version key in the JSON replaces it and a missing key keeps this value.
    /// </summary>
    [JsonPropertyName("app_version")]          public string AppVersion { get; set; } = AppConfig.AppVersion;
    [JsonPropertyName("machine_fingerprint")]  public string MachineFingerprint { get; set; } = "";
    [JsonPropertyName("system")]               public SystemInfo System { get; set; } = new();
    [JsonPropertyName("components")]           public Components Components { get; set; } = new();
    /// <summary>
    /// Starts empty so callers can add messages without a null check; each entry is a plain string
    /// with no further structure.
    /// </summary>
    [JsonPropertyName("probe_errors")]         public List<string> ProbeErrors { get; set; } = new();
}

public sealed class SystemInfo
{
    [JsonPropertyName("manufacturer")] public string? Manufacturer { get; set; }
    [JsonPropertyName("model")]        public string? Model { get; set; }
    [JsonPropertyName("os")]           public string? Os { get; set; }
    [JsonPropertyName("chassis")]      public string? Chassis { get; set; }
}

public sealed class Components
{
    /// <summary>
    /// Cpu and Motherboard stay null until set and then serialize as JSON null, unlike the list
    /// members, which start as empty lists.
    /// </summary>
    [JsonPropertyName("cpu")]         public CpuInfo? Cpu { get; set; }
    [JsonPropertyName("gpu")]         public List<GpuInfo> Gpu { get; set; } = new();
    [JsonPropertyName("ram")]         public List<RamStick> Ram { get; set; } = new();
    [JsonPropertyName("storage")]     public List<StorageDrive> Storage { get; set; } = new();
    [JsonPropertyName("motherboard")] public MotherboardInfo? Motherboard { get; set; }
}

public sealed class CpuInfo
{
    [JsonPropertyName("raw")]       public string Raw { get; set; } = "";
    /// <summary>
    /// Nullable numbers serialize as null when unset, which keeps an unknown value apart from a
    /// real zero.
    /// </summary>
    [JsonPropertyName("cores")]     public int? Cores { get; set; }
    [JsonPropertyName("clock_mhz")] public int? ClockMhz { get; set; }
}

public sealed class GpuInfo
{
    [JsonPropertyName("raw")]            public string Raw { get; set; } = "";
    [JsonPropertyName("vram_bytes")]     public long? VramBytes { get; set; }
    [JsonPropertyName("pnp_device_id")]  public string? PnpDeviceId { get; set; }
    [JsonPropertyName("vendor_id")]      public string? VendorId { get; set; }
    [JsonPropertyName("device_id")]      public string? DeviceId { get; set; }
    [JsonPropertyName("subsys_id")]      public string? SubsysId { get; set; }
    [JsonPropertyName("driver")]         public string? Driver { get; set; }
    [JsonPropertyName("problem_code")]   public int? ProblemCode { get; set; }
}

public sealed class RamStick
{
    [JsonPropertyName("raw")]            public string? Raw { get; set; }
    [JsonPropertyName("part_number")]    public string? PartNumber { get; set; }
    /// <summary>
    /// Unlike the nullable numbers around it, this is a plain long, so an unset capacity serializes
    /// as 0 rather than null.
    /// </summary>
    [JsonPropertyName("capacity_bytes")] public long CapacityBytes { get; set; }
    [JsonPropertyName("speed_mhz")]      public int? SpeedMhz { get; set; }
    [JsonPropertyName("ddr")]            public string? Ddr { get; set; }
}

public sealed class StorageDrive
{
    [JsonPropertyName("raw")]        public string? Raw { get; set; }
    /// <summary>
    /// Also a plain long, so an unset size serializes as 0.
    /// </summary>
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("media")]      public string? Media { get; set; }
    [JsonPropertyName("bus")]        public string? Bus { get; set; }
}

public sealed class MotherboardInfo
{
    [JsonPropertyName("raw")]          public string Raw { get; set; } = "";
    [JsonPropertyName("manufacturer")] public string? Manufacturer { get; set; }
}
