using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// Response model for <see cref="DiagnosticMcpTools.GetAppInfo"/>, serialized to the tool's JSON output.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record AppInfoResponse
{
    /// <summary>Current application display name, from the executing assembly.</summary>
    public string? ApplicationName { get; init; }

    /// <summary>Current application version.</summary>
    /// <remarks>Unknown if it is not accessible.</remarks>
    public string? Version { get; init; }

    /// <summary>Current hosting environment (e.g. Development, Staging, Production).</summary>
    public string? Environment { get; init; }

    /// <summary>Environment variable value of <c>ASPNETCORE_ENVIRONMENT</c>.</summary>
    public string? ASPNETCORE_ENVIRONMENT { get; init; }

    /// <summary>Name of the machine (host name).</summary>
    public string? MachineName { get; init; }

    /// <summary>User name of the currently logged-in user.</summary>
    public string? UserName { get; init; }

    /// <summary>Operating system version.</summary>
    public string? OSVersion { get; init; }

    /// <summary>Current working directory.</summary>
    public string? CurrentDirectory { get; init; }

    /// <summary>Process id of the running application.</summary>
    public int ProcessId { get; init; }

    /// <summary>Command line string.</summary>
    public string? CommandLine { get; init; }

    /// <summary>Server date and time, ISO 8601 with offset.</summary>
    /// <remarks>Not accurate, and does not indicate the startup time of the application.</remarks>
    public DateTimeOffset ServerTime { get; init; }

    /// <summary>Current URL, ending at the request path (no query string).</summary>
    public string? DisplayUrl { get; init; }

    /// <summary>Base URL of the current request, path base included.</summary>
    public string? BaseAddress { get; init; }

    /// <summary>Current request scheme.</summary>
    public string? Scheme { get; init; }

    /// <summary>Current request host, with port when not the scheme's default port.</summary>
    public string? Host { get; init; }

    /// <summary>Current request path base.</summary>
    public string? PathBase { get; init; }

    /// <summary>Current request path, without query string or fragment.</summary>
    public string? Path { get; init; }

    /// <summary>File path of the executing assembly.</summary>
    public string? ExecutingAssemblyLocation { get; init; }

    /// <summary>The base path without a trailing backslash.</summary>
    public string? IODirectoryName { get; init; }

    /// <summary>Gets or sets the process's current working directory.</summary>
    public string? IOCurrentDirectory { get; init; }

    /// <summary>Base directory that the assembly resolver uses to probe for assemblies.</summary>
    public string? AppDomainBaseDirectory { get; init; }
}
