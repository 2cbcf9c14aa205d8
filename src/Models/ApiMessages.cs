/*
 * Data shapes for the server's JSON: each JsonPropertyName maps a snake_case field onto a C#
 * property. Fields absent from a reply are left at their defaults, which means null for the
 * nullable types and false for plain bools. The one exception is PhoneResponse.Available, which
 * starts as true. MainWindow reads these shapes through ApiClient: it uses StateResponse only as
 * present or absent, and it passes VersionResponse.Latest to Version.Parse.
 */
using System.Text.Json.Serialization;

namespace JaldaZa.Models;

/// <summary>Request and response bodies of the public jaldaza endpoints, as ApiClient sends and reads them.</summary>
public sealed class QuoteRequest
{
    [JsonPropertyName("pair_code")]  public string? PairCode { get; set; }
    [JsonPropertyName("token")]      public string? Token { get; set; }
    [JsonPropertyName("name")]       public string? Name { get; set; }
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("last_name")]  public string? LastName { get; set; }
    [JsonPropertyName("email")]      public string? Email { get; set; }
    [JsonPropertyName("manifest")]   public HardwareManifest? Manifest { get; set; }
}

public sealed class ProgressRequest
{
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }
    [JsonPropertyName("stage")]      public string? Stage { get; set; }
    /// <summary>
    /// Nullable, so a progress report can leave the meetup choice unset instead of sending false.
    /// </summary>
    [JsonPropertyName("meetup")]     public bool? Meetup { get; set; }
}

public sealed class ClaimRequest
{
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("last_name")]  public string? LastName { get; set; }
    [JsonPropertyName("email")]      public string? Email { get; set; }
}

public sealed class ClaimResponse
{
    /// <summary>
    /// A reply without this field reads as false.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class VerifyRequest
{
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }
    [JsonPropertyName("code")]       public string? Code { get; set; }
}

public sealed class PhoneRequest
{
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }
    [JsonPropertyName("phone")]      public string? Phone { get; set; }
    [JsonPropertyName("code")]       public string? Code { get; set; }
}

public sealed class PhoneResponse
{
    /// <summary>
    /// Defaults to true, as QuoteResponse.Eligible does, so a failing reply that omits it is still
    /// an error rather than the no-SMS fallback.
    /// </summary>
    [JsonPropertyName("available")] public bool Available { get; set; } = true;
    /// <summary>
    /// Unlike Available, this has no initializer, so it is false unless the reply sends it.
    /// </summary>
    [JsonPropertyName("success")]   public bool Success { get; set; }
    [JsonPropertyName("message")]   public string? Message { get; set; }
}

public sealed class StateResponse
{
    /// <summary>
    /// MainWindow only tests whether a StateResponse came back at all; it reads neither field.
    /// </summary>
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }
    [JsonPropertyName("stage")]      public string? Stage { get; set; }
}

public sealed class VersionResponse
{
    /// <summary>
    /// Must be a string that Version.Parse accepts; anything else makes CheckVersionAsync drop the
    /// notice.
    /// </summary>
    [JsonPropertyName("latest")] public string? Latest { get; set; }
}
