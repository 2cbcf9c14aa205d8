/*
 * Sends JSON requests to a fixed set of endpoints under /public/jaldaza through one shared
 * HttpClient. That client takes its base address from an environment variable, falling back to a
 * default, and sends headers naming the site, app version and install source. POST calls serialize
 * with shared options that drop null properties. Calls that read a reply parse it through one
 * helper that turns malformed JSON into null. Each method then uses the status code and body flags
 * to throw ApiException, return the body or return null, while the progress and accept calls
 * swallow every error.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JaldaZa.Models;

namespace JaldaZa.Services;

/// <summary>Talks to the public jaldaza endpoints.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Nulls are skipped when writing, so optional fields left null (blank quote inputs, a false
    /// meetup flag) are absent from the JSON rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpClient _http;

    public ApiClient()
    {
        // The environment variable overrides the default base URL, and a malformed value makes the
        // Uri constructor throw here. The 30-second timeout covers every call.
        _http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("JALDAZA_API_URL") ?? "https://api.jaldaza.com"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add("X-CFP-Site", AppConfig.SiteCode);
        _http.DefaultRequestHeaders.Add("User-Agent", "JaldaZa/" + AppConfig.AppVersion);
        _http.DefaultRequestHeaders.Add("X-CFP-Install", PackageIdentity.InstallSource);
    }

    public async Task<QuoteResponse> QuoteAsync(HardwareManifest manifest, string? pairCode,
        string? token, string? name = null, string? email = null, string? firstName = null, string? lastName = null, CancellationToken ct = default)
    {
        // Blank or whitespace-only inputs become null and so are omitted; other values are
        // trimmed, e.g. "  ab12 " is sent as "ab12".
        var req = new QuoteRequest
        {
            PairCode = string.IsNullOrWhiteSpace(pairCode) ? null : pairCode.Trim(),
            Token = string.IsNullOrWhiteSpace(token) ? null : token.Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            FirstName = string.IsNullOrWhiteSpace(firstName) ? null : firstName.Trim(),
            LastName = string.IsNullOrWhiteSpace(lastName) ? null : lastName.Trim(),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            Manifest = manifest,
        };
        using var resp = await _http.PostAsJsonAsync("/public/jaldaza/quote", req, Json, ct);
        var body = Deserialize<QuoteResponse>(await resp.Content.ReadAsStringAsync(ct));
        if (body == null)
            throw new ApiException($"Unexpected response ({(int)resp.StatusCode}).");
        // An error status alone does not throw. With status 400, Eligible false returns the body,
        // and so does a non-empty ClaimCode. Status 400 with Eligible true and no ClaimCode
        // throws, carrying body.Message and body.Code.
        if (!resp.IsSuccessStatusCode && string.IsNullOrEmpty(body.ClaimCode) && body.Eligible)
            throw new ApiException(body.Message ?? $"Quote failed ({(int)resp.StatusCode}).", body.Code);
        return body;
    }

    /// <summary>Report what the visitor is doing — best effort, errors are swallowed.</summary>
    public async Task ProgressAsync(ProgressRequest req, CancellationToken ct = default)
    {
        // The status is never checked, and any exception, cancellation included, is swallowed, so
        // callers cannot tell whether the report arrived.
        try { using var resp = await _http.PostAsJsonAsync("/public/jaldaza/progress", req, Json, ct); }
        catch { /* telemetry is never worth an error screen */ }
    }

    /// <summary>Confirm the offer was accepted, flagging a meetup when requested.</summary>
    public async Task AcceptAsync(string claimCode, bool meetup = false, CancellationToken ct = default)
    {
        try
        {
            // A false meetup becomes null and is dropped by the serializer options, so the field
            // is only sent when true.
            var req = new ProgressRequest { ClaimCode = claimCode, Stage = "accepted", Meetup = meetup ? true : null };
            using var resp = await _http.PostAsJsonAsync("/public/jaldaza/accept", req, Json, ct);
        }
        catch { /* best effort */ }
    }

    public async Task<ClaimResponse> ClaimAsync(ClaimRequest req, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync("/public/jaldaza/claim", req, Json, ct);
        var body = Deserialize<ClaimResponse>(await resp.Content.ReadAsStringAsync(ct));
        // A success status returns the body even when Success is false, so callers still need to
        // check that flag.
        if (body == null || (!resp.IsSuccessStatusCode && !body.Success))
            throw new ApiException(body?.Message ?? $"Could not submit ({(int)resp.StatusCode}).");
        return body;
    }

    public async Task<ClaimResponse> VerifyAsync(string claimCode, string code, CancellationToken ct = default)
    {
        var req = new VerifyRequest { ClaimCode = claimCode, Code = code };
        using var resp = await _http.PostAsJsonAsync("/public/jaldaza/claim/verify", req, Json, ct);
        var body = Deserialize<ClaimResponse>(await resp.Content.ReadAsStringAsync(ct));
        if (body == null || (!resp.IsSuccessStatusCode && !body.Success))
            throw new ApiException(body?.Message ?? $"Verification failed ({(int)resp.StatusCode}).");
        return body;
    }

    public async Task<PhoneResponse> SendSmsAsync(string claimCode, string phone, CancellationToken ct = default)
    {
        var req = new PhoneRequest { ClaimCode = claimCode, Phone = phone };
        using var resp = await _http.PostAsJsonAsync("/public/jaldaza/phone/send", req, Json, ct);
        var body = Deserialize<PhoneResponse>(await resp.Content.ReadAsStringAsync(ct));
        if (body == null) throw new ApiException($"Couldn't send code ({(int)resp.StatusCode}).");
        // On an error status this throws only when Available is true, so an unavailable answer is
        // returned for the caller to inspect.
        if (!resp.IsSuccessStatusCode && body.Available) throw new ApiException(body.Message ?? "Couldn't send code.");
        return body;
    }

    public async Task VerifySmsAsync(string claimCode, string phone, string code, CancellationToken ct = default)
    {
        var req = new PhoneRequest { ClaimCode = claimCode, Phone = phone, Code = code };
        using var resp = await _http.PostAsJsonAsync("/public/jaldaza/phone/verify", req, Json, ct);
        var body = Deserialize<PhoneResponse>(await resp.Content.ReadAsStringAsync(ct));
        // Success needs both a success status and Success true. Without a server message, any
        // failure, a server error included, reports the wrong-code text.
        if (body == null || !resp.IsSuccessStatusCode || !body.Success)
            throw new ApiException(body?.Message ?? "That code is incorrect.");
    }

    public async Task<StateResponse?> GetStateAsync(string fingerprint, CancellationToken ct = default)
    {
        try
        {
            // Only the fingerprint is escaped. An error status, network failure, cancellation or
            // bad JSON all yield null, so null does not separate "no state" from failure.
            using var resp = await _http.GetAsync("/public/jaldaza/state?site=" + AppConfig.SiteCode + "&fingerprint=" + Uri.EscapeDataString(fingerprint), ct);
            if (!resp.IsSuccessStatusCode) return null;
            return Deserialize<StateResponse>(await resp.Content.ReadAsStringAsync(ct));
        }
        catch { return null; }
    }

    /// <summary>The latest version the server publishes; null when the server answers with an error
    /// status or an unreadable body.</summary>
    public async Task<VersionResponse?> GetVersionAsync(CancellationToken ct = default)
    {
        // Unlike GetStateAsync, network errors, timeouts and cancellation propagate from here.
        using var resp = await _http.GetAsync("/public/jaldaza/version", ct);
        if (!resp.IsSuccessStatusCode) return null;
        return Deserialize<VersionResponse>(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Any parse exception yields default, which is null for the reference types used here; a body
    /// of literal JSON null also yields null.
    /// </summary>
    private static T? Deserialize<T>(string body)
    {
        try { return JsonSerializer.Deserialize<T>(body, Json); }
        catch { return default; }
    }
}

public sealed class ApiException : Exception
{
    public string? Code { get; }
    /// <summary>
    /// Code holds the server's error code, which only QuoteAsync passes in.
    /// </summary>
    public ApiException(string message, string? code = null) : base(message) { Code = code; }
}
