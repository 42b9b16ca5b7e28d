using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace SolbeRa.Execution
{
    /// <summary>
    /// The ONLY site in the Revit bridge that touches Microsoft.CodeAnalysis.
    /// Reflection-only: the island assembly loads lazily from beside
    /// SolbeRa.dll, and every failure degrades to "not available" —
    /// never an exception into Revit.
    /// </summary>
    internal static class RoslynIslandLoader
    {
        /// <summary>
        /// The island is looked up by this exact file name in the bridge's own folder; renaming the
        /// deployed dll makes Resolve report it as absent.
        /// </summary>
        private const string IslandFile = "JaltaVel.dll";
        private const string IslandType = "JaltaVel.RoslynIsland";

        // Dependency closure loaded from the island's own folder, never through
        // the default load context's name-based fallback.
        private static readonly string[] Closure =
        {
            "System.Collections.Immutable", // island-private BCL dll
            "System.Reflection.Metadata",
        };

        /// <summary>
        /// Gate serializes the one-time load so concurrent first callers cannot build two load
        /// contexts.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _tried;
        private static MethodInfo _compile;
        private static MethodInfo _version;
        /// <summary>
        /// _why stays at this text until Resolve runs; State() shows it when nothing has asked for
        /// the island yet.
        /// </summary>
        private static string _why = "остров ещё не спрашивали";

        internal static bool Available { get; private set; }

        /// <summary>One-line status for the build log.</summary>
        internal static string State()
        {
            try
            {
                // IslandVersion swallows its own faults, so this catch only covers string
                // building.
                return Available ? "остров активен, " + IslandVersion() : "остров НЕ активен — " + _why;
            }
            catch (Exception e)
            {
                return "остров: состояние неизвестно (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Pays the island's cold start early: one trivial compile against the
        /// core runtime references so the FIRST real compile runs warm.
        /// Failures are only logged.
        /// </summary>
        internal static void Warm()
        {
            try
            {
                // Resolve runs before the reference scan so a missing island costs nothing beyond
                // the one load attempt.
                if (Resolve() == null) return;
                var refs = new List<string>();
                var tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
                if (tpa != null)
                {
                    // TRUSTED_PLATFORM_ASSEMBLIES is one path-separator-joined string; only
                    // System.Runtime and System.Private.CoreLib are kept, enough for the trivial
                    // warm-up class.
                    foreach (var p in tpa.Split(Path.PathSeparator))
                    {
                        var name = Path.GetFileNameWithoutExtension(p);
                        if (name.Equals("System.Runtime", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("System.Private.CoreLib", StringComparison.OrdinalIgnoreCase))
                            refs.Add(p);
                    }
                }
                TryCompile("public class TelverenWarm { public static int F() { return 1; } }",
                    refs, out _, out _);
                Log("island warmed");
            }
            catch (Exception e) { Log("island warm-up skipped: " + e.Message); }
        }

        /// <summary>
        /// Asks the island to compile one transformed script. False means "no
        /// verdict" and the caller falls back to its in-process Roslyn probe.
        /// </summary>
        internal static bool TryCompile(string wrappedCode, IEnumerable<string> referencePaths,
            out byte[] assembly, out List<string> errors)
        {
            // Outs are cleared first so every false return hands the caller nulls, never stale
            // data.
            assembly = null; errors = null;
            var compile = Resolve();
            if (compile == null) return false;
            try
            {
                var refs = new List<string>(referencePaths ?? Array.Empty<string>());
                // The island returns object[] { byte[] assembly, string[] diagnostics }; a missing
                // or shorter array yields a null assembly and no errors, still counted as a
                // verdict.
                var pair = compile.Invoke(null, new object[] { wrappedCode, refs.ToArray() }) as object[];
                assembly = pair != null && pair.Length > 0 ? pair[0] as byte[] : null;
                var lines = pair != null && pair.Length > 1 ? pair[1] as string[] : null;
                errors = new List<string>();
                // Island lines: code|line|col|message
                foreach (var line in lines ?? Array.Empty<string>())
                {
                    // Split caps at 4 parts so a message containing '|' stays whole; e.g.
                    // "CS1002|3|9|; expected" becomes "CS1002: ; expected (line 3, col 9)".
                    var parts = (line ?? "").Split(new[] { '|' }, 4);
                    errors.Add(parts.Length == 4
                        ? $"{parts[0]}: {parts[3]} (line {parts[1]}, col {parts[2]})"
                        : line ?? "unknown");
                }
                return true;
            }
            catch (Exception e)
            {
                // The island crashed (torn closure, unexpected type): DEGRADE, never
                // poison the op — Available=false hands this edit to the in-process probe.
                errors = null; assembly = null;
                // Available drops to false, but _compile stays set and _tried stays true, so later
                // calls still reach the island; only State() reflects the failure.
                Available = false;
                _why = "вызов острова упал: " + e.GetType().Name + ": " + e.Message;
                Log("island call failed, falling back to in-process Roslyn: " + e.Message);
                return false;
            }
        }

        private static MethodInfo Resolve()
        {
            lock (Gate)
            {
                // Once tried, the cached result is returned, null included; there is no retry
                // within the process.
                if (_tried) return _compile;
                _tried = true; // success or failure, the load is attempted once per Revit session
                try
                {
                    var dir = Path.GetDirectoryName(typeof(RoslynIslandLoader).Assembly.Location);
                    if (string.IsNullOrEmpty(dir)) { _why = "не удалось определить папку моста"; return null; }
                    var path = Path.Combine(dir, IslandFile);
                    if (!File.Exists(path))
                    {
                        _why = "файла JaltaVel.dll нет рядом с мостом (" + dir + ")";
                        Log("island not present beside the bridge — using in-process Roslyn");
                        return null;
                    }
                    var ctx = new IslandContext(path);
                    // The island itself is loaded through its own context so its references route
                    // through IslandContext.Load rather than the default context.
                    var asm = ctx.LoadFromAssemblyPath(path);
                    var islandType = asm.GetType(IslandType, false);
                    if (islandType == null) { _why = "в сборке острова нет типа " + IslandType; Log("island assembly has no " + IslandType); return null; }
                    _compile = islandType.GetMethod("Compile", BindingFlags.Public | BindingFlags.Static);
                    _version = islandType.GetMethod("LoadedVersion", BindingFlags.Public | BindingFlags.Static);
                    // LoadedVersion is optional; only a missing Compile marks the island
                    // unavailable.
                    Available = _compile != null;
                    if (!Available) _why = "у типа острова нет метода Compile";
                    Log(Available ? "island loaded: " + IslandVersion() : "island has no Compile method");
                    return _compile;
                }
                catch (Exception e)
                {
                    _why = "загрузка острова упала: " + e.GetType().Name + ": " + e.Message;
                    Log("island load failed, using in-process Roslyn: " + e.Message);
                    return null;
                }
            }
        }

        internal static string IslandVersion()
        {
            // Returns "island not loaded" when LoadedVersion was not found or returned a
            // non-string.
            try { return _version?.Invoke(null, null) as string ?? "island not loaded"; }
            catch (Exception e) { return "island version unknown: " + e.Message; }
        }

        private static void Log(string message)
        {
            // Console output only.
            try { Console.WriteLine("[TELVEREN] RoslynIsland: " + message); } catch { /* journal is best-effort on every Revit build */ }
        }

        /// <summary>
        /// Island-private dependency loading: the island's references resolve
        /// against the SAME directory holding the island, NEVER Revit's own
        /// Microsoft.CodeAnalysis.
        /// </summary>
        private sealed class IslandContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;
            private readonly string _dir;

            /// <summary>
            /// Non-collectible: the island stays loaded for the rest of the process.
            /// </summary>
            internal IslandContext(string islandPath) : base("TelverenRoslynIsland", isCollectible: false)
            {
                _resolver = new AssemblyDependencyResolver(islandPath);
                _dir = Path.GetDirectoryName(islandPath);
            }

            protected override Assembly Load(AssemblyName name)
            {
                // Closure members load path-anchored from the island folder first,
                // THEN through the island's deps manifest.
                if (Array.IndexOf(Closure, name.Name) >= 0 && !string.IsNullOrEmpty(_dir))
                {
                    // Closure names are probed as <name>.dll directly in the island folder before
                    // the deps manifest is consulted.
                    var anchored = Path.Combine(_dir, name.Name + ".dll");
                    if (File.Exists(anchored)) return LoadFromAssemblyPath(anchored);
                }
                var p = _resolver.ResolveAssemblyToPath(name);
                // Returning null lets the runtime fall back to the default context for anything
                // the island folder does not provide.
                return p != null ? LoadFromAssemblyPath(p) : null; // null → default context
            }
        }
    }
}
