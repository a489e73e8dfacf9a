/*
 * Connects an MCP client to the host's "/mcp" endpoint through the test HttpClient and calls the
 * diagnostic tools, checking their JSON or text answers. It also checks that a throwing tool
 * reaches the client as an error result with a generic message, and that a tool built straight
 * from the services, with no HTTP request, throws McpException.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Jalnovik.DevTools.AspNetCore.Tests;

[Collection(nameof(ExampleHost))]
public sealed class DiagnosticMcpToolsTests(ExampleHost host)
{
    private async Task<McpClient> Connect()
    {
        var http = host.CreateClient();
        // The endpoint is resolved against the test client's base address, and the same HttpClient
        // carries the traffic to the in-memory server.
        return await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new Uri(http.BaseAddress!, "mcp") }, http));
    }

    /// <summary>
    /// Expects exactly one content block, and that it is text; Single throws otherwise.
    /// </summary>
    private static string Text(CallToolResult result) => ((TextContentBlock)result.Content.Single()).Text;

    [Fact]
    public async Task Tools_answer_their_json_or_text_over_http()
    {
        await using var client = await Connect();
        var appInfo = JsonNode.Parse(Text(await client.CallToolAsync(DiagnosticMcpToolNames.AppInfo)))!;
        // The tool reports the HTTP request that carried the call, so the path is the MCP
        // endpoint.
        Assert.Equal("/mcp", (string?)appInfo["Path"]);
        var headers = JsonNode.Parse(Text(await client.CallToolAsync(DiagnosticMcpToolNames.RequestHeaders)))!;
        Assert.Equal("localhost", (string?)headers["Host"]);
        var forwarded = JsonNode.Parse(Text(await client.CallToolAsync(DiagnosticMcpToolNames.ForwardedHeadersInfo)))!;
        Assert.Equal("http", (string?)forwarded["ProcessedRequest"]!["Scheme"]);
        Assert.Equal("All log type has been logged.", Text(await client.CallToolAsync(DiagnosticMcpToolNames.SimulateLogging)));
    }

    [Fact]
    public async Task A_failing_tool_reaches_the_client_as_a_tool_error()
    {
        await using var client = await Connect();
        var result = await client.CallToolAsync(DiagnosticMcpToolNames.ThrowInvalidOperation);
        Assert.True(result.IsError);
        // A real bug's message stays on the server; the client gets the opaque tool error.
        Assert.Equal($"An error occurred invoking '{DiagnosticMcpToolNames.ThrowInvalidOperation}'.", Text(result));
    }

    [Fact]
    public void Outside_an_HTTP_request_a_tool_fails_with_its_message()
    {
        // Created outside any request, so the tool has no HTTP context to read.
        var tools = ActivatorUtilities.CreateInstance<DiagnosticMcpTools>(host.Services);
        var error = Assert.Throws<McpException>(tools.GetAppInfo);
        Assert.StartsWith("DiagnosticMcpTools needs the HTTP request", error.Message);
    }
}
