/*
 * Loads a compiler wrapper assembly into a separate load context and drives it only through
 * reflection, passing strings and arrays in both directions. Main builds the context from the
 * first argument, prints the loaded compiler version, then compiles three sample sources against
 * the host's platform assemblies and counts each result that differs from what was expected.
 * Afterwards it lists where the context's assemblies and every loaded copy of the two pinned
 * dependencies came from. The exit code is the mismatch count.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

internal class IslandContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _dir;
    public IslandContext(string path) : base("TelverenRoslynIsland", isCollectible: false)
    {
        _resolver = new AssemblyDependencyResolver(path);
        _dir = Path.GetDirectoryName(path)!;
    }
    private static readonly string[] Closure = { "System.Collections.Immutable", "System.Reflection.Metadata" };
    /// <summary>
    /// A name in Closure is taken from the file beside the main assembly when that file exists.
    /// Otherwise the resolver maps the name through the assembly's dependency manifest, and a null
    /// result lets the runtime fall back to the default context.
    /// </summary>
    protected override Assembly? Load(AssemblyName name)
    {
        if (Array.IndexOf(Closure, name.Name) >= 0)
        {
            // PINNED VERSIONS: not just "from island" but exactly the copy shipped
            // beside the compiler, taken before the resolver's pick.
            var pinned = Path.Combine(_dir, name.Name + ".dll");
            if (File.Exists(pinned)) return LoadFromAssemblyPath(pinned);
        }
        var p = _resolver.ResolveAssemblyToPath(name);
        return p != null ? LoadFromAssemblyPath(p) : null;
    }
}

internal class Program
{
    private static int Main(string[] args)
    {
        // With no argument, this throws before anything is loaded.
        var dll = args[0];
        var ctx = new IslandContext(dll);
        var asm = ctx.LoadFromAssemblyPath(dll);
        var islandType = asm.GetType("JaltaVel.RoslynIsland")!;
        var compile = islandType.GetMethod("Compile")!;
        var version = islandType.GetMethod("LoadedVersion")!;

        Console.WriteLine("Roslyn внутри острова: " + version.Invoke(null, null));

        // The runtime's trusted platform list is one path-separated string, and its .dll entries
        // become the references for Compile.
        var tpa = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator).Where(x => x.EndsWith(".dll")).ToArray();

        (string name, string src, bool want)[] cases =
        {
            ("рабочий код", "public class C { public static int F() { return 2 + 2; } }", true),
            ("битый синтаксис", "public class C { public static int F() { return ; } }", false),
            ("несуществующий тип", "public class C { НетТакого x; }", false),
        };

        int fail = 0;
        foreach (var (name, src, want) in cases)
        {
            var r = (object[])compile.Invoke(null, new object[] { src, tpa })!;
            // Slot 0 holds the bytes or null, and slot 1 holds lines of the form
            // id|line|column|message.
            var bytes = (byte[]?)r[0];
            var diag = (string[])r[1];
            // Only non-empty bytes count as success, and the diagnostics are not checked.
            var ok = bytes is { Length: > 0 };
            Console.WriteLine($"  {name,-20} {(ok ? $"собрано {bytes!.Length} байт" : "отказ: " + (diag.FirstOrDefault() ?? "?"))}");
            if (ok != want) { fail++; Console.WriteLine("     !! ОЖИДАЛОСЬ ИНОЕ"); }
        }

        Console.WriteLine();
        Console.WriteLine("ОТКУДА ВЗЯЛИСЬ СБОРКИ В КОНТЕКСТЕ ОСТРОВА:");
        foreach (var x in ctx.Assemblies.OrderBy(z => z.GetName().Name))
        {
            var n = x.GetName();
            var src = string.IsNullOrEmpty(x.Location) ? "?"
                      : x.Location.Contains("/out/") ? "НАШ" : "ОБЩИЙ ФРЕЙМВОРК";
            Console.WriteLine($"   {n.Name,-42} {n.Version,-12} {src}");
        }

        Console.WriteLine();
        Console.WriteLine("ЗАВИСИМОСТИ ROSLYN — откуда и какой версии:");
        // This query spans all load contexts, so a duplicate copy loaded in the default context
        // also appears here.
        foreach (var x in AppDomain.CurrentDomain.GetAssemblies()
            .Where(z => z.GetName().Name!.Contains("Immutable") ||
                        z.GetName().Name!.Contains("Reflection.Metadata"))
            .OrderBy(z => z.GetName().Name))
        {
            var n = x.GetName();
            Console.WriteLine($"   {n.Name,-42} {n.Version,-12} {x.Location ?? ""}");
        }

        Console.WriteLine();
        Console.WriteLine(fail == 0
            ? "ГРАНИЦА ДЕРЖИТ: строка внутрь, байты наружу, контроль сработал"
            : "ПРОВАЛ");
        return fail;
    }
}
