/*
 * Sends requests through the shared ExampleHost and reads its fake log collector for
 * AnalysisDiagnosticAdapter entries. The first test checks that each MiddlewareStarting entry has
 * a MiddlewareFinished entry with the same Instance, and that all of them carry path, instance and
 * timestamp fields. The second test builds a separate host with a throwing startup filter and
 * expects exactly one MiddlewareException entry.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;

namespace Jalnovik.DevTools.AspNetCore.Tests;

[Collection(nameof(ExampleHost))]
public sealed class AnalysisDiagnosticAdapterTests(ExampleHost host)
{
    /// <summary>
    /// Matches on the logger category and a message prefix, so "MiddlewareStarting" selects only
    /// start entries.
    /// </summary>
    private static List<FakeLogRecord> Entries(FakeLogCollector logs, string kind) => logs.GetSnapshot()
        .Where(record => record.Category == typeof(AnalysisDiagnosticAdapter).FullName && record.Message.StartsWith(kind))
        .ToList();

    /// <summary>
    /// Reads structured state under the "middleware." prefix, so "Instance" looks up
    /// "middleware.Instance".
    /// </summary>
    private static string? Field(FakeLogRecord record, string name) => record.GetStructuredStateValue("middleware." + name);

    [Fact]
    public async Task Each_middleware_logs_its_start_and_finish_with_the_analysis_fields()
    {
        // The collector is shared by every class in the collection, so older entries are dropped
        // first.
        host.Logs.Clear();
        (await host.CreateClient().GetAsync("/Diagnostic/Public")).EnsureSuccessStatusCode();

        var started = Entries(host.Logs, "MiddlewareStarting");
        var finished = Entries(host.Logs, "MiddlewareFinished");
        Assert.NotEmpty(started);
        // Both id lists are sorted before comparing, so every start must have a finish no matter
        // in what order they were logged.
        Assert.Equal(started.Select(record => Field(record, "Instance")).Order(), finished.Select(record => Field(record, "Instance")).Order());
        Assert.All(started.Concat(finished), record =>
        {
            Assert.Equal("/Diagnostic/Public", Field(record, "Path"));
            Assert.NotEqual(Guid.Empty, Guid.Parse(Field(record, "Instance")!));
            Assert.True(long.Parse(Field(record, "Timestamp")!) > 0);
        });
        // Only one finished entry needs a positive duration, not each of them.
        Assert.Contains(finished, record => long.Parse(Field(record, "Duration")!) > 0);
    }

    [Fact]
    public async Task A_throwing_middleware_logs_MiddlewareException()
    {
        // WithWebHostBuilder makes a separate host with its own services, which is why the log
        // collector is read from failing.Services below.
        using var failing = host.WithWebHostBuilder(builder =>
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, ThrowingMiddleware>()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.CreateClient().GetAsync("/Diagnostic/Public"));

        var entry = Assert.Single(Entries(failing.Services.GetFakeLogCollector(), "MiddlewareException"));
        Assert.Equal("Thrown by a test middleware", entry.Exception?.Message);
        Assert.NotEqual(Guid.Empty, Guid.Parse(Field(entry, "Instance")!));
    }

    private sealed class ThrowingMiddleware : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Added before next(app), so this middleware sits ahead of the app's exception handler
            // and the exception reaches the test client.
            app.Use((HttpContext _, RequestDelegate _) => throw new InvalidOperationException("Thrown by a test middleware"));
            next(app);
        };
    }
}
