using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Jalnovik.DevTools.AspNetCore
{
    /// <summary>
    /// Response model for <see cref="DiagnosticMcpTools.GetForwardedHeadersInfo"/>, serialized to the
    /// tool's JSON output. Pairs the values Forwarded Headers middleware committed to the HTTP context
    /// with the raw headers it was derived from, so an agent can see what a reverse proxy did directly.
    /// </summary>
    /// <remarks>
    /// Kept out of code coverage because the type only carries data.
    /// </remarks>
    [ExcludeFromCodeCoverage]
    public sealed record ForwardedHeadersInfoResponse
    {
        /// <summary>The connection as the middleware processed it.</summary>
        public ProcessedConnectionInfo ProcessedConnection
        {
            get;
            init;
        }

        /// <summary>The request as the middleware processed it.</summary>
        public ProcessedRequestInfo ProcessedRequest
        {
            get;
            init;
        }

        /// <summary>
        /// The raw <c>X-Forwarded-*</c> and <c>X-Original-*</c> request header values, before or without
        /// any middleware processing beyond header parsing.
        /// </summary>
        /// <remarks>
        /// Init only stops the dictionary from being replaced, not from being changed. Record
        /// equality and with-copies share the same dictionary instance.
        /// </remarks>
        public IDictionary<string, string> RawForwardedHeaders
        {
            get;
            init;
        }

        /// <summary>URL pieces derived from the processed scheme, host, path base, and path.</summary>
        public UrlInformation UrlInfo
        {
            get;
            init;
        }

        /// <summary>A summary of what the middleware did with the forwarded headers.</summary>
        public ForwardedHeadersDiagnostic Diagnostic
        {
            get;
            init;
        }

        /// <summary>
        /// Nothing here is required, so any property not set by an initializer keeps its default:
        /// null for strings and the dictionary, false for flags.
        /// </summary>
        public ForwardedHeadersInfoResponse() { }

        /// <summary>The connection as the middleware processed it.</summary>
        /// <remarks>
        /// This is a class, not a record, so the outer record compares this member by reference,
        /// and its ToString shows only the type name, not these fields.
        /// </remarks>
        public sealed class ProcessedConnectionInfo
        {
            /// <summary>Current request remote IP; replaced with the original client IP when <c>X-Forwarded-For</c> is allowed.</summary>
            public string RemoteIpAddress
            {
                get;
                init;
            }
            /// <summary>Current request remote port.</summary>
            /// <remarks>
            /// Ports not set stay 0.
            /// </remarks>
            public int RemotePort
            {
                get;
                init;
            }
            /// <summary>Current request local IP.</summary>
            public string LocalIpAddress
            {
                get;
                init;
            }
            /// <summary>Current request local port.</summary>
            public int LocalPort
            {
                get;
                init;
            }
            public ProcessedConnectionInfo() { }
        }

        /// <summary>The request as the middleware processed it.</summary>
        public sealed record ProcessedRequestInfo
        {
            /// <summary>Current request scheme; replaced with the original scheme when <c>X-Forwarded-Proto</c> is allowed.</summary>
            public string Scheme
            {
                get;
                init;
            }

            /// <summary>Current request host; replaced with the original host when <c>X-Forwarded-Host</c> is allowed.</summary>
            public string Host
            {
                get;
                init;
            }

            /// <summary>Current request path base; replaced when <c>X-Forwarded-Prefix</c> is allowed.</summary>
            public string PathBase
            {
                get;
                init;
            }

            /// <summary>Current request protocol, unchanged by the middleware.</summary>
            public string Protocol
            {
                get;
                init;
            }

            /// <summary>Whether the current request is served over TLS.</summary>
            public bool IsHttps
            {
                get;
                init;
            }

            public ProcessedRequestInfo() { }
        }

        /// <summary>URL pieces derived from the processed scheme, host, path base, and path.</summary>
        public sealed record UrlInformation
        {
            /// <summary>Current URL, ending at the request path (no query string).</summary>
            public string DisplayUrl
            {
                get;
                init;
            }

            /// <summary>Base URL of the current request, path base included.</summary>
            public string BaseAddress
            {
                get;
                init;
            }

            /// <summary>Current request path (no query string), i.e. the processed <c>Path</c> value.</summary>
            public string FullPath
            {
                get;
                init;
            }

            public UrlInformation() { }
        }

        /// <summary>A summary of what the middleware did with the forwarded headers.</summary>
        public sealed record ForwardedHeadersDiagnostic
        {
            /// <summary>Whether a reverse proxy sent any recognized <c>X-Forwarded-*</c> or <c>X-Original-*</c> header.</summary>
            public bool HasForwardedHeaders
            {
                get;
                init;
            }

            /// <summary>
            /// Whether the processed remote IP differs from the raw <c>X-Forwarded-For</c> value, i.e.
            /// the middleware replaced it with a trusted proxy's forwarded client IP.
            /// </summary>
            public bool TrustedProxyDetected
            {
                get;
                init;
            }

            /// <summary>Whether <c>X-Forwarded-Proto</c> was present and so populated the processed scheme.</summary>
            public bool SchemeWasForwarded
            {
                get;
                init;
            }

            /// <summary>Whether <c>X-Forwarded-Host</c> was present and so populated the processed host.</summary>
            public bool HostWasForwarded
            {
                get;
                init;
            }

            /// <summary>Whether <c>X-Forwarded-Prefix</c> was present and so populated the processed path base.</summary>
            public bool PathBaseWasForwarded
            {
                get;
                init;
            }

            public ForwardedHeadersDiagnostic() { }
        }
    }
}
