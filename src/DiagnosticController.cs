/*
 * Exposes a versionless test API whose actions echo their input, report request and host details,
 * throw chosen exceptions, or write output slowly in pieces, so that clients, proxies and
 * error-handling middleware can be checked against known behaviour. The route template is
 * "{controller}/{action}", so each method name is its own URL segment, such as
 * Diagnostic/GetHeaders. Work on headers, forwarded headers, app info and logging is handed to
 * DiagnosticInfoBuilder, and the controller keeps only the three injected services. The streaming
 * actions call PrepareStreamingHeaders before their first write, then loop on
 * HttpContext.RequestAborted, so a client disconnect ends the loop with an
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jalnovik.DevTools.AspNetCore
{
    // The class-level ProducesResponseType list only describes possible problem responses for API
    // descriptions and produces none of them. DebuggerStepThrough makes the debugger step over
    // these members rather than into them.
    [ApiController]
    [ApiVersionNeutral]
    [Route("[controller]/[action]")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest,    "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized,  "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden,     "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status405MethodNotAllowed, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status408RequestTimeout, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict,      "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status415UnsupportedMediaType, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status424FailedDependency, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway,    "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable, "application/problem+json")]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status504GatewayTimeout, "application/problem+json")]
    [System.Diagnostics.DebuggerStepThrough]
    public class DiagnosticController : ControllerBase
    {
        // Of the three services, only GetAppInfo reads hostEnvironment and appConfiguration, and
        // only SimulateLogging uses logger.
        private readonly IHostEnvironment hostEnvironment;
        private readonly IConfiguration appConfiguration;
        private readonly ILogger<DiagnosticController> logger;

        public DiagnosticController(
            IHostEnvironment hostEnvironment,
            IConfiguration appConfiguration,
            ILogger<DiagnosticController> logger)
        {
            this.hostEnvironment = hostEnvironment;
            this.appConfiguration = appConfiguration;
            this.logger = logger;
        }


        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<Dictionary<string, string>> Get()
        {
            // A key given several times yields its values joined by commas, so ?a=1&a=2 gives
            // "1,2". An empty query yields an empty object. Keys are compared ignoring case, as
            // the query collection already groups them.
            var result = Request.Query
                .ToDictionary(
                    q => q.Key,
                    q => q.Value.ToString(),
                    StringComparer.OrdinalIgnoreCase
                );

            return Ok(result);
        }

        
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<object?> Post(object? requestParameters)
        {
            // The body is bound to the parameter under [ApiController] inference and written back
            // unchanged, which shows how the configured input and output formatters round-trip
            // arbitrary JSON.
            return Ok(requestParameters);
        }
        
        
        
        [HttpPut]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<object?> Put(object? requestParameters)
        {
            // Same echo as Post, reached with the PUT verb so verb routing can be checked on its
            // own.
            return Ok(requestParameters);
        }
        
        
        
        [HttpDelete]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public ActionResult Delete()
        {
            // A 204 carries no body, so clients can check how they handle an empty DELETE
            // response.
            return NoContent();
        }

        
        
        [HttpOptions]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult Options()
        {
            // Returns a bare 200 with no body for the OPTIONS verb.
            return Ok();
        }

        
        
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<Dictionary<string, string>> GetHeaders()
        {
            return Ok(DiagnosticInfoBuilder.Headers(Request));
        }

        
        
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<ForwardedHeadersInfoResponse> GetForwardedHeadersInfo()
        {
            return Ok(DiagnosticInfoBuilder.ForwardedHeadersInfo(HttpContext));
        }

        
        
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<AppInfoResponse> GetAppInfo()
        {
            return Ok(DiagnosticInfoBuilder.AppInfo(HttpContext, hostEnvironment, appConfiguration));
        }

        
        
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<DateTimeOffset> PostDateTimeOffsetFormat(DateTimeOffset dateTimeOffset)
        {
            // As a simple type under [ApiController], the value is bound from the query string as
            // dateTimeOffset, and the echo shows how the parsed offset is serialized back.
            return Ok(dateTimeOffset);
        }


        
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<DateTime> PostDateTime(DateTime dateTime)
        {
            // Echoes the bound value, so a client can see whether the parsed Kind and any offset
            // conversion survive the round trip.
            return Ok(dateTime);
        }

        
        
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<TimeSpan> PostTimeSpan(TimeSpan timeSpan)
        {
            // Echoes the value in the serializer's TimeSpan format, which can differ from the text
            // sent.
            return Ok(timeSpan);
        }


        
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<ActionResult<string>> LongRunningTaskWithCancellationHandle(int delayInMillisecond = 5000)
        {
            try
            {
                // The delay ends early when the client disconnects. A value of -1 waits until the
                // request is aborted, and any other negative value makes Task.Delay throw
                // ArgumentOutOfRangeException.
                await Task.Delay(delayInMillisecond, HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
            {
                // The when filter turns only cancellations raised by this request's own token into
                // a 200. Any other OperationCanceledException propagates. After a real disconnect,
                // this result has no client to reach.
                return Ok("Operation aborted or timeout");
            }

            return Ok("Operation completed");
        }

        
        
        [HttpPost]
        public IActionResult ThrowInvalidOperationException()
        {
            // Nothing catches this, so the application's exception handling decides what the
            // client receives.
            throw new InvalidOperationException("This invalid operation exception has been threw from application");
        }

        
        
        [HttpPost]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway, "application/problem+json")]
        public IActionResult ThrowHttpRequestExceptionTransportFailure()
        {
            // No status code is set here, so StatusCode is null. A handler can use that to tell a
            // transport failure apart from an upstream reply.
            throw new HttpRequestException("Simulated transport failure: connection refused by third-party service.");
        }


        [HttpPost]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway, "application/problem+json")]
        public IActionResult ThrowHttpRequestExceptionUpstream4XX()
        {
            // StatusCode is set to 400 to stand for an upstream rejection. The 502 attribute
            // documents the response this controller expects for it.
            throw new HttpRequestException(
                "Simulated upstream 400: third-party rejected the request.",
                inner: null,
                statusCode: System.Net.HttpStatusCode.BadRequest);
        }


        [HttpPost]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway, "application/problem+json")]
        public IActionResult ThrowHttpRequestExceptionUpstream5XX()
        {
            // Same shape as the 4XX case, with StatusCode 503 so that a handler can tell it apart
            // from upstream client errors.
            throw new HttpRequestException(
                "Simulated upstream 503: third-party service is unavailable.",
                inner: null,
                statusCode: System.Net.HttpStatusCode.ServiceUnavailable);
        }


        [HttpPost]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError, "application/problem+json")]
        public IActionResult ThrowAggregateExceptionWrappingHttpRequestException()
        {
            var inner = new HttpRequestException(
                "Simulated transport failure inside a parallel task.",
                inner: null,
                statusCode: System.Net.HttpStatusCode.ServiceUnavailable);

            // The HttpRequestException sits as the only entry of InnerExceptions. A handler that
            // looks only at the outer type sees an AggregateException, which is why 500 is
            // declared here instead of 502.
            throw new AggregateException(
                "One or more parallel tasks failed while calling a third-party service.",
                inner);
        }


        [HttpPost]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<string> SimulateLogging()
        {
            // Whatever text DiagnosticInfoBuilder.SimulateLogging returns is sent back as the 200
            // body.
            return Ok(DiagnosticInfoBuilder.SimulateLogging(logger));
        }



        // AllowAnonymous lets this action skip any authorization policy, so it answers even
        // without credentials.
        [AllowAnonymous]
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<string> Public() => Ok("This is public endpoint");
        
        
        

        // Authorize requires an authenticated user. Without one, the authentication scheme's
        // challenge runs and the action never executes.
        [Authorize]
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public ActionResult<string> Private() => Ok("This is private endpoint");



        /// <summary>
        /// Shared response-header settings for the streaming test endpoints.
        /// Disables caching and proxy buffering so each chunk reaches the client as it is written.
        /// </summary>
        private void PrepareStreamingHeaders(string contentType)
        {
            // These headers must be set before the first body write, because headers are sent once
            // the response starts and cannot be changed after that.
            Response.ContentType = contentType;
            Response.Headers.CacheControl = "no-cache";
            Response.Headers.Pragma = "no-cache";
            Response.Headers.Expires = "0";
            // X-Accel-Buffering set to "no" asks nginx not to buffer this response.
            Response.Headers["X-Accel-Buffering"] = "no";
            Response.Headers["X-Proxy-Buffering"] = "off";
        }


        /// <summary>
        /// Server-streams simple plain-text chunks one at a time.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
        public async Task StreamText(int itemCount = 10, int delayInMilliseconds = 500)
        {
            PrepareStreamingHeaders("text/plain; charset=utf-8");

            // With an itemCount of 0 or less, only headers and an empty body are sent. The delay
            // also runs after the last chunk, so the defaults take about 10 × 500 ms = 5 s.
            for (int i = 1; i <= itemCount; i++)
            {
                // This check stops the loop between iterations. A disconnect during a write, flush
                // or delay throws through the token passed to that call instead.
                HttpContext.RequestAborted.ThrowIfCancellationRequested();

                // The "o" round-trip format gives each line an exact timestamp, so the gaps
                // between chunks can be measured on the client.
                await Response.WriteAsync($"Chunk {i} of {itemCount} at {DateTimeOffset.UtcNow:o}\n", HttpContext.RequestAborted).ConfigureAwait(false);
                // Flushing each chunk pushes it to the client now instead of leaving it in the
                // server's response buffer.
                await Response.Body.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                await Task.Delay(delayInMilliseconds,  HttpContext.RequestAborted).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Server-streams Server-Sent Events ("text/event-stream").
        /// </summary>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
        public async Task StreamSse(int eventCount = 10, int delayInMilliseconds = 500)
        {
            PrepareStreamingHeaders("text/event-stream");

            for (int i = 1; i <= eventCount; i++)
            {
                HttpContext.RequestAborted.ThrowIfCancellationRequested();


                // In Server-Sent Events, a blank line ends each event, which is why the text ends
                // in "\n\n". The event name "message" is the type that an EventSource onmessage
                // handler receives.
                await Response.WriteAsync($"event: message\ndata: SSE event {i} at {DateTimeOffset.UtcNow:o}\n\n", HttpContext.RequestAborted).ConfigureAwait(false);
                await Response.Body.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                await Task.Delay(delayInMilliseconds,  HttpContext.RequestAborted).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Server-streams newline-delimited JSON (NDJSON / JSON Lines, "application/x-ndjson").
        /// Each line is one complete JSON value.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
        public async Task StreamNdjson(int itemCount = 10, int delayInMilliseconds = 500)
        {
            PrepareStreamingHeaders("application/x-ndjson");

            for (int i = 1; i <= itemCount; i++)
            {
                HttpContext.RequestAborted.ThrowIfCancellationRequested();

                var payload = new { index = i, timestamp = DateTimeOffset.UtcNow };
                // This call uses JsonSerializer's default options, not the MVC ones, so property
                // names stay as written, for example {"index":1,"timestamp":"..."}. The trailing
                // newline ends each JSON record.
                await Response.WriteAsync(JsonSerializer.Serialize(payload) + "\n", HttpContext.RequestAborted).ConfigureAwait(false);
                await Response.Body.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                await Task.Delay(delayInMilliseconds,  HttpContext.RequestAborted).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Demonstrates streaming a JSON array via PipeWriter, without serializing the
        /// full response as a single string. Each item is flushed independently so the
        /// downstream client sees them as discrete chunks rather than one large buffered body.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
        public async Task StreamJsonWithPipeWriter(int itemCount = 10, int delayInMilliseconds = 500)
        {
            PrepareStreamingHeaders("application/json; charset=utf-8");

            // Bytes are written straight to the response pipe instead of going through a string
            // writer.
            var writer = Response.BodyWriter;

            // The opening bracket is written first, so with an itemCount of 0 or less the body is
            // "[]".
            await writer.WriteAsync(Encoding.UTF8.GetBytes("["), HttpContext.RequestAborted).ConfigureAwait(false);

            for (int i = 1; i <= itemCount; i++)
            {
                HttpContext.RequestAborted.ThrowIfCancellationRequested();

                var payload = new { index = i, timestamp = DateTimeOffset.UtcNow };
                string json = JsonSerializer.Serialize(payload);

                // A comma goes before every item except the first, which keeps the array valid at
                // any count.
                if (i > 1)
                {
                    await writer.WriteAsync(Encoding.UTF8.GetBytes(","), HttpContext.RequestAborted).ConfigureAwait(false);
                }

                await writer.WriteAsync(Encoding.UTF8.GetBytes(json), HttpContext.RequestAborted).ConfigureAwait(false);
                await writer.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);

                await Task.Delay(delayInMilliseconds,  HttpContext.RequestAborted).ConfigureAwait(false);
            }

            // The closing bracket and the final flush run only after the loop has finished
            // normally.
            await writer.WriteAsync(Encoding.UTF8.GetBytes("]"), HttpContext.RequestAborted).ConfigureAwait(false);
            await writer.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        }


        /// <summary>
        /// Outputs a continuous stream of data using IAsyncEnumerable.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
        public async IAsyncEnumerable<object> StreamAsyncEnumerable(int itemCount = 10, int delayInMilliseconds = 500, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // MVC binds the token to the request's abort signal, and EnumeratorCancellation also
            // joins it with any token given to WithCancellation. The output formatter writes the
            // sequence as one JSON array using MVC's JSON options.
            for (int i = 1; i <= itemCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                yield return new { index = i, timestamp = DateTimeOffset.UtcNow };
                // The delay runs when the formatter asks for the next item, so it sets the pace of
                // the serialized sequence.
                await Task.Delay(delayInMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
