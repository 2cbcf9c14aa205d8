/*
 * Holds compile-time constants: site and URL-protocol codes, API and web base URLs, contact
 * details and the version string that HardwareManifest takes as its default app version.
 */
namespace JaldaZa.Services;

public static class AppConfig
{
    public const string SiteCode       = "jaldaza";
    public const string ApiBaseUrl     = "https://api.pc-buyback.example";
    public const string WebBaseUrl     = "https://www.pc-buyback.example";
    public const string DownloadUrl    = "https://www.pc-buyback.example/offer";
    public const string OfferUrl       = "https://www.pc-buyback.example/offer?resume=1";   // resume deep-link target
    public const string SupportEmail   = "offers@pc-buyback.example";
    public const string MeetupAddress  = "100 Example Ave, Springfield, ST 00000";
    public const string AppVersion     = "1.5.7";
    public const string UrlProtocol    = "jaldaza";
}
