// Stand-in for the buyer's quote API, the public jaldaza endpoints that ApiClient calls; the real
// server cannot be had here. It prices a manifest with flat rates and keeps sessions in memory,
// keyed by machine fingerprint. Codes it "sends" by e-mail or text are printed to the console and
// kept in Outbox. Start: dotnet run --project stubs/QuoteServer --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace QuoteServer;

public static class Program
{
    private const decimal PerCpuCore = 12m, PerGpuVramGb = 25m, PerRamGb = 2m, PerSsdGb = 0.06m, PerHddGb = 0.02m;
    private const decimal OfferShare = 0.6m;
    private const decimal Gb = 1024m * 1024 * 1024;

    /// <summary>The codes sent so far, keyed by e-mail address or phone number; the latest wins.</summary>
    public static readonly ConcurrentDictionary<string, string> Outbox = new();

    private sealed record Item(string label, decimal amount);

    private sealed class Session
    {
        public string ClaimCode = "";
        public string Stage = "quoted";
        public bool Committed, Meetup;
        public string? FirstName, LastName, Email, EmailCode, Phone, PhoneCode;
    }

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var sessions = new ConcurrentDictionary<string, Session>();   // by machine fingerprint
        Session? ByClaim(JsonObject body) =>
            sessions.Values.FirstOrDefault(s => s.ClaimCode == (string?)body["claim_code"]);
        IResult UnknownClaim() => Results.Json(new { message = "Unknown claim code." }, statusCode: 404);

        app.MapPost("/public/jaldaza/quote", (JsonObject body) =>
        {
            var manifest = body["manifest"];
            var fingerprint = (string?)manifest?["machine_fingerprint"];
            if (string.IsNullOrEmpty(fingerprint))
                return Results.Json(new { message = "The scan has no machine fingerprint.", code = "missing_fingerprint" }, statusCode: 400);
            var parts = manifest!["components"];
            if (parts?["cpu"] is not JsonObject cpu)
                return Results.Json(new { eligible = false, reason = "No processor was found in the scan." }, statusCode: 422);

            var breakdown = new List<Item>();
            void Price(string label, decimal amount) => breakdown.Add(new Item(label, Math.Round(amount, 2)));
            Price("CPU " + cpu["raw"], ((int?)cpu["cores"] ?? 0) * PerCpuCore);
            foreach (var g in parts["gpu"]?.AsArray() ?? new JsonArray())
                if ((long?)g?["vram_bytes"] > 0) Price("GPU " + g!["raw"], Gigabytes(g["vram_bytes"]) * PerGpuVramGb);
            foreach (var r in parts["ram"]?.AsArray() ?? new JsonArray())
                Price("RAM " + (r?["part_number"] ?? r?["raw"]), Gigabytes(r?["capacity_bytes"]) * PerRamGb);
            foreach (var d in parts["storage"]?.AsArray() ?? new JsonArray())
                Price("Storage " + d?["raw"], Gigabytes(d?["size_bytes"]) *
                      ((string?)d?["media"] == "SSD" ? PerSsdGb : PerHddGb));
            var total = breakdown.Sum(b => b.amount);

            var reused = sessions.TryGetValue(fingerprint, out var session);
            if (!reused) session = sessions[fingerprint] = new Session { ClaimCode = "JZ-" + RandomNumberGenerator.GetHexString(8) };
            return Results.Json(new
            {
                eligible = true,
                claim_code = session!.ClaimCode,
                reused,
                already_committed = session.Committed,
                offer_amount = Math.Round(total * OfferShare, 2),
                currency = "USD",
                confidence = (manifest["probe_errors"]?.AsArray().Count ?? 0) == 0 ? "firm" : "estimate",
                total_sell = total,
                breakdown,
                expires_at = DateTimeOffset.UtcNow.AddDays(7).ToString("yyyy-MM-dd"),
            });
        });

        app.MapPost("/public/jaldaza/progress", (JsonObject body) =>
        {
            if (ByClaim(body) is not { } s) return UnknownClaim();
            s.Stage = (string?)body["stage"] ?? s.Stage;
            return Results.Json(new { success = true });
        });

        app.MapPost("/public/jaldaza/accept", (JsonObject body) =>
        {
            if (ByClaim(body) is not { } s) return UnknownClaim();
            s.Stage = "accepted";
            s.Committed = true;
            s.Meetup = (bool?)body["meetup"] ?? false;
            return Results.Json(new { success = true });
        });

        app.MapPost("/public/jaldaza/claim", (JsonObject body) =>
        {
            if (ByClaim(body) is not { } s) return UnknownClaim();
            var email = ((string?)body["email"])?.Trim();
            if (string.IsNullOrEmpty(email))
                return Results.Json(new { success = false, message = "Enter your e-mail address." }, statusCode: 400);
            (s.FirstName, s.LastName, s.Email, s.Stage) = ((string?)body["first_name"], (string?)body["last_name"], email, "claimed");
            s.EmailCode = Send(email);
            return Results.Json(new { success = true, message = $"We sent a code to {email}." });
        });

        app.MapPost("/public/jaldaza/claim/verify", (JsonObject body) =>
            ByClaim(body) is { } s ? Check(s.EmailCode, body) : UnknownClaim());

        app.MapPost("/public/jaldaza/phone/send", (JsonObject body) =>
        {
            if (ByClaim(body) is not { } s) return UnknownClaim();
            var phone = ((string?)body["phone"])?.Trim();
            if (string.IsNullOrEmpty(phone))
                return Results.Json(new { available = true, message = "Enter your phone number." }, statusCode: 400);
            if (!phone.StartsWith("+1"))
                return Results.Json(new { available = false, message = "We text US numbers only; we'll reach you by e-mail." }, statusCode: 422);
            s.Phone = phone;
            s.PhoneCode = Send(phone);
            return Results.Json(new { available = true, success = true, message = $"We texted a code to {phone}." });
        });

        app.MapPost("/public/jaldaza/phone/verify", (JsonObject body) =>
            ByClaim(body) is { } s ? Check((string?)body["phone"] == s.Phone ? s.PhoneCode : null, body) : UnknownClaim());

        app.MapGet("/public/jaldaza/state", (string? fingerprint) =>
            fingerprint != null && sessions.TryGetValue(fingerprint, out var s)
                ? Results.Json(new { claim_code = s.ClaimCode, stage = s.Stage })
                : Results.NotFound());

        app.MapGet("/public/jaldaza/version", () => Results.Json(new { latest = app.Configuration["latest"] ?? "1.5.7" }));

        return app;
    }

    private static decimal Gigabytes(JsonNode? bytes) => ((long?)bytes ?? 0) / Gb;

    /// <summary>Makes a 6-digit code and "sends" it: printed to the console and kept in Outbox.</summary>
    private static string Send(string to)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Console.WriteLine($"code for {to}: {code}");
        return Outbox[to] = code;
    }

    private static IResult Check(string? expected, JsonObject body) =>
        expected != null && (string?)body["code"] == expected
            ? Results.Json(new { success = true, message = "Verified." })
            : Results.Json(new { success = false, message = "That code is incorrect." }, statusCode: 400);
}
