/*
 * Runs the island program in its own dotnet process against copies of its assemblies, and checks
 * for a zero exit, a successful build, a CS0246 refusal, the Roslyn C# assembly marked as its own,
 * and a fixed closing line.
 */
namespace Telveren.Tests;

public class IslandTests
{
    [Fact]
    public void IslandProgramCompilesItsThreeCasesInsideThePrivateContext()
    {
        using var temp = new TempFolder();
        string islandDir = temp.Sub("out");
        foreach (string name in new[] { "JaltaVel", "Microsoft.CodeAnalysis", "Microsoft.CodeAnalysis.CSharp", "System.Collections.Immutable", "System.Reflection.Metadata" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(islandDir, name + ".dll"));

        var (exit, output) = Payloads.Run("JaltaVel.Island.dll", "", new Dictionary<string, string>(), Path.Combine(islandDir, "JaltaVel.dll"));

        Assert.Equal(0, exit);
        Assert.Contains("собрано", output);
        Assert.Contains("отказ: CS0246", output);
        Assert.Matches(@"Microsoft\.CodeAnalysis\.CSharp\s+\S+\s+НАШ", output);
        // Only the trimmed last line is compared, so the verdict must be printed after all other
        // output.
        Assert.Equal("ГРАНИЦА ДЕРЖИТ: строка внутрь, байты наружу, контроль сработал", output.Trim().Split('\n').Last().Trim());
    }
}
