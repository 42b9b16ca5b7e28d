using System.Net.Http;

namespace SolbeRa.Diagnostics
{
    internal readonly struct DiagnosticRequestMetadata
    {
        internal DiagnosticRequestMetadata(string kind, string deviceId, string sessionId,
            string bridgeVersion, string revitVersion)
        {
            // Null parts are stored as empty strings, so consumers never see null.
            Kind = kind ?? ""; DeviceId = deviceId ?? ""; SessionId = sessionId ?? "";
            BridgeVersion = bridgeVersion ?? ""; RevitVersion = revitVersion ?? "";
        }
        internal string Kind { get; }
        internal string DeviceId { get; }
        internal string SessionId { get; }
        internal string BridgeVersion { get; }
        internal string RevitVersion { get; }
    }
}
