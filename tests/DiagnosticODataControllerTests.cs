/*
 * Exercises the OData "diagnostic-items" set over HTTP: query options, read, create, replace,
 * patch, delete, and the SetPriority, ResetData and GetItemsByPriority operations. Before each
 * test, InitializeAsync posts ResetData so the test starts from the ten seed items. The list lives
 * in the single shared host, so the tests also depend on the collection running them one after
 * another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalnovik.DevTools.AspNetCore.Tests;

/// <summary>Each test starts from the ten seed items.</summary>
[Collection(nameof(ExampleHost))]
public sealed class DiagnosticODataControllerTests(ExampleHost host) : IAsyncLifetime
{
    private const string Items = "/odata/diagnostic-items";
    /// <summary>
    /// The URL of the seed item named "Item 3", as the read test checks.
    /// </summary>
    private const string Item3 = Items + "/019ce0e6-db80-7af4-add1-000000000003";
    private readonly HttpClient client = host.CreateClient();

    /// <summary>
    /// xUnit calls this before each test, putting back the ten seed items that other tests changed.
    /// </summary>
    public async Task InitializeAsync() => (await client.PostAsync(Items + "/ResetData", null)).EnsureSuccessStatusCode();

    public Task DisposeAsync() => Task.CompletedTask;

    private async Task<JsonNode> GetJson(string url) => JsonNode.Parse(await client.GetStringAsync(url))!;

    /// <summary>
    /// Returns the "Name" of each entry in the page's "value" array, in order.
    /// </summary>
    private static IEnumerable<string?> Names(JsonNode page) => page["value"]!.AsArray().Select(item => (string?)item!["Name"]);

    [Fact]
    public async Task Query_filters_orders_selects_pages_and_counts()
    {
        // Priority 2 holds Items 2, 5 and 8; sorted by name descending that is 8, 5, 2; $skip=1
        // and $top=2 leave Item 5 and Item 2, while the count of 3 ignores paging.
        var page = await GetJson(Items + "?$filter=Priority eq 2&$orderby=Name desc&$select=Id,Name&$top=2&$skip=1&$count=true");
        Assert.Equal(3, (int)page["@odata.count"]!);
        Assert.Equal(["Item 5", "Item 2"], Names(page));
        // $select left out Priority, so the property is absent from the item.
        Assert.Null(page["value"]![0]!["Priority"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Items + "?$top=101")).StatusCode);

        // Eleven extra items make 21 in all, so the unpaged read answers 20 with a next link.
        for (var i = 0; i < 11; i++)
        {
            (await client.PostAsJsonAsync(Items, new { Name = "Extra" })).EnsureSuccessStatusCode();
        }
        var first = await GetJson(Items);
        Assert.Equal(20, first["value"]!.AsArray().Count);
        Assert.NotNull(first["@odata.nextLink"]);
    }

    [Fact]
    public async Task Read_one_answers_the_item()
    {
        Assert.Equal("Item 3", (string?)(await GetJson(Item3))["Name"]);
    }

    [Fact]
    public async Task Create_answers_201_with_a_server_made_id_and_time()
    {
        var sentId = Guid.NewGuid().ToString("D");
        var response = await client.PostAsJsonAsync(Items, new { Id = sentId, Name = "New", CreatedAt = "2000-01-01T00:00:00Z" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var item = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        // The server ignores the sent Id and makes its own, and it also sets CreatedAt itself
        // rather than keeping the year 2000 value.
        Assert.NotEqual(sentId, (string?)item["Id"]);
        Assert.Equal("New", (string?)(await GetJson($"{Items}/{item["Id"]}"))["Name"]);
        Assert.True(DateTimeOffset.UtcNow - (DateTimeOffset)item["CreatedAt"]! < TimeSpan.FromMinutes(1));
        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync(Items, new { Name = "Without an id" })).StatusCode);
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("zzzzzzzz-zzzz-zzzz-zzzz-zzzzzzzzzzzz")]
    public async Task Create_refuses_an_id_that_is_no_D_Guid(string id)
    {
        // Both ids fail to parse as a GUID in "D" format, so creation answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(Items, new { Id = id, Name = "Bad" })).StatusCode);
    }

    [Fact]
    public async Task Replace_swaps_the_whole_item()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync(Item3, new { Name = "Replaced" })).StatusCode);
        var item = await GetJson(Item3);
        Assert.Equal("Replaced", (string?)item["Name"]);
        // PUT replaces the whole item, so the unsent Description is empty instead of keeping the
        // seed text.
        Assert.Equal("", (string?)item["Description"]);
    }

    [Fact]
    public async Task Patch_changes_only_the_properties_sent()
    {
        (await client.PatchAsJsonAsync(Item3, new { Name = "Patched" })).EnsureSuccessStatusCode();
        var item = await GetJson(Item3);
        Assert.Equal("Patched", (string?)item["Name"]);
        // PATCH kept the seed Description because only Name was sent.
        Assert.Equal("Third diagnostic item", (string?)item["Description"]);
    }

    [Fact]
    public async Task Delete_removes_the_item()
    {
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(Item3)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Item3)).StatusCode);
    }

    [Fact]
    public async Task ResetData_brings_back_the_ten_seed_items()
    {
        await client.DeleteAsync(Item3);
        await client.PostAsJsonAsync(Items, new { Name = "Extra" });
        var reset = JsonNode.Parse(await (await client.PostAsync(Items + "/ResetData", null)).Content.ReadAsStringAsync())!;
        // After a delete and an add, ResetData reports 10 items and restores Item 1 to Item 10 in
        // order.
        Assert.Equal(10, (int)reset["count"]!);
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"Item {i}"), Names(await GetJson(Items)));
    }

    [Fact]
    public async Task SetPriority_changes_the_stored_item()
    {
        var response = await client.PostAsJsonAsync(Item3 + "/SetPriority", new { priority = 2 });
        Assert.Equal(2, (int)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Priority"]!);
        // The change persists, so a fresh read shows the new priority.
        Assert.Equal(2, (int)(await GetJson(Item3))["Priority"]!);
    }

    [Fact]
    public async Task GetItemsByPriority_answers_the_items_of_that_priority()
    {
        Assert.Equal(["Item 2", "Item 5", "Item 8"], Names(await GetJson(Items + "/GetItemsByPriority(priority=2)")));
    }

    /// <summary>The priority is checked before the id, so an unknown id still gets 400.</summary>
    [Theory]
    [InlineData("POST", "/00000000-0000-0000-0000-000000000000/SetPriority", "{}")]
    [InlineData("POST", "/00000000-0000-0000-0000-000000000000/SetPriority", "{\"priority\":0}")]
    [InlineData("POST", "/00000000-0000-0000-0000-000000000000/SetPriority", "{\"priority\":4}")]
    [InlineData("GET", "/GetItemsByPriority(priority=0)", null)]
    [InlineData("GET", "/GetItemsByPriority(priority=4)", null)]
    public async Task Priorities_missing_or_outside_1_to_3_answer_400(string method, string path, string? body)
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(method, Items + path, body)).StatusCode);
    }

    [Theory]
    [InlineData("GET", "", null)]
    [InlineData("PUT", "", "{\"Name\":\"x\"}")]
    [InlineData("PATCH", "", "{\"Name\":\"x\"}")]
    [InlineData("DELETE", "", null)]
    [InlineData("POST", "/SetPriority", "{\"priority\":2}")]
    public async Task Unknown_ids_answer_404(string method, string suffix, string? body)
    {
        // Guid.Empty matches no stored item; the suffix chooses read, replace, patch, delete or
        // SetPriority, and each answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(method, $"{Items}/{Guid.Empty}{suffix}", body)).StatusCode);
    }

    private async Task<HttpResponseMessage> Send(string method, string url, string? body)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        // A null body sends the request with no content, as in the GET and DELETE cases.
        request.Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json");
        return await client.SendAsync(request);
    }
}
