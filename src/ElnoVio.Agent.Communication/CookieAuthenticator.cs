using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Core;

namespace ElnoVio.Agent.Communication;

/// <summary>
/// Authenticates the agent with the server via cookie-based ASP.NET Identity login.
/// SignalR WebSocket connections carry these cookies automatically.
/// </summary>
public sealed class CookieAuthenticator
{
    /// <summary>
    /// Options are read once at construction, so later config changes to ServerUrl or credentials
    /// are not picked up by this instance.
    /// </summary>
    private readonly AgentOptions _options;
    private readonly ILogger<CookieAuthenticator> _logger;
    private readonly CookieContainer _cookieContainer;
    private readonly HttpClientHandler _handler;
    private readonly HttpClient _httpClient;
    private bool _authenticated;

    public CookieAuthenticator(IOptions<AgentOptions> options, ILogger<CookieAuthenticator> logger)
    {
        _options = options.Value;
        _logger = logger;
        _cookieContainer = new CookieContainer();
        // One handler and container are kept for the lifetime of the instance so the cookies set
        // by login are the ones other clients reuse through Handler and CookieContainer.
        _handler = new HttpClientHandler
        {
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AllowAutoRedirect = true,
        };
        // ServerUrl must be an absolute URI or the constructor throws; relative paths such as the
        // login path resolve against it.
        _httpClient = new HttpClient(_handler)
        {
            BaseAddress = new Uri(_options.ServerUrl),
        };
    }

    /// <summary>Expose the cookie container so other HTTP clients can share cookies.</summary>
    public CookieContainer CookieContainer => _cookieContainer;

    /// <summary>Expose the handler so HttpClient instances can share cookies.</summary>
    public HttpClientHandler Handler => _handler;

    /// <summary>Whether we believe we have a valid session cookie.</summary>
    public bool IsAuthenticated => _authenticated;

    /// <summary>
    /// Authenticate with the server using credentials from config.
    /// Returns true if login succeeded and cookies were acquired.
    /// </summary>
    public async Task<bool> LoginAsync(CancellationToken ct = default)
    {
        // Missing credentials fail fast with false rather than throwing, and no request is sent.
        if (string.IsNullOrEmpty(_options.LoginEmail) || string.IsNullOrEmpty(_options.LoginPassword))
        {
            _logger.LogError("Agent login credentials not configured");
            return false;
        }

        try
        {
            _logger.LogInformation(
                "Authenticating with server at {Url}...",
                _options.ServerUrl);

            // Step 1: GET the login page to obtain anti-forgery token + cookies
            string loginPageUrl = "/Account/Login";
            var loginPageResponse = await _httpClient.GetAsync(loginPageUrl, ct);
            // A non-success status on the login page throws here and is turned into false by the
            // catch below.
            loginPageResponse.EnsureSuccessStatusCode();

            var loginHtml = await loginPageResponse.Content.ReadAsStringAsync(ct);
            var antiForgeryToken = ExtractAntiForgeryToken(loginHtml);

            // Login is still attempted without a token; the post simply omits the field.
            if (string.IsNullOrEmpty(antiForgeryToken))
            {
                _logger.LogWarning("Could not extract anti-forgery token from login page");
            }

            // Step 2: POST form-encoded credentials
            var formData = new Dictionary<string, string>
            {
                ["Input.Email"] = _options.LoginEmail,
                ["Input.Password"] = _options.LoginPassword,
                ["Input.RememberMe"] = "true",
            };

            if (!string.IsNullOrEmpty(antiForgeryToken))
            {
                formData["__RequestVerificationToken"] = antiForgeryToken;
            }

            var formContent = new FormUrlEncodedContent(formData);
            // The response status is not checked; success is judged only by cookies, so a redirect
            // after login is followed and its cookies land in the container.
            var loginResponse = await _httpClient.PostAsync(loginPageUrl, formContent, ct);

            // Step 3: Check for auth cookie
            var cookies = _cookieContainer.GetCookies(new Uri(_options.ServerUrl));
            // Only the Identity cookie proves the post was accepted: the anti-forgery cookie also
            // starts with ".AspNetCore." and is set by the login page itself.
            var hasAuthCookie = cookies.Cast<Cookie>().Any(c =>
                c.Name.Contains("Identity"));

            if (hasAuthCookie)
            {
                _authenticated = true;
                _logger.LogInformation("Authentication successful — cookie acquired");
                return true;
            }

            _logger.LogWarning(
                "Authentication may have failed — no Identity cookie found. Status: {Status}",
                loginResponse.StatusCode);
            // _authenticated is left unchanged on failure, so it can stay true from an earlier
            // successful login unless RefreshAsync cleared it.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Authentication failed");
            return false;
        }
    }

    /// <summary>Re-authenticate.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        // Cleared first so IsAuthenticated reads false while the new login runs and after it
        // fails.
        _authenticated = false;
        return await LoginAsync(ct);
    }

    /// <summary>
    /// Extract the __RequestVerificationToken value from an HTML login page.
    /// Handles both attribute orderings:
    ///   name="__RequestVerificationToken" value="..."
    ///   value="..." name="__RequestVerificationToken"
    /// </summary>
    private static string? ExtractAntiForgeryToken(string html)
    {
        // Match: name="__RequestVerificationToken" value="TOKEN"
        // or:    value="TOKEN" ... name="__RequestVerificationToken"
        var match = Regex.Match(html,
            @"name=""__RequestVerificationToken""[^>]*value=""([^""]+)""",
            RegexOptions.IgnoreCase);

        if (match.Success)
            return match.Groups[1].Value;

        // Second pattern covers forms that put value before name; the first pattern wins when both
        // could match.
        match = Regex.Match(html,
            @"value=""([^""]+)""[^>]*name=""__RequestVerificationToken""",
            RegexOptions.IgnoreCase);

        return match.Success ? match.Groups[1].Value : null;
    }
}
