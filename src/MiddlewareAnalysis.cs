using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DiagnosticAdapter;
using Microsoft.Extensions.Logging;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// Forwards the middleware pipeline's own analysis events to logging.
/// </summary>
/// <remarks>
/// The three handlers are what <c>Microsoft.Extensions.DiagnosticAdapter</c> resolves by name
/// through a <c>DiagnosticListener</c>.
/// </remarks>
public class AnalysisDiagnosticAdapter
{
    /// <summary>Event name for the event where a middleware component starts.</summary>
    public const string AspNetCoreMiddlewareStarting = "Microsoft.AspNetCore.MiddlewareAnalysis.MiddlewareStarting";

    ///	<summary>Event name for the event where a middleware component fails.</summary>
    public const string AspNetCoreMiddlewareException = "Microsoft.AspNetCore.MiddlewareAnalysis.MiddlewareException";

    ///	<summary>Event name for the event where a middleware has finished execution.</summary>
    public const string AspNetCoreMiddlewareFinished = "Microsoft.AspNetCore.MiddlewareAnalysis.MiddlewareFinished";

    private readonly ILogger<AnalysisDiagnosticAdapter> logger;

    ///	<param name="logger">The logger.</param>
    public AnalysisDiagnosticAdapter(
        ILogger<AnalysisDiagnosticAdapter> logger
    )
    {
        // Handlers run inside the request pipeline for every middleware component. Keep them to
        // building one log entry so they add little to each request.
        this.logger = logger;
    }

    /// <summary>
    /// Called before a middleware component executes.
    /// </summary>
    /// <param name="httpContext">The <see cref="HttpContext"/>.</param>
    /// <param name="name">The name of the middleware component.</param>
    /// <param name="instanceId">The middleware instance.</param>
    /// <param name="timestamp">The timestamp.</param>
    [DiagnosticName(AspNetCoreMiddlewareStarting)]
    public void OnMiddlewareStarting(HttpContext httpContext, string name, Guid instanceId, long timestamp)
    {
        // DiagnosticAdapter fills these parameters by name from the event payload. Renaming
        // httpContext, name, instanceId, timestamp, duration or exception leaves that value unbound.
        // Duration is 0 because the starting event carries none.
        MiddlewareAnalysisLog log = new()
        {
            Name = name,
            Path = httpContext.Request.Path,
            Instance = instanceId,
            Timestamp = timestamp,
            Duration = 0
        };

        // The path is read when the event fires. A later component that rewrites the path shows
        // its new value only in that component's finished or exception entry.
        logger.LogMiddlewareAnalysis(
            log,
            $"MiddlewareStarting: '{name}'; Request Path: '{httpContext.Request.Path}'"
        );
    }

    /// <summary>
    /// Called when the middleware component throws an exception.
    /// </summary>
    /// <param name="exception">The <see cref="Exception"/>.</param>
    /// <param name="httpContext">The <see cref="HttpContext"/>.</param>
    /// <param name="name">The name of the middleware component.</param>
    /// <param name="instanceId">The middleware instance.</param>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration the middleware ran.</param>
    [DiagnosticName(AspNetCoreMiddlewareException)]
    public void OnMiddlewareException(
        Exception exception,
        HttpContext httpContext,
        string name,
        Guid instanceId,
        long timestamp,
        long duration
    )
    {
        MiddlewareAnalysisLog log = new()
        {
            Name = name,
            Path = httpContext.Request.Path,
            Instance = instanceId,
            Timestamp = timestamp,
            Duration = duration
        };

        // The exception is passed as its own argument so sinks can record its type and stack
        // trace, not just the message in the text.
        logger.LogMiddlewareAnalysis(log, $"MiddlewareException: '{name}'; '{exception.Message}'", exception);
    }

    /// <summary>
    /// Called after the middleware component executes without error.
    /// </summary>
    /// <param name="httpContext">The <see cref="HttpContext"/>.</param>
    /// <param name="name">The name of the middleware component.</param>
    /// <param name="instanceId">The middleware instance.</param>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration the middleware ran.</param>
    [DiagnosticName(AspNetCoreMiddlewareFinished)]
    public void OnMiddlewareFinished(
        HttpContext httpContext,
        string name,
        Guid instanceId,
        long timestamp,
        long duration
    )
    {
        MiddlewareAnalysisLog log = new()
        {
            Name = name,
            Path = httpContext.Request.Path,
            Instance = instanceId,
            Timestamp = timestamp,
            Duration = duration
        };

        // The status code is read after the component and everything below it have run. It shows
        // the response status at that point, which may already have been set by a later component.
        logger.LogMiddlewareAnalysis(
            log,
            $"MiddlewareFinished: '{name}'; Status: '{httpContext.Response.StatusCode}'; Request Path: '{httpContext.Request.Path}'"
        );
    }
}

/// <summary>Data for a log entry from an <see cref="AnalysisDiagnosticAdapter"/> event.</summary>
public class MiddlewareAnalysisLog
{
    /// <summary>Name of the middleware component.</summary>
    public string? Name { get; set; }

    /// <summary>The request path.</summary>
    public string? Path { get; set; }

    /// <summary>The middleware instance.</summary>
    public Guid Instance { get; set; }

    /// <summary>The timestamp.</summary>
    public long Timestamp { get; set; }

    /// <summary>The duration the middleware ran.</summary>
    public long Duration { get; set; }
}
