/*
 * Builds the one HTTP POST that diagnostic senders share: the struct carries per-request identity
 * values, with null turned into empty, and the factory combines URL, JSON body, optional device
 * token and that struct into a request message that the caller then sends and disposes.
 */
using System.Net.Http;

namespace SolbeRa.Diagnostics
{
    internal readonly struct DiagnosticRequestMetadata
    {
        internal DiagnosticRequestMetadata(string kind, string deviceId, string sessionId,
            string bridgeVersion, string revitVersion)
        {
            // Every null becomes an empty string, so the header values added by Create are never
            // null.
            Kind = kind ?? ""; DeviceId = deviceId ?? ""; SessionId = sessionId ?? "";
            BridgeVersion = bridgeVersion ?? ""; RevitVersion = revitVersion ?? "";
        }
        internal string Kind { get; }
        internal string DeviceId { get; }
        internal string SessionId { get; }
        internal string BridgeVersion { get; }
        internal string RevitVersion { get; }
    }

    /// <summary>
    /// The POST that the log shipper and the crash uploader send: the JSON body, the device token
    /// as bearer authorization when one is set, and the metadata as X-Cyretec-* headers.
    /// </summary>
    internal static class DiagnosticRequestFactory
    {
        internal static HttpRequestMessage Create(string url, string body, string deviceToken, DiagnosticRequestMetadata metadata)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body ?? "", System.Text.Encoding.UTF8, "application/json"),
            };
            // The bearer header is set only for a non-empty token; otherwise the request carries
            // no authorization.
            if (!string.IsNullOrEmpty(deviceToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", deviceToken);
            // These adds skip format checks, and their false results are ignored, so a rejected
            // value just leaves that header out instead of throwing.
            request.Headers.TryAddWithoutValidation("X-Cyretec-Kind", metadata.Kind);
            request.Headers.TryAddWithoutValidation("X-Cyretec-Device", metadata.DeviceId);
            request.Headers.TryAddWithoutValidation("X-Cyretec-Session", metadata.SessionId);
            request.Headers.TryAddWithoutValidation("X-Cyretec-Bridge-Version", metadata.BridgeVersion);
            request.Headers.TryAddWithoutValidation("X-Cyretec-Revit-Version", metadata.RevitVersion);
            return request;
        }
    }
}
