/*
 * Builds the example web host: MVC controllers with OData querying on the "odata" route, problem
 * details, forwarded headers, JWT bearer authentication, an MCP server over HTTP exposing
 * DiagnosticMcpTools, and middleware analysis. After the build, an AnalysisDiagnosticAdapter is
 * subscribed to the DiagnosticListener so it receives middleware analysis events. Pipeline order
 * then matters: forwarded headers, exception handling, authentication, authorization, controllers,
 * MCP.
 */
using System.Diagnostics;
using Jalnovik.DevTools.AspNetCore;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

var builder = WebApplication.CreateBuilder(args);

// SetMaxTop(100) makes a request with $top=101 answer 400, as the OData tests check.
builder.Services.AddControllers().AddOData(options => options
    .Select().Filter().OrderBy().Count().SetMaxTop(100)
    .AddRouteComponents("odata", GetEdmModel()));
builder.Services.AddProblemDetails();
builder.Services.Configure<ForwardedHeadersOptions>(options => options.ForwardedHeaders = ForwardedHeaders.All);
builder.Services.AddAuthentication().AddJwtBearer();
builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMcpServer().WithHttpTransport().WithTools<DiagnosticMcpTools>();
builder.Services.AddMiddlewareAnalysis();

var app = builder.Build();

app.Services.GetRequiredService<DiagnosticListener>()
    .SubscribeWithAdapter(ActivatorUtilities.CreateInstance<AnalysisDiagnosticAdapter>(app.Services));

app.UseForwardedHeaders();
// Only the outer exception type is tested, so an AggregateException wrapping an
// HttpRequestException still answers 500.
app.UseExceptionHandler(new ExceptionHandlerOptions
{
    StatusCodeSelector = exception => exception is HttpRequestException ? StatusCodes.Status502BadGateway : StatusCodes.Status500InternalServerError
});
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapMcp("/mcp");

app.Run();

static IEdmModel GetEdmModel()
{
    var builder = new ODataConventionModelBuilder();
    var items = builder.EntitySet<DiagnosticItem>("diagnostic-items");
    items.EntityType.Action("SetPriority").Parameter<int>("priority");
    items.EntityType.Collection.Action("ResetData");
    items.EntityType.Collection.Function("GetItemsByPriority")
        .ReturnsCollectionFromEntitySet<DiagnosticItem>("diagnostic-items")
        .Parameter<int>("priority");
    return builder.GetEdmModel();
}
