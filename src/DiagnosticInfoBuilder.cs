using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// Builds the diagnostic payloads served by <see cref="DiagnosticMcpTools"/>, kept separate from the
/// tool methods so each payload can be tested without routing a tool call.
/// </summary>
internal static class DiagnosticInfoBuilder
{
    /// <summary>
    /// Every header of the given request, name to value.
    /// </summary>
    public static Dictionary<string, string> Headers(HttpRequest request) => request.Headers
        .ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Name prefixes of the headers a reverse proxy forwards.
    /// </summary>
    private static readonly string[] ForwardedHeaderPrefixes = ["X-Forwarded-", "X-Original-"];

    /// <summary>
    /// Compare the processed <see cref="ConnectionInfo"/> and <see cref="HttpRequest"/> values with
    /// the raw <c>X-Forwarded-*</c>/<c>X-Original-*</c> request headers, so a reverse proxy setup
    /// can be checked in one call.
    /// </summary>
    public static ForwardedHeadersInfoResponse ForwardedHeadersInfo(HttpContext httpContext)
    {
        HttpRequest request = httpContext.Request;
        ConnectionInfo connection = httpContext.Connection;

        // Ignoring case lets the ContainsKey lookups below match names like "x-forwarded-for" in
        // whatever case the proxy sent them.
        Dictionary<string, string> forwardedHeaders = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> header in request.Headers)
        {
            // This is a prefix match, so any header under either prefix is kept, including ones
            // ForwardedHeadersMiddleware does not read. The X-Original-* headers are where that
            // middleware stores the values it replaced, so both sides appear in the result.
            if (ForwardedHeaderPrefixes.Any(prefix => header.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                // Several values for one header are kept as one comma-joined string, so a proxy
                // chain appears as the full list, not only the last hop.
                forwardedHeaders[header.Key] = header.Value.ToString();
            }
        }

        return new ForwardedHeadersInfoResponse
        {
            ProcessedConnection = new()
            {
                RemoteIpAddress = connection.RemoteIpAddress?.ToString(),
                RemotePort = connection.RemotePort,
                LocalIpAddress = connection.LocalIpAddress?.ToString(),
                LocalPort = connection.LocalPort
            },
            ProcessedRequest = new()
            {
                Scheme = request.Scheme,
                Host = request.Host.Value,
                PathBase = request.PathBase.Value,
                Protocol = request.Protocol,
                IsHttps = request.IsHttps
            },
            RawForwardedHeaders = forwardedHeaders,
            UrlInfo = new()
            {
                DisplayUrl = UriHelper.GetDisplayUrl(request),
                BaseAddress = $"{request.Scheme}://{request.Host}{request.PathBase}",
                FullPath = request.Path.Value
            },
            Diagnostic = new()
            {
                HasForwardedHeaders = forwardedHeaders.Count > 0,
                TrustedProxyDetected = forwardedHeaders.ContainsKey("X-Forwarded-For") &&
                    !string.Equals(connection.RemoteIpAddress?.ToString(), forwardedHeaders.GetValueOrDefault("X-Forwarded-For"), StringComparison.OrdinalIgnoreCase),
                SchemeWasForwarded = forwardedHeaders.ContainsKey("X-Forwarded-Proto"),
                HostWasForwarded = forwardedHeaders.ContainsKey("X-Forwarded-Host"),
                PathBaseWasForwarded = forwardedHeaders.ContainsKey("X-Forwarded-Prefix")
            }
        };
    }

    /// <summary>
    /// Runtime, environment, machine, web path, and file path of the long-running application, sourced
    /// from the executing assembly, <see cref="System.Environment"/>, <see cref="IHostEnvironment"/>,
    /// the running configuration, and the current HTTP context.
    /// </summary>
    public static AppInfoResponse AppInfo(
        HttpContext httpContext,
        IHostEnvironment hostEnvironment,
        IConfiguration appConfiguration
    )
    {
        // GetExecutingAssembly returns the assembly that holds this code. The name, version and
        // location below come from it, not from the entry assembly.
        System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        // An assembly with no version gives "Unknown" here rather than a null field in the JSON.
        string version = executingAssembly.GetName().Version?.ToString() ?? "Unknown";

        HttpRequest request = httpContext.Request;
        return new AppInfoResponse
        {
            ApplicationName = executingAssembly.GetName().Name,
            Version = version,
            Environment = hostEnvironment.EnvironmentName,
            ASPNETCORE_ENVIRONMENT = appConfiguration["ASPNETCORE_ENVIRONMENT"],
            MachineName = System.Environment.MachineName,
            UserName = System.Environment.UserName,
            OSVersion = System.Environment.OSVersion.ToString(),
            CurrentDirectory = System.Environment.CurrentDirectory,
            ProcessId = System.Environment.ProcessId,
            CommandLine = System.Environment.CommandLine,
            ServerTime = DateTimeOffset.Now,
            DisplayUrl = UriHelper.GetDisplayUrl(request),
            BaseAddress = $"{request.Scheme}://{request.Host}{request.PathBase}",
            Scheme = request.Scheme,
            Host = request.Host.Value,
            PathBase = request.PathBase.Value,
            Path = request.Path,
            ExecutingAssemblyLocation = executingAssembly.Location,
            IODirectoryName = Path.GetDirectoryName(executingAssembly.Location),
            IOCurrentDirectory = Directory.GetCurrentDirectory(),
            AppDomainBaseDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
    }

    /// <summary>
    /// Writes one entry at each log level and one handled-exception entry, so an agent can see which
    /// configured logging sinks render each kind of output.
    /// </summary>
    public static string SimulateLogging(ILogger logger)
    {
        // Trace and debug entries reach a sink only where the configured minimum level allows
        // them. A missing entry there points at filtering, not at this call.
        logger.LogInfo("Simulated: This is an informational message.");
        logger.LogTrace("Simulated: This is a trace message.");
        logger.LogDebug("Simulated: This is a debug message.");

        // The exception is thrown and caught rather than only constructed, so it carries a stack
        // trace when a sink prints it.
        try
        {
            throw new InvalidOperationException("This is a mocked exception exception threw from application");
        }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning("Simulated: This is a warning message.", ex);
            // Error and critical take the exception as their first argument, which is the slot
            // sinks render as exception details.
            logger.LogError(ex, "Simulated: An error occurred while processing the request.");
            logger.LogCritical(ex, "Simulated: A critical error occurred in the application.");
        }

        return "All log type has been logged.";
    }
}
