/*
 * Handles OpenID Connect sign-in and sign-out through OidcClient and the system browser, and keeps
 * the tokens and user name in public properties. Login reuses the current access token while it
 * stays valid. Otherwise it runs the browser login, decodes the token, reads the user's name from
 * the userinfo endpoint and writes the refresh token to a file under local application data.
 * Logout sends a hidden end-session request without waiting for it, then clears the access token
 * and the stored refresh token.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Configuration;
using IdentityModel.OidcClient;

namespace Obtalia.Map2Plan.FileUploader.Services;

public class IdentityService
{
    private readonly AppConfig _appConfig;

    private readonly string _refreshTokenFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObtaLiaUploader",
        "refreshToken.txt");

    public IdentityService(AppConfig appConfig)
    {
        _appConfig = appConfig;
    }

    public string AccessToken { get; set; }
    public string IdentityToken { get; set; }
    public string UserName { get; set; }
    public JwtSecurityToken DecodedAccessToken { get; set; }

    /// <summary>
    /// Static, so Login calls from all instances run one at a time, and a waiting caller then sees
    /// the token the first one stored.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

    public async Task Login(bool force = false)
    {
        try
        {
            await _semaphoreSlim.WaitAsync();

            if (!force && !string.IsNullOrEmpty(AccessToken))
            {
                // The token is reused only if its exp claim is at least five minutes ahead: one
                // expiring in four minutes forces a new login, while one expiring in ten returns
                // early.
                var tokenExpirationBufferTime = DateTimeOffset.UtcNow.AddMinutes(5);
                var tokenExpiryDate = DateTimeOffset
                    .FromUnixTimeSeconds(int.Parse(DecodedAccessToken.Claims.FirstOrDefault(x => x.Type == "exp")
                        ?.Value));

                if (tokenExpiryDate >= tokenExpirationBufferTime) return;
            }

            var options = GetOidcClientOptions();

            var client = new OidcClient(options);

            var result = await client.LoginAsync();

            AccessToken = result.AccessToken;
            // This decoded copy is what the expiry check above reads on the next call.
            DecodedAccessToken = new JwtSecurityTokenHandler().ReadJwtToken(result.AccessToken);

            IdentityToken = result.IdentityToken;

            var userInfo = await client.GetUserInfoAsync(result.AccessToken);

            UserName = GetFullNameFromUserInfo(userInfo);

            PersistRefreshToken(result.RefreshToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private OidcClientOptions GetOidcClientOptions()
    {
        var browser = new SystemBrowser(_appConfig.OidcSettings.RedirectPort);
        
        // URL, port and path are joined as url:port followed by path, so the path setting needs
        // its own leading '/'.
        var redirectAddress = $"{_appConfig.OidcSettings.RedirectUrl}:{_appConfig.OidcSettings.RedirectPort}{_appConfig.OidcSettings.RedirectPath}";

        return new OidcClientOptions
        {
            Authority = _appConfig.OidcSettings.AuthorityUrl,
            ClientId = _appConfig.OidcSettings.ClientId,
            Scope = _appConfig.OidcSettings.Scope,
            RedirectUri = redirectAddress,
            PostLogoutRedirectUri = redirectAddress,
            Browser = browser
        };
    }

    public void Logout()
    {
        var options = GetOidcClientOptions();

        // The post-logout target is overridden with the /logout path on the same port.
        options.PostLogoutRedirectUri = $"{_appConfig.OidcSettings.RedirectUrl}:{_appConfig.OidcSettings.RedirectPort}/logout";

        var client = new OidcClient(options);

        var request = new LogoutRequest
        {
            BrowserDisplayMode = IdentityModel.OidcClient.Browser.DisplayMode.Hidden,
            IdTokenHint = IdentityToken,
        };

        try
        {
            // LogoutAsync is not awaited, and exceptions raised while it runs are written to the
            // console by FireAndForget.
            FireAndForget(client.LogoutAsync(request), Console.WriteLine);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, ex.Message);
        }

        AccessToken = null;
        PersistRefreshToken(string.Empty);
    }

    private static async void FireAndForget(Task task, Action<Exception> onException)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            onException.Invoke(ex);
        }
    }

    private string GetFullNameFromUserInfo(IdentityModel.OidcClient.Results.UserInfoResult userInfo)
    {
        return userInfo.Claims.FirstOrDefault(c => c.Type == "name")?.Value;
    }

    private void PersistRefreshToken(string refreshToken)
    {
        if (!Directory.Exists(_refreshTokenFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_refreshTokenFilePath));
        }

        File.WriteAllText(_refreshTokenFilePath, refreshToken);
    }
}
