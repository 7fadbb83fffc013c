/*
 * Settings read from appsettings.json at startup: sign-in provider details and the base URL of the
 * Map2Plan API.
 */
namespace Obtalia.Map2Plan.FileUploader.Configuration;

public class AppConfig
{
    public OidcSettings OidcSettings { get; set; }
    public string Map2PlanApiUrl { get; set; }
}

public class OidcSettings
{
    public string AuthorityUrl { get; set; }
    public string ClientId { get; set; }
    public string Scope { get; set; }
    public string RedirectUrl { get; set; }
    public int RedirectPort { get; set; }
    public string RedirectPath { get; set; }
}
