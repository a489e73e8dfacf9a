/*
 * Checks the DiagnosticController endpoints over the shared host's HTTP client: echoing of query,
 * body and headers; forwarded-header and app info; date and time binding; problem details for
 * failures; logging at each level; bearer authorization; and the streaming formats. The
 * SimulateLogging test clears the host's shared log collector before reading it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Jalnovik.DevTools.AspNetCore.Tests;

[Collection(nameof(ExampleHost))]
public sealed class DiagnosticControllerTests(ExampleHost host)
{
    private readonly HttpClient client = host.CreateClient();

    /// <summary>
    /// Sends an empty POST to /Diagnostic/{action} and returns the raw body text.
    /// </summary>
    private async Task<string> Post(string action) =>
        await (await client.PostAsync("/Diagnostic/" + action, null)).Content.ReadAsStringAsync();

    [Fact]
    public async Task Get_echoes_the_query_with_repeated_keys_joined()
    {
        // Repeated keys come back joined by a comma, so a=1&a=2 gives "1,2".
        var query = await client.GetFromJsonAsync<Dictionary<string, string>>("/Diagnostic/Get?a=1&a=2&b=x");
        Assert.Equal(new Dictionary<string, string> { ["a"] = "1,2", ["b"] = "x" }, query);
    }

    [Theory]
    [InlineData("POST", "Post")]
    [InlineData("PUT", "Put")]
    public async Task Post_and_Put_echo_the_body(string method, string action)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), "/Diagnostic/" + action)
        {
            Content = JsonContent.Create(new { name = "x", values = new[] { 1, 2 } })
        };
        // The echoed body must match the sent JSON byte for byte, property order included.
        Assert.Equal("""{"name":"x","values":[1,2]}""", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Delete_answers_204_and_Options_200()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/Diagnostic/Delete")).StatusCode);
        using var options = new HttpRequestMessage(HttpMethod.Options, "/Diagnostic/Options");
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(options)).StatusCode);
    }

    [Fact]
    public async Task GetHeaders_answers_every_request_header()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/Diagnostic/GetHeaders");
        request.Headers.Add("X-Test", "one");
        var headers = await (await client.SendAsync(request)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        Assert.Equal("one", headers!["X-Test"]);
        // The test client's base address is localhost, which sets the Host header.
        Assert.Equal("localhost", headers["Host"]);
    }

    [Fact]
    public async Task GetForwardedHeadersInfo_shows_what_the_middleware_applied()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/Diagnostic/GetForwardedHeadersInfo");
        request.Headers.Add("X-Forwarded-For", "203.0.113.7");
        request.Headers.Add("X-Forwarded-Proto", "https");
        request.Headers.Add("X-Forwarded-Host", "example.org");
        request.Headers.Add("X-Forwarded-Prefix", "/app");
        var info = JsonNode.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync())!;
        Assert.Equal("203.0.113.7", (string?)info["processedConnection"]!["remoteIpAddress"]);
        // The display URL is rebuilt from the forwarded scheme, host and prefix, not from the raw
        // request.
        Assert.Equal("https://example.org/app/Diagnostic/GetForwardedHeadersInfo", (string?)info["urlInfo"]!["displayUrl"]);
        Assert.Equal("/app", (string?)info["processedRequest"]!["pathBase"]);
        // The forwarded headers middleware keeps the replaced host under X-Original-Host, here the
        // test client's localhost.
        Assert.Equal("localhost", (string?)info["rawForwardedHeaders"]!["X-Original-Host"]);
        Assert.True((bool)info["diagnostic"]!["hasForwardedHeaders"]!);
    }

    [Fact]
    public async Task GetAppInfo_answers_runtime_environment_and_request_pieces()
    {
        var info = JsonNode.Parse(await client.GetStringAsync("/Diagnostic/GetAppInfo"))!;
        Assert.Equal("Jalnovik.DevTools.AspNetCore", (string?)info["applicationName"]);
        // WebApplicationFactory runs the app in the Development environment.
        Assert.Equal("Development", (string?)info["environment"]);
        Assert.Equal(Environment.ProcessId, (int)info["processId"]!);
        Assert.Equal("http://localhost/Diagnostic/GetAppInfo", (string?)info["displayUrl"]);
        Assert.Equal("/Diagnostic/GetAppInfo", (string?)info["path"]);
    }

    [Fact]
    public async Task Date_and_time_endpoints_answer_the_value_they_bound()
    {
        // %2B encodes the '+' of the offset; a bare '+' in a query string would be read as a
        // space.
        Assert.Equal("\"2024-05-06T07:08:09+02:00\"", await Post("PostDateTimeOffsetFormat?dateTimeOffset=2024-05-06T07:08:09%2B02:00"));
        Assert.Equal("\"2024-05-06T07:08:09\"", await Post("PostDateTime?dateTime=2024-05-06T07:08:09"));
        Assert.Equal("\"01:02:03\"", await Post("PostTimeSpan?timeSpan=01:02:03"));
    }

    [Fact]
    public async Task LongRunningTask_completes_after_its_delay()
    {
        // A 1 ms delay keeps the test short while still going through the delay.
        Assert.Equal("Operation completed", await Post("LongRunningTaskWithCancellationHandle?delayInMillisecond=1"));
    }

    [Theory]
    [InlineData("ThrowInvalidOperationException", 500)]
    [InlineData("ThrowAggregateExceptionWrappingHttpRequestException", 500)]
    [InlineData("ThrowHttpRequestExceptionTransportFailure", 502)]
    [InlineData("ThrowHttpRequestExceptionUpstream4XX", 502)]
    [InlineData("ThrowHttpRequestExceptionUpstream5XX", 502)]
    public async Task Failures_answer_problem_details_with_the_declared_status(string action, int status)
    {
        var response = await client.PostAsync("/Diagnostic/" + action, null);
        Assert.Equal(status, (int)response.StatusCode);
        // Each failure must come back as problem details whose "status" field equals the HTTP
        // status.
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(status, (int)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["status"]!);
    }

    [Fact]
    public async Task SimulateLogging_writes_an_entry_at_every_level()
    {
        // Clearing first keeps entries from earlier tests out of the level list.
        host.Logs.Clear();
        Assert.Equal("All log type has been logged.", await Post("SimulateLogging"));
        var levels = host.Logs.GetSnapshot()
            .Where(record => record.Category == typeof(DiagnosticController).FullName && record.Message.StartsWith("Simulated"))
            .Select(record => record.Level);
        // The sequence is compared in order, so the controller must log these levels in exactly
        // this order.
        Assert.Equal([LogLevel.Information, LogLevel.Trace, LogLevel.Debug, LogLevel.Warning, LogLevel.Error, LogLevel.Critical], levels);
    }

    [Fact]
    public async Task Private_needs_a_valid_bearer_token_and_Public_does_not()
    {
        Assert.Equal("This is public endpoint", await client.GetStringAsync("/Diagnostic/Public"));
        // Without an Authorization header the private endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Diagnostic/Private")).StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/Diagnostic/Private");
        // The token is signed with the host's random key and carries the issuer and audience the
        // host is set to accept.
        request.Headers.Authorization = new("Bearer", host.CreateToken());
        Assert.Equal("This is private endpoint", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("StreamText?itemCount=2", "text/plain", "\nChunk 2 of 2 at ")]
    [InlineData("StreamSse?eventCount=2", "text/event-stream", "\n\nevent: message\ndata: SSE event 2 at ")]
    [InlineData("StreamNdjson?itemCount=2", "application/x-ndjson", "}\n{\"index\":2,")]
    [InlineData("StreamJsonWithPipeWriter?itemCount=2", "application/json", "},{\"index\":2,")]
    [InlineData("StreamAsyncEnumerable?itemCount=2", "application/json", "},{\"index\":2,")]
    public async Task Streams_answer_each_item_in_their_format(string action, string mediaType, string secondItem)
    {
        // Each action already has a query string, so the delay parameter is added with '&'.
        var response = await client.GetAsync($"/Diagnostic/{action}&delayInMilliseconds=1");
        var body = await response.Content.ReadAsStringAsync();
        Assert.Equal(mediaType, response.Content.Headers.ContentType!.MediaType);
        Assert.Contains(secondItem, body);
        // JSON streams must also form one complete array of exactly two items; the other formats
        // only need the second item's text.
        if (mediaType == "application/json")
        {
            Assert.Equal(2, JsonNode.Parse(body)!.AsArray().Count);
        }
    }
}
