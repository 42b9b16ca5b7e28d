/*
 * Decides whether the loader's resolver may hand out a requested assembly and returns a Decision
 * whose short reason code the caller logs on refusal. MayServe filters by name and requester; the
 * caller then applies MayServeVersion or MayServeExactVersion depending on whether the requester's
 * location was known.
 */
using System;
using System.IO;

namespace Telveren.Revit.Loader
{
    // Две руки:
    // 1) requester ИЗВЕСТЕН → только из нашей верхней папки;
    // 2) requester НЕИЗВЕСТЕН → разрешить только точный AssemblyVersion.
    // Любая попавшая под префикс платформенная сборка никогда не выдаётся, даже при совпавшей версии.
    internal static class AssemblyBindPolicy
    {
        /// <summary>
        /// Matched as case-insensitive prefixes, so 'Autodesk.' covers every Autodesk.* name and
        /// 'RevitAPI' also covers RevitAPIUI.
        /// </summary>
        internal static readonly string[] NeverServePrefixes = new[] {
            "RevitAPI", "RevitAddInUtility", "AdWindows", "UIFramework",
            "UIFrameworkServices", "Autodesk.", "AdskLicensing", "mscorlib",
            "System.Private.", "netstandard", "WindowsBase", "PresentationCore",
            "PresentationFramework", "PresentationFramework." };

        internal readonly struct Decision
        {
            internal Decision(bool serve, string reason) { Serve = serve; Reason = reason; }
            internal bool Serve { get; }
            internal string Reason { get; }
        }

        internal static Decision MayServe(string requestedSimpleName,
                                          string requestingAssemblyLocation,
                                          string payloadDir)
        {
            // Blocked prefixes are checked before the requester, so a matching name is refused
            // even when the requester lives inside the payload folder.
            if (string.IsNullOrWhiteSpace(requestedSimpleName)) return new Decision(false, "no-simple-name");
            if (string.IsNullOrWhiteSpace(payloadDir)) return new Decision(false, "no-payload-dir");
            if (IsNeverServed(requestedSimpleName)) return new Decision(false, "host-surface");
            if (!string.IsNullOrWhiteSpace(requestingAssemblyLocation))
            {
                return IsInside(requestingAssemblyLocation, payloadDir)
                    ? new Decision(true, "ours-by-requester")
                    : new Decision(false, "foreign-requester");
            }
            // An unknown requester is only provisionally allowed here; the caller must still apply
            // MayServeExactVersion.
            return new Decision(true, "ours-by-closure-exact-version");
        }

        // Requester известен: «не старее запрошенного».
        internal static Decision MayServeVersion(Version requested, Version candidate)
        {
            // Unknown versions are served; otherwise equal or newer passes, e.g. candidate 2.0 for
            // requested 1.5 is served and 1.0 for 1.5 is refused.
            if (requested == null || candidate == null) return new Decision(true, "version-unknown");
            return candidate >= requested
                ? new Decision(true, "version-ok")
                : new Decision(false, "version-downgrade");
        }

        // Requester НЕИЗВЕСТЕН: старше ИЛИ НОВЕЕ — оба делают бинд невозможным; серв разрешён
        // только при точном совпадении AssemblyVersion.
        internal static Decision MayServeExactVersion(Version requested, Version candidate)
        {
            if (requested == null || candidate == null) return new Decision(false, "unknown-requester-unknown-version");
            return requested.Equals(candidate)
                ? new Decision(true, "unknown-requester-exact-version")
                : new Decision(false, "unknown-requester-version-mismatch");
        }

        internal static bool IsNeverServed(string simpleName) =>
            Array.Exists(NeverServePrefixes, p => simpleName.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds a trailing separator before the prefix test, so C:\p\v1\x.dll does not count as
        /// inside C:\p\v (the prefix becomes C:\p\v\).
        /// </summary>
        internal static bool IsInside(string path, string directory)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                var fullDir = Path.GetFullPath(directory);
                if (fullDir.Length == 0) return false;
                if (fullDir[fullDir.Length - 1] != Path.DirectorySeparatorChar) fullDir += Path.DirectorySeparatorChar;
                return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
