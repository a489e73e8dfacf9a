using System.Collections.Generic;
namespace Jalnovik.DevTools.AspNetCore
{
    /// <summary>
    /// Kept out of code coverage because the type only carries data.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed record ForwardedHeadersInfoResponse
    {
        public global::Jalnovik.DevTools.AspNetCore.ForwardedHeadersInfoResponse.ProcessedConnectionInfo ProcessedConnection
        {
            get;
            init;
        }

        public global::Jalnovik.DevTools.AspNetCore.ForwardedHeadersInfoResponse.ProcessedRequestInfo ProcessedRequest
        {
            get;
            init;
        }

        /// <summary>
        /// Init only stops the dictionary from being replaced, not from being changed. Record
        /// equality and with-copies share the same dictionary instance.
        /// </summary>
        public global::System.Collections.Generic.IDictionary<string, string> RawForwardedHeaders
        {
            get;
            init;
        }

        public global::Jalnovik.DevTools.AspNetCore.ForwardedHeadersInfoResponse.UrlInformation UrlInfo
        {
            get;
            init;
        }

        public global::Jalnovik.DevTools.AspNetCore.ForwardedHeadersInfoResponse.ForwardedHeadersDiagnostic Diagnostic
        {
            get;
            init;
        }

        /// <summary>
        /// Nothing here is required, so any property not set by an initializer keeps its default:
        /// null for strings and the dictionary, false for flags.
        /// </summary>
        public ForwardedHeadersInfoResponse() { }

        /// <summary>
        /// This is a class, not a record, so the outer record compares this member by reference,
        /// and its ToString shows only the type name, not these fields.
        /// </summary>
        public sealed class ProcessedConnectionInfo
        {
            public string RemoteIpAddress
            {
                get;
                init;
            }
            /// <summary>
            /// Ports not set stay 0.
            /// </summary>
            public int RemotePort
            {
                get;
                init;
            }
            public string LocalIpAddress
            {
                get;
                init;
            }
            public int LocalPort
            {
                get;
                init;
            }
            public ProcessedConnectionInfo() { }
        }

        public sealed record ProcessedRequestInfo
        {
            public string Scheme
            {
                get;
                init;
            }

            public string Host
            {
                get;
                init;
            }

            public string PathBase
            {
                get;
                init;
            }

            public string Protocol
            {
                get;
                init;
            }

            public bool IsHttps
            {
                get;
                init;
            }

            public ProcessedRequestInfo() { }
        }

        public sealed record UrlInformation
        {
            public string DisplayUrl
            {
                get;
                init;
            }

            public string BaseAddress
            {
                get;
                init;
            }

            public string FullPath
            {
                get;
                init;
            }

            public UrlInformation() { }
        }

        public sealed record ForwardedHeadersDiagnostic
        {
            public bool HasForwardedHeaders
            {
                get;
                init;
            }

            public bool TrustedProxyDetected
            {
                get;
                init;
            }

            public bool SchemeWasForwarded
            {
                get;
                init;
            }

            public bool HostWasForwarded
            {
                get;
                init;
            }

            public bool PathBaseWasForwarded
            {
                get;
                init;
            }

            public ForwardedHeadersDiagnostic() { }
        }
    }
}
