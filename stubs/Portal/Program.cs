// Stand-in for the portal server the agent signs in to: a login page with an anti-forgery token,
// cookie sign-in for one account from its settings (Portal:Email, Portal:Password), the agent hub
// (cookie required), and plain HTTP endpoints to send a command or a cancel to the connected agents
// and to read what they sent back. It keeps everything in memory and listens on loopback.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

const string Scheme = "Identity.Application";

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAntiforgery();
builder.Services.AddAuthentication(Scheme).AddCookie(Scheme, o =>
{
    o.LoginPath = "/Account/Login";
    o.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = 401; return Task.CompletedTask; };
});
builder.Services.AddAuthorization();
// Results such as a solved mesh's displacements are far larger than SignalR's default 32 KB message limit.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = null);
builder.Services.AddSingleton<AgentReports>();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/Account/Login", (HttpContext ctx, IAntiforgery antiforgery) => LoginPage(ctx, antiforgery, null));

app.MapPost("/Account/Login", async (HttpContext ctx, IAntiforgery antiforgery, IConfiguration config, ILogger<AgentReports> log) =>
{
    if (!await antiforgery.IsRequestValidAsync(ctx))
        return Results.BadRequest("Invalid anti-forgery token");

    var form = await ctx.Request.ReadFormAsync();
    var email = form["Input.Email"].ToString();
    if (email != config["Portal:Email"] || form["Input.Password"].ToString() != config["Portal:Password"])
    {
        log.LogWarning("Login refused for {Email}", email);
        return LoginPage(ctx, antiforgery, "Invalid login attempt.");
    }

    var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, email)], Scheme);
    await ctx.SignInAsync(Scheme, new ClaimsPrincipal(identity), new AuthenticationProperties { IsPersistent = form["Input.RememberMe"] == "true" });
    log.LogInformation("Signed in {Email}", email);
    return Results.Redirect("/");
}).DisableAntiforgery();

app.MapGet("/", (HttpContext ctx) => Results.Text(ctx.User.Identity?.IsAuthenticated == true ? $"Signed in as {ctx.User.Identity.Name}" : "Portal stand-in"));

app.MapHub<AgentHub>("/hubs/agent");

// Plain endpoints for a person (curl) or a test.
app.MapPost("/api/commands", async (CommandRequest request, IHubContext<AgentHub> hub) =>
{
    var command = new
    {
        sessionId = "",
        commandId = string.IsNullOrEmpty(request.CommandId) ? Guid.NewGuid().ToString("N") : request.CommandId,
        action = request.Action,
        payloadJson = request.Payload?.GetRawText() ?? "{}",
        timeoutSeconds = request.TimeoutSeconds ?? 300,
        bridge = request.Bridge ?? "tekla-2023"
    };
    await hub.Clients.All.SendAsync("ExecuteCommand", command);
    return Results.Ok(new { command.commandId });
});
app.MapPost("/api/commands/{id}/cancel", async (string id, IHubContext<AgentHub> hub) =>
{
    await hub.Clients.All.SendAsync("CancelCommand", id);
    return Results.Ok();
});
app.MapGet("/api/results", (AgentReports r) => r.Results.Values);
app.MapGet("/api/results/{id}", (string id, AgentReports r) => r.Results.TryGetValue(id, out var v) ? Results.Ok(v) : Results.NotFound());
app.MapGet("/api/capabilities", (AgentReports r) => r.Capabilities);
app.MapGet("/api/status", (AgentReports r) => r.Status);

app.Run();

static IResult LoginPage(HttpContext ctx, IAntiforgery antiforgery, string? error)
{
    var token = antiforgery.GetAndStoreTokens(ctx).RequestToken;
    return Results.Content($"""
        <!doctype html><html><body><h1>Log in</h1>
        <p>{WebUtility.HtmlEncode(error ?? "")}</p>
        <form method="post" action="/Account/Login">
        <input name="Input.Email" type="email"><input name="Input.Password" type="password">
        <input name="Input.RememberMe" type="checkbox" value="true">
        <input name="__RequestVerificationToken" type="hidden" value="{token}">
        <button type="submit">Log in</button></form></body></html>
        """, "text/html");
}

record CommandRequest(string? CommandId, string Action, JsonElement? Payload, string? Bridge, int? TimeoutSeconds);

/// <summary>What the agents sent: results by command id, the last capability report and status.</summary>
sealed class AgentReports
{
    public ConcurrentDictionary<string, JsonElement> Results { get; } = new();
    public JsonElement? Capabilities { get; set; }
    public JsonElement? Status { get; set; }
}

[Authorize]
sealed class AgentHub(AgentReports reports, ILogger<AgentHub> log) : Hub
{
    public override Task OnConnectedAsync()
    {
        log.LogInformation("Agent connected: {User} ({Connection})", Context.User?.Identity?.Name, Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public void ReportResult(JsonElement result)
    {
        log.LogInformation("Result: {Result}", result.GetRawText());
        reports.Results[result.GetProperty("commandId").GetString() ?? ""] = result;
    }

    public void ReportCapabilities(JsonElement report)
    {
        log.LogInformation("Capabilities: {Report}", report.GetRawText());
        reports.Capabilities = report;
    }

    public void ReportStatus(JsonElement status)
    {
        log.LogInformation("Status: {Status}", status.GetRawText());
        reports.Status = status;
    }
}
