using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Core;

namespace ElnoVio.Agent.Communication;

/// <summary>
/// The agent's account session on the portal: signs in with the configured credentials through
/// <see cref="CookieAuthenticator"/> and signs out by forgetting its cookies.
/// </summary>
public sealed class AgentAuthService(CookieAuthenticator authenticator, IOptions<AgentOptions> options, ILogger<AgentAuthService> logger)
{
    private volatile bool _signedIn;

    /// <summary>True between a successful sign-in and the next sign-out.</summary>
    public bool IsSignedIn => _signedIn;

    /// <summary>True after the user signed out; the connection then waits for a new sign-in.</summary>
    public bool SignedOutByUser { get; private set; }

    /// <summary>Raised after each sign-in attempt and sign-out.</summary>
    public event Action? SessionChanged;

    /// <summary>Signs in with the configured credentials; true when the session cookie was won.</summary>
    public async Task<bool> SignInInteractiveAsync(CancellationToken ct = default)
    {
        SignedOutByUser = false;
        _signedIn = await authenticator.RefreshAsync(ct);
        logger.LogInformation("Account sign-in {Result}", _signedIn ? "succeeded" : "failed");
        SessionChanged?.Invoke();
        return _signedIn;
    }

    /// <summary>Forgets the session cookies, so the server connection closes.</summary>
    public void SignOut()
    {
        foreach (Cookie cookie in authenticator.CookieContainer.GetCookies(new Uri(options.Value.ServerUrl)))
            cookie.Expired = true;
        _signedIn = false;
        SignedOutByUser = true;
        logger.LogInformation("Account signed out");
        SessionChanged?.Invoke();
    }
}
