using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Jalnovik.DevTools.AspNetCore;

[ExcludeFromCodeCoverage]
internal static partial class LoggerExtensions
{
    /// <summary>
    /// Defined once so the template is parsed a single time, not on every call. Its placeholders
    /// bind in order to the string and Guid type arguments.
    /// </summary>
    private static readonly Func<ILogger, string, Guid, IDisposable> OperationLogScope =
        LoggerMessage.DefineScope<string, Guid>("OperationName: {OperationName}, OperationId: {OperationId}");
    
    /// <exclude/>
    public static IDisposable BeginOperationScope(this ILogger logger, string operationName, Guid operationId)
    {
        // Every entry logged while the returned scope is alive carries OperationName and
        // OperationId. The caller must dispose it, typically with using, to end the scope.
        return OperationLogScope(logger, operationName, operationId);
    }

    /// <summary>
    /// Source generated TRACE log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Log exception.</param>
    [LoggerMessage(
        EventId = 10000,
        EventName = "GenericTraceLog",
        Level = LogLevel.Trace,
        Message = "{message}")]
    public static partial void LogTrace(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Source generated DEBUG log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Log exception.</param>
    [LoggerMessage(
        EventId = 20000,
        EventName = "GenericDebugLog",
        Level = LogLevel.Debug,
        Message = "{message}")]
    public static partial void LogDebug(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Source generated INFORMATION log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Log exception.</param>
    [LoggerMessage(
        EventId = 30000,
        EventName = "GenericInformationLog",
        Level = LogLevel.Information,
        Message = "{message}")]
    public static partial void LogInfo(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Source generated WARNING log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="message">Log message.</param>
    /// <param name="exception">Log exception.</param>
    [LoggerMessage(
        EventId = 40000,
        EventName = "GenericWarningLog",
        Level = LogLevel.Warning,
        Message = "{message}")]
    public static partial void LogWarning(this ILogger logger, string message, Exception? exception = null);

    /// <summary>
    /// Source generated ERROR log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="exception">Log exception.</param>
    /// <param name="message">Log message.</param>
    [LoggerMessage(
        EventId = 50000,
        EventName = "GenericErrorLog",
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void LogError(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// Source generated CRITICAL log that can be used for logging a generic message.
    /// </summary>
    /// <param name="logger">Logger instance used for logging.</param>
    /// <param name="exception">Log exception.</param>
    /// <param name="message">Log message.</param>
    [LoggerMessage(
        EventId = 60000,
        EventName = "GenericCriticalLog",
        Level = LogLevel.Critical,
        SkipEnabledCheck = true,
        Message = "{message}")]
    public static partial void LogCritical(this ILogger logger, Exception exception, string message = "");

    /// <summary>
    /// LogProperties with SkipNullProperties = false writes every property of MiddlewareAnalysisLog
    /// as its own field, nulls included. Each record therefore has the same set of fields. The
    /// message defaults to empty so a record can consist of the properties alone.
    /// </summary>
    [LoggerMessage(
        EventId = 10004,
        EventName = "MiddlewareAnalysis",
        Level = LogLevel.Information,
        Message = "{message}")]
    public static partial void LogMiddlewareAnalysis(this ILogger logger,
        [LogProperties(SkipNullProperties = false)] MiddlewareAnalysisLog middleware,
        string message = "",
        Exception? exception = null);
}
