/*
 * Holds the fixed string names of the diagnostic tools as compile-time constants, so every caller
 * uses one exact spelling for each name.
 */
namespace Jalnovik.DevTools.AspNetCore;

public static class DiagnosticMcpToolNames
{
    public const string AppInfo = "diagnostic_app_info";
    public const string RequestHeaders = "diagnostic_request_headers";
    public const string ForwardedHeadersInfo = "diagnostic_forwarded_headers_info";
    public const string SimulateLogging = "diagnostic_simulate_logging";
    public const string ThrowInvalidOperation = "diagnostic_throw_invalid_operation";
}
