using System.Net;
using System.Net.Sockets;
using JaldaZa.Models;
using JaldaZa.Services;
using Xunit;

namespace JaldaZa.Tests;

/// <summary>ApiClient against the quote API stand-in, hosted once in this process.</summary>
public class ApiClientTests
{
    /// <summary>
    /// A static initializer, so the server starts on first use of the class and stays up for the
    /// rest of the process.
    /// </summary>
    private static readonly string ServerUrl = StartServer();

    private static string StartServer()
    {
        // Port 0 lets the OS choose a free port; app.Urls reports the bound address only after
        // StartAsync.
        var app = QuoteServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }

    private static ApiClient Client(string? url = null)
    {
        // The variable is process-wide, which is why parallel test runs are disabled for the
        // assembly.
        Environment.SetEnvironmentVariable("JALDAZA_API_URL", url ?? ServerUrl);
        return new ApiClient();
    }

    /// <summary>
    /// Each call gets a new fingerprint. With cpu false the CPU is left out, which yields an
    /// ineligible reply.
    /// </summary>
    private static HardwareManifest Manifest(bool cpu = true) => new()
    {
        MachineFingerprint = Guid.NewGuid().ToString("N"),
        Components = new Components
        {
            Cpu = cpu ? new CpuInfo { Raw = "Ryzen 5 5600", Cores = 6 } : null,
            Gpu = { new GpuInfo { Raw = "RTX 3060", VramBytes = 12L << 30 } },
            Ram = { new RamStick { CapacityBytes = 16L << 30 } },
            Storage = { new StorageDrive { Raw = "NVMe", SizeBytes = 500L << 30, Media = "SSD" } },
        },
    };

    private static async Task<string> QuotedClaimCode(ApiClient api) =>
        (await api.QuoteAsync(Manifest(), null, null)).ClaimCode!;

    [Fact]
    public async Task QuoteAsync_returns_the_priced_offer()
    {
        var q = await Client().QuoteAsync(Manifest(), " PAIR1 ", "token");

        Assert.True(q.Eligible);
        Assert.False(string.IsNullOrEmpty(q.ClaimCode));
        // IsFirm holds because the manifest lists no probe errors, and Reused is false because the
        // fingerprint is new.
        Assert.Equal(("USD", true, false), (q.Currency, q.IsFirm, q.Reused));
        // The four lines are CPU, GPU, RAM and storage: 6×12=72, 12×25=300, 16×2=32 and
        // 500×0.06=30, a total of 434, of which the offer is 0.6, or 260.40.
        Assert.Equal(4, q.Breakdown.Count);
        Assert.Equal(q.TotalSell, q.Breakdown.Sum(b => b.Amount));
        Assert.True(q.OfferAmount > 0 && q.OfferAmount < q.TotalSell);
    }

    [Fact]
    public async Task Progress_accept_and_state_follow_the_session()
    {
        var api = Client();
        var manifest = Manifest();
        var q = await api.QuoteAsync(manifest, null, null);

        await api.ProgressAsync(new ProgressRequest { ClaimCode = q.ClaimCode, Stage = "quoted" });
        var state = await api.GetStateAsync(manifest.MachineFingerprint);
        Assert.Equal((q.ClaimCode, "quoted"), (state!.ClaimCode, state.Stage));

        await api.AcceptAsync(q.ClaimCode!, meetup: true);
        Assert.Equal("accepted", (await api.GetStateAsync(manifest.MachineFingerprint))!.Stage);

        // A second quote for the same fingerprint returns the same session, now marked committed
        // by the accept.
        var again = await api.QuoteAsync(manifest, null, null);
        Assert.Equal((q.ClaimCode, true, true), (again.ClaimCode, again.Reused, again.AlreadyCommitted));
    }

    [Fact]
    public async Task QuoteAsync_returns_an_ineligible_reply_and_throws_on_an_error_status()
    {
        var api = Client();
        // The server answers 422 with eligible false, which QuoteAsync returns as a reply instead
        // of throwing.
        var ineligible = await api.QuoteAsync(Manifest(cpu: false), null, null);
        Assert.False(ineligible.Eligible);
        Assert.NotNull(ineligible.Reason);

        var noFingerprint = Manifest();
        // An empty fingerprint draws a 400 whose error code ApiException carries.
        noFingerprint.MachineFingerprint = "";
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.QuoteAsync(noFingerprint, null, null));
        Assert.Equal("missing_fingerprint", ex.Code);
    }

    [Fact]
    public async Task Claim_and_email_code()
    {
        var api = Client();
        var claimCode = await QuotedClaimCode(api);
        // A unique address keeps this test's entry in the shared Outbox separate from other tests.
        var email = $"{Guid.NewGuid():N}@example.com";

        await Assert.ThrowsAsync<ApiException>(() =>
            api.ClaimAsync(new ClaimRequest { ClaimCode = claimCode, FirstName = "Ana", Email = " " }));
        var claimed = await api.ClaimAsync(new ClaimRequest { ClaimCode = claimCode, FirstName = "Ana", LastName = "Diaz", Email = email });
        Assert.True(claimed.Success);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.VerifyAsync(claimCode, "wrong"));
        Assert.Equal("That code is incorrect.", wrong.Message);
        Assert.True((await api.VerifyAsync(claimCode, QuoteServer.Program.Outbox[email])).Success);
    }

    [Fact]
    public async Task Phone_code_and_the_no_sms_fallback()
    {
        var api = Client();
        var claimCode = await QuotedClaimCode(api);
        // The random part always has seven digits, since it falls between 1,000,000 and 9,999,999.
        var phone = "+1555" + Random.Shared.Next(1_000_000, 9_999_999);

        await Assert.ThrowsAsync<ApiException>(() => api.SendSmsAsync(claimCode, ""));
        // A number outside +1 gets 422 with available false; SendSmsAsync returns this instead of
        // throwing, and MainWindow treats it as the finished-without-SMS case.
        var abroad = await api.SendSmsAsync(claimCode, "+44 20 7946 0000");
        Assert.False(abroad.Available);

        Assert.True((await api.SendSmsAsync(claimCode, phone)).Available);
        await Assert.ThrowsAsync<ApiException>(() => api.VerifySmsAsync(claimCode, phone, "wrong"));
        await api.VerifySmsAsync(claimCode, phone, QuoteServer.Program.Outbox[phone]);
    }

    [Fact]
    public async Task Version_and_unknown_state()
    {
        var api = Client();
        Assert.Equal("1.5.7", (await api.GetVersionAsync())!.Latest);
        Assert.Null(await api.GetStateAsync("no-such-fingerprint"));
    }

    [Fact]
    public async Task A_closed_port_gives_null_state_swallowed_progress_and_a_throwing_version()
    {
        // Binding to port 0 and stopping at once yields a port that nothing listens on, so
        // connections are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = Client($"http://127.0.0.1:{port}");

        // State and progress calls absorb the refused connection, while the version call throws,
        // which CheckVersionAsync catches.
        Assert.Null(await api.GetStateAsync("anything"));
        await api.ProgressAsync(new ProgressRequest { Stage = "scanned" });
        await api.AcceptAsync("JZ-0");
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetVersionAsync());
    }
}
