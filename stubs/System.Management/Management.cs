// Stand-in for WMI (the System.Management package), which only Windows has. It holds only the
// members HardwareReader calls. Its rows come from the JSON file named by the environment variable
// WMI_DATA: an object mapping each WMI class name to an array of rows (property to value). A query
// yields the rows of its FROM class that meet its WHERE clause; a class the file lacks throws, as
// WMI does when a provider is missing.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex QueryRe = new(@"\bFROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex ConditionRe = new(
        @"^(?<prop>\w+)\s*(=\s*'(?<eq>.*)'|=\s*(?<bool>TRUE|FALSE)|\s+LIKE\s+'(?<like>.*)'|\s+(?<notnull>IS\s+NOT\s+NULL))$",
        RegexOptions.IgnoreCase);

    private readonly string _query;

    public ManagementObjectSearcher(string scope, string query) => _query = query;

    public ManagementObjectCollection Get()
    {
        var q = QueryRe.Match(_query.Trim());
        if (!q.Success) throw new InvalidOperationException("Invalid query: " + _query);
        var cls = q.Groups["cls"].Value;
        using var doc = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("WMI_DATA")!));
        if (!doc.RootElement.TryGetProperty(cls, out var rows))
            throw new InvalidOperationException("Invalid class " + cls);

        var conditions = q.Groups["where"].Success
            ? Regex.Split(q.Groups["where"].Value.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase)
            : Array.Empty<string>();
        var result = new ManagementObjectCollection();
        foreach (var row in rows.EnumerateArray())
        {
            var o = new ManagementObject(row.EnumerateObject().ToDictionary(
                p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase));
            if (conditions.All(c => Matches(o, c))) result.Add(o);
        }
        return result;
    }

    public void Dispose() { }

    private static bool Matches(ManagementObject o, string condition)
    {
        var c = ConditionRe.Match(condition.Trim());
        if (!c.Success) throw new InvalidOperationException("Invalid query condition: " + condition);
        var value = o[c.Groups["prop"].Value];
        if (c.Groups["notnull"].Success) return value != null;
        if (c.Groups["bool"].Success) return value is bool b && b == bool.Parse(c.Groups["bool"].Value);
        var text = value?.ToString();
        if (text == null) return false;
        // In WQL a doubled backslash inside a string is one backslash.
        if (c.Groups["eq"].Success)
            return string.Equals(text, Unescape(c.Groups["eq"].Value), StringComparison.OrdinalIgnoreCase);
        var pattern = Unescape(c.Groups["like"].Value);
        return pattern.EndsWith('%')
            ? text.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : string.Equals(text, pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static string Unescape(string wql) => wql.Replace(@"\\", @"\");

    private static object? Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(Value).ToArray(),
        _ => null,
    };
}

public sealed class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    public void Dispose() { }
}

public sealed class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);

    public void Dispose() { }
}
