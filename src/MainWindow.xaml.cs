/*
 * Drives a WPF window through a fixed run of panels: hardware scan, offer, acceptance, contact
 * details, e-mail code, phone, text-message code and a final screen. When the window loads, three
 * tasks run together: a version check, a lookup of an earlier session by machine fingerprint, and
 * the hardware scan. The scan stores the manifest and only then enables the quote button. Each
 * button handler wraps its server calls in Run, so a thrown error lands in the status line and the
 * current panel stays up for another try. The reply kept in _quote supplies the claim code that
 * every later call sends.
 */
using System.Diagnostics;
using System.Windows;
using JaldaZa.Models;
using JaldaZa.Services;

namespace JaldaZa;

/// <summary>
/// The program's one window: each step is a panel shown in turn, from the scan to the done step.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ApiClient _api = new();
    /// <summary>
    /// Handed unchanged to QuoteAsync as the token with every quote request.
    /// </summary>
    private readonly string? _deepToken;
    /// <summary>
    /// Null until ScanAsync finishes; QuoteButton is enabled only after this is set, which is what
    /// the null-forgiving use in OnGetOffer counts on.
    /// </summary>
    private HardwareManifest? _manifest;
    /// <summary>
    /// Set only by an eligible quote, so an ineligible reply leaves any earlier claim code in
    /// place.
    /// </summary>
    private QuoteResponse? _quote;
    /// <summary>
    /// Holds the number the text code was sent to, so OnVerifySms checks against that number even
    /// if the box has been edited since.
    /// </summary>
    private string _phone = "";

    public MainWindow(string? deepToken)
    {
        _deepToken = deepToken;
        InitializeComponent();
        MeetupBox.Content = "Meet up to hand it over at " + AppConfig.MeetupAddress;
        // The three tasks start at once and overlap; the handler completes when all of them have.
        Loaded += async (_, _) => await Task.WhenAll(CheckVersionAsync(), CheckResumeAsync(), ScanAsync());
    }

    /// <summary>
    /// Empty before an eligible quote arrives, so a step run earlier would send an empty claim
    /// code.
    /// </summary>
    private string ClaimCode => _quote?.ClaimCode ?? "";

    private async Task CheckVersionAsync()
    {
        // GetVersionAsync throws on network errors; the notice is optional, so any failure is ignored.
        try
        {
            var latest = (await _api.GetVersionAsync())?.Latest;
            // Parsing compares part by part, so "1.10.0" counts as newer than "1.9.0", where a
            // plain string comparison would not.
            if (latest != null && Version.Parse(latest) > Version.Parse(AppConfig.AppVersion))
            {
                UpdateText.Text = $"Version {latest} is available.";
                UpdatePanel.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    private async Task CheckResumeAsync()
    {
        // Reading hardware can block, so it runs on a pool thread; a non-null state means the
        // server already has a session for this machine.
        var fingerprint = await Task.Run(() => HardwareReader.Fingerprint());
        if (await _api.GetStateAsync(fingerprint) != null) ResumePanel.Visibility = Visibility.Visible;
    }

    private async Task ScanAsync()
    {
        // Progress captures the UI context when it is constructed here, so this callback runs on
        // the UI thread even though Read reports from a pool thread. Each probe name advances the
        // bar by one.
        var progress = new Progress<string>(probe =>
        {
            ScanProgress.Value++;
            ScanLabel.Text = "Reading " + probe + "…";
        });
        _manifest = await Task.Run(() => HardwareReader.Read(progress));
        // Sent with no claim code, since none exists until a quote is made.
        await _api.ProgressAsync(new ProgressRequest { Stage = "scanned" });
        QuoteButton.IsEnabled = true;
    }

    private void OnGetOffer(object sender, RoutedEventArgs e) => Run(async () =>
    {
        var q = await _api.QuoteAsync(_manifest!, PairCodeBox.Text, _deepToken);
        // Falls back to Message when the server gives no Reason.
        if (!q.Eligible) { StatusText.Text = q.Reason ?? q.Message; return; }
        _quote = q;
        // A machine whose offer was already accepted skips straight to the final panel.
        if (q.AlreadyCommitted) { ShowDone(); return; }
        // In this case the offer panel is never filled in, and the window stays on its current
        // panel.
        if (q.BrowserFlow)
        {
            Open(AppConfig.OfferUrl);
            StatusText.Text = "Checkout goes on in your browser.";
            return;
        }
        // N2 gives two decimals with culture grouping, for example 1234.5 becomes "1,234.50 USD"
        // under an English culture.
        OfferAmountText.Text = $"{q.OfferAmount:N2} {q.Currency}";
        OfferKindText.Text = q.IsFirm ? "Firm offer" : "Estimate";
        ExpiresText.Text = "Valid until " + q.ExpiresAt;
        HighlightText.Text = q.Highlight;
        BreakdownList.ItemsSource = q.Breakdown;
        ReusedText.Visibility = q.Reused ? Visibility.Visible : Visibility.Collapsed;
        Show(OfferPanel);
        // Runs after the panel is shown, so a failure here reports in the status line while the
        // offer stays visible.
        await _api.ProgressAsync(new ProgressRequest { ClaimCode = q.ClaimCode, Stage = "quoted" });
    });

    private void OnAccept(object sender, RoutedEventArgs e) => Run(async () =>
    {
        // IsChecked is a nullable bool, so an undetermined box counts as no meetup.
        await _api.AcceptAsync(ClaimCode, MeetupBox.IsChecked == true);
        Show(ClaimPanel);
    });

    private void OnClaim(object sender, RoutedEventArgs e) => Run(async () =>
    {
        var r = await _api.ClaimAsync(new ClaimRequest
        {
            ClaimCode = ClaimCode,
            FirstName = FirstNameBox.Text.Trim(),
            LastName = LastNameBox.Text.Trim(),
            Email = EmailBox.Text.Trim(),
        });
        Show(EmailCodePanel);
        // Set after Run has cleared the line at the start of the step, so the server's message
        // stays visible on the next panel.
        StatusText.Text = r.Message;
    });

    private void OnVerifyEmail(object sender, RoutedEventArgs e) => Run(async () =>
    {
        await _api.VerifyAsync(ClaimCode, EmailCodeBox.Text.Trim());
        Show(PhonePanel);
    });

    private void OnSendSms(object sender, RoutedEventArgs e) => Run(async () =>
    {
        _phone = PhoneBox.Text.Trim();
        var r = await _api.SendSmsAsync(ClaimCode, _phone);
        // No text messages to that number: the claim is finished without the phone code.
        if (!r.Available) ShowDone();
        else Show(SmsCodePanel);
        StatusText.Text = r.Message;
    });

    private void OnVerifySms(object sender, RoutedEventArgs e) => Run(async () =>
    {
        await _api.VerifySmsAsync(ClaimCode, _phone, SmsCodeBox.Text.Trim());
        ShowDone();
    });

    private void OnUpdate(object sender, RoutedEventArgs e) => Open(AppConfig.DownloadUrl);

    private void OnResume(object sender, RoutedEventArgs e) => Open(AppConfig.OfferUrl);

    /// <summary>
    /// Runs one step's calls; a failure shows its message in the status line and leaves the step
    /// open to be tried again.
    /// </summary>
    private async void Run(Func<Task> step)
    {
        // Clearing first keeps an earlier step's error from lingering after a success.
        StatusText.Text = "";
        // Run is async void, so catching here keeps a failed step from escaping to the dispatcher.
        try { await step(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Show(FrameworkElement panel)
    {
        // Any new step panel must be added to this array, or it is never hidden when another panel
        // is shown.
        foreach (var p in new FrameworkElement[] { ScanPanel, OfferPanel, ClaimPanel, EmailCodePanel, PhonePanel, SmsCodePanel, DonePanel })
            p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowDone()
    {
        DoneText.Text = $"All done. Your claim code is {ClaimCode}.\nQuestions? Write to {AppConfig.SupportEmail}.";
        Show(DonePanel);
    }

    /// <summary>
    /// Without shell execution, .NET cannot start a URL as a process, so the default browser would
    /// not open it.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
