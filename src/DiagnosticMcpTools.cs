using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// MCP tools for checking a running ASP.NET Core application: its runtime, the request an agent
/// arrived with, what the reverse proxy and Forwarded Headers middleware did to that request, how
/// log output reaches the configured sinks, and how error handling reports a failure back to the
/// client.
/// </summary>
[McpServerToolType]
public sealed class DiagnosticMcpTools
{
    /// <summary>
    /// One instance may serve many tool calls, so no request data is kept in fields. Each call
    /// reads the current request through the accessor.
    /// </summary>
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly IHostEnvironment hostEnvironment;
    private readonly IConfiguration appConfiguration;
    private readonly ILogger<DiagnosticMcpTools> logger;

    /// <summary>
    /// Initializes the tools.
    /// </summary>
    /// <param name="httpContextAccessor">Source of the HTTP request each tool was called with.</param>
    /// <param name="hostEnvironment">Current hosting environment.</param>
    /// <param name="appConfiguration">Application configuration, for the <c>ASPNETCORE_ENVIRONMENT</c> value.</param>
    /// <param name="logger">Logger that each tool writes its simulation entries to.</param>
    public DiagnosticMcpTools(
        IHttpContextAccessor httpContextAccessor,
        IHostEnvironment hostEnvironment,
        IConfiguration appConfiguration,
        ILogger<DiagnosticMcpTools> logger
    )
    {
        // Checking at construction makes a missing registration fail when the tool type is
        // created, not later on the first call that uses that dependency.
        ArgumentNullException.ThrowIfNull(httpContextAccessor);
        ArgumentNullException.ThrowIfNull(hostEnvironment);
        ArgumentNullException.ThrowIfNull(appConfiguration);
        ArgumentNullException.ThrowIfNull(logger);

        this.httpContextAccessor = httpContextAccessor;
        this.hostEnvironment = hostEnvironment;
        this.appConfiguration = appConfiguration;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the runtime, environment, machine, web path, and file path of the long-running
    /// application, so an agent can confirm which host it is driving and how that host is set up.
    /// </summary>
    /// <returns>
    /// JSON: application name and version, hosting environment, host and user name, OS version,
    /// current directory, process id, command line, server time, and the current request's URL,
    /// scheme, host, path base, path, and assembly file locations.
    /// </returns>
    [McpServerTool(
        Name = DiagnosticMcpToolNames.AppInfo,
        Title = "Application info",
        ReadOnly = true, Idempotent = true, Destructive = false
    ),
    Description("Returns runtime, environment, machine, web path, and file path information of the running application as JSON. Read-only.")]
    public string GetAppInfo()
    {
        // RequireHttpContext runs before anything is built, so a call without an HTTP request
        // fails with a readable tool error and the builder never gets a null context.
        AppInfoResponse appInfo = DiagnosticInfoBuilder.AppInfo(RequireHttpContext(), hostEnvironment, appConfiguration);
        // This uses the JsonTypeInfo overload, so every payload type must have an entry on
        // DiagnosticJsonContext. A new response type needs its own entry there.
        return JsonSerializer.Serialize(appInfo, DiagnosticJsonContext.Default.AppInfoResponse);
    }

    /// <summary>
    /// Returns every HTTP header of the request that carried this tool call, to see what middleware,
    /// a proxy, or the client added before MCP handling started.
    /// </summary>
    /// <returns>A JSON object mapping each header name to its value.</returns>
    [McpServerTool(
        Name = DiagnosticMcpToolNames.RequestHeaders,
        Title = "Request headers",
        ReadOnly = true, Idempotent = true, Destructive = false
    ),
    Description("Returns every HTTP header of the request that carried this tool call as a JSON object, to see what middleware, proxies, or the MCP client added. Read-only.")]
    public string GetRequestHeaders()
    {
        Dictionary<string, string> headers = DiagnosticInfoBuilder.Headers(RequireHttpContext().Request);
        // This serializes as a flat JSON object of header name to value, with no arrays for
        // repeated headers.
        return JsonSerializer.Serialize(headers, DiagnosticJsonContext.Default.DictionaryStringString);
    }

    /// <summary>
    /// Returns the request as it stands beside the raw forwarded header values, so an agent can
    /// check a reverse proxy setup, X-Forwarded-For, X-Forwarded-Proto, and X-Forwarded-Host at
    /// once: the connection and request values Forwarded Headers middleware committed to, each X-
    /// header it matched, and a summary of what the middleware did.
    /// </summary>
    /// <returns>JSON with a processed connection, a processed request, the raw forwarded headers, URL pieces, and a diagnostic summary.</returns>
    [McpServerTool(
        Name = DiagnosticMcpToolNames.ForwardedHeadersInfo,
        Title = "Forwarded headers info",
        ReadOnly = true, Idempotent = true, Destructive = false
    ),
    Description("Returns the connection and request values after ForwardedHeadersMiddleware processed the X-Forwarded-* headers, beside the raw headers, as JSON. Use it to check a reverse proxy setup. Read-only.")]
    public string GetForwardedHeadersInfo()
    {
        ForwardedHeadersInfoResponse info = DiagnosticInfoBuilder.ForwardedHeadersInfo(RequireHttpContext());
        return JsonSerializer.Serialize(info, DiagnosticJsonContext.Default.ForwardedHeadersInfoResponse);
    }

    /// <summary>
    /// Writes one log entry at each level and one for a handled exception, so an agent can check
    /// how each logging sink renders them.
    /// </summary>
    /// <returns>Confirmation that the log entries were written.</returns>
    [McpServerTool(
        Name = DiagnosticMcpToolNames.SimulateLogging,
        Title = "Simulate logging",
        ReadOnly = false, Idempotent = true, Destructive = false
    ),
    Description("Writes a trace, debug, information, warning, error, and critical log entry so the logging sinks can be checked. Changes no data.")]
    public string SimulateLogging() => DiagnosticInfoBuilder.SimulateLogging(logger);

    /// <summary>
    /// Fails on purpose with the same failure a real invalid-operation bug surfaces with, so an
    /// agent can see how a tool error reaches the client.
    /// </summary>
    /// <returns>Nothing; it raises an error.</returns>
    [McpServerTool(
        Name = DiagnosticMcpToolNames.ThrowInvalidOperation,
        Title = "Throw invalid operation",
        ReadOnly = true, Idempotent = true, Destructive = false
    ),
    Description("Always fails with an invalid-operation error, to check how a tool error reaches the client. Changes no data.")]
    public void ThrowInvalidOperation() => throw new InvalidOperationException(
        "This invalid operation exception has been threw from application"
    );

    /// <summary>
    /// HttpContext is null when the tool runs over a transport that isn't an HTTP request, such as
    /// stdio. McpException carries this message to the client as the tool error, where any other
    /// failure would show only as an opaque error.
    /// </summary>
    private HttpContext RequireHttpContext() => httpContextAccessor.HttpContext ?? throw new McpException(
        "DiagnosticMcpTools needs the HTTP request that carried the tool call; this transport runs outside one."
    );
}
