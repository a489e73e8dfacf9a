using System.Text.Json.Serialization;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// Source-generated JSON metadata for the payloads that <see cref="DiagnosticMcpTools"/> serializes.
/// </summary>
[JsonSerializable(typeof(AppInfoResponse))]
[JsonSerializable(typeof(ForwardedHeadersInfoResponse))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class DiagnosticJsonContext : JsonSerializerContext;
