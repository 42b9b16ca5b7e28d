using System.Reflection;

namespace SolbeRa.Rendering;

/// <summary>What the bridge reports about itself with every row it sends.</summary>
internal static class DataExporter
{
    /// <summary>The bridge assembly's informational version, read once.</summary>
    internal static string BridgeVersion { get; } =
        typeof(DataExporter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
}
