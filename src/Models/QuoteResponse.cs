using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JaldaZa.Models;

/// <summary>Quote response returned by the server.</summary>
public sealed class QuoteResponse
{
    [JsonPropertyName("status")]  public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("code")]    public string? Code { get; set; }
    [JsonPropertyName("reason")]  public string? Reason { get; set; }
    [JsonPropertyName("highlight")] public string? Highlight { get; set; }
    [JsonPropertyName("reused")]  public bool Reused { get; set; }
    [JsonPropertyName("already_committed")] public bool AlreadyCommitted { get; set; }
    [JsonPropertyName("claim_code")] public string? ClaimCode { get; set; }

    /// <summary>
    /// Defaults to true, so a reply that omits "eligible" is treated as eligible.
    /// </summary>
    [JsonPropertyName("eligible")]     public bool Eligible { get; set; } = true;
    /// <summary>
    /// Missing amounts deserialize as 0, which cannot be told apart from an explicit zero offer.
    /// </summary>
    [JsonPropertyName("offer_amount")] public decimal OfferAmount { get; set; }
    [JsonPropertyName("currency")]     public string? Currency { get; set; }
    [JsonPropertyName("confidence")]   public string? Confidence { get; set; }
    /// <summary>True when the confidence is "firm".</summary>
    public bool IsFirm => string.Equals(Confidence, "firm", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("total_sell")]  public decimal TotalSell { get; set; }
    /// <summary>
    /// Initialized empty so a reply without "breakdown" still gives a non-null list; an explicit
    /// JSON null would replace it with null.
    /// </summary>
    [JsonPropertyName("breakdown")]   public List<BreakdownItem> Breakdown { get; set; } = new();

    /// <summary>Time (as sent by the server) until which the quoted price is honored.</summary>
    [JsonPropertyName("expires_at")]  public string? ExpiresAt { get; set; }

    /// <summary>Equal to <c>"browser"</c> when the server selected the browser checkout path.</summary>
    [JsonPropertyName("flow_mode")]   public string? FlowMode { get; set; }

    /// <summary>True when the server selected browser-flow checkout.</summary>
    public bool BrowserFlow => string.Equals(FlowMode, "browser",
                                              StringComparison.OrdinalIgnoreCase);
}

public sealed class BreakdownItem
{
    [JsonPropertyName("label")]  public string? Label { get; set; }
    [JsonPropertyName("amount")] public decimal Amount { get; set; }
}
