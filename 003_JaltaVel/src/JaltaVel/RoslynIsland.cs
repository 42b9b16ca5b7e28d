using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace JaltaVel
{
    /// <summary>
    /// Roslyn, заключённый за узкой границей.
    ///
    /// На вход попадает строка и список путей к сборкам. На выход — сырые байты и список
    /// диагностик, обычные массивы. Внутрь не проникает ни один пользовательский
    /// тип, изнутри не выходит ни один компиляторский.
    /// </summary>
    public static class RoslynIsland
    {
        /// <summary>
        /// Always returns a two-element array, bytes or null plus error lines. Any exception is
        /// turned into a TELVEREN000 line instead of being thrown.
        /// </summary>
        public static object[] Compile(string code, string[] referencePaths)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(code))
                    return Fail("TELVEREN001|0|0|empty code");

                var refs = new List<MetadataReference>();
                // Duplicate paths are skipped without regard to case, so the same file is never
                // referenced twice.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in referencePaths ?? Array.Empty<string>())
                {
                    if (string.IsNullOrEmpty(p) || !seen.Add(p)) continue;
                    // A path that is missing or unreadable is dropped silently. Only an empty
                    // result set fails the call.
                    try { if (File.Exists(p)) refs.Add(MetadataReference.CreateFromFile(p)); }
                    catch { /* битый путь не должен валить всю сборку */ }
                }
                if (refs.Count == 0)
                    return Fail("TELVEREN002|0|0|no usable references were supplied");

                var tree = CSharpSyntaxTree.ParseText(code);
                var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                    .WithOptimizationLevel(OptimizationLevel.Release);

                // A fresh GUID name on every call keeps the emitted assemblies from sharing an
                // identity.
                var compilation = CSharpCompilation.Create(
                    "TelverenUserCode_" + Guid.NewGuid().ToString("N"),
                    new[] { tree },
                    refs,
                    options);

                using (var ms = new MemoryStream())
                {
                    var emit = compilation.Emit(ms);
                    if (!emit.Success)
                    {
                        var errs = emit.Diagnostics
                            .Where(d => d.Severity == DiagnosticSeverity.Error)
                            .Select(Format)
                            .ToArray();
                        // Warnings are dropped. The fallback line keeps the error list from ever
                        // being empty on failure.
                        return new object[] { null!, errs.Length > 0 ? errs : new[] { "TELVEREN003|0|0|compilation failed without diagnostics" } };
                    }
                    // Наружу уходит обычный массив байт.
                    return new object[] { ms.ToArray(), Array.Empty<string>() };
                }
            }
            catch (Exception ex)
            {
                return Fail("TELVEREN000|0|0|" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Какой Roslyn фактически доехал. Для проверки границы.</summary>
        public static string LoadedVersion()
        {
            try
            {
                var a = typeof(CSharpCompilation).Assembly;
                return a.GetName().Name + " " + a.GetName().Version + " (" + (a.Location ?? "no location") + ")";
            }
            catch (Exception ex) { return "unknown: " + ex.Message; }
        }

        private static object[] Fail(string diagnostic)
            => new object[] { null!, new[] { diagnostic } };

        private static string Format(Diagnostic d)
        {
            var lineSpan = d.Location.GetLineSpan();
            // Output is "id|line|column|message" with one-based positions, so position (0,0)
            // prints as 1|1.
            return string.Join("|", d.Id,
                (lineSpan.StartLinePosition.Line + 1).ToString(),
                (lineSpan.StartLinePosition.Character + 1).ToString(),
                d.GetMessage());
        }
    }
}
