/*
 * Signals failed compilation, joining all diagnostics into the exception message.
 */
namespace SolbeRa.Rendering;
public sealed class CompilationException(List<string> diagnostics) : Exception("Compilation failed: " + string.Join("; ", diagnostics)){ public List<string> Diagnostics{get;} = diagnostics; }
