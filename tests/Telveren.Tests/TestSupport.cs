/*
 * Shared helpers for the tests: a per-test temporary folder, a way to stage a payload folder with
 * its SHA-256 manifest, and a runner that starts a built program under dotnet with chosen
 * arguments and environment. Parallel execution is off for the whole assembly, so tests that set
 * process-wide environment variables never overlap.
 */
using System.Diagnostics;
using System.Security.Cryptography;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telveren.Tests;

/// <summary>A folder under the temp path, removed with the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telveren-" + Guid.NewGuid().ToString("N"));

    public string Sub(params string[] parts)
    {
        // Combine takes the root followed by the parts, so Sub("Addins", "2026") creates and
        // returns the temp folder's Addins/2026, parents included.
        string dir = System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Dispose()
    {
        // Failures to delete are swallowed, so cleanup never fails a test.
        try { Directory.Delete(Path, true); } catch { }
    }
}

internal static class Payloads
{
    /// <summary>Writes the files into dir and a manifest.sha256 that attests each of them.</summary>
    public static void Stage(string dir, params (string RelativePath, byte[] Content)[] files)
    {
        Directory.CreateDirectory(dir);
        var lines = new List<string>();
        foreach (var (relative, content) in files)
        {
            string full = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, content);
            // Each manifest line is the lowercase hex SHA-256 of the content, a space, and the
            // relative path as given, so a file in a subfolder keeps its forward slash.
            lines.Add(Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() + " " + relative);
        }
        File.WriteAllLines(Path.Combine(dir, "manifest.sha256"), lines);
    }

    /// <summary>Runs a program of the build with dotnet, feeding stdin; returns exit code and output.</summary>
    public static (int ExitCode, string Output) Run(string dll, string stdin, IDictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start);
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        // Stdin is closed first, so a program reading input to its end can finish. Stderr is read
        // asynchronously while stdout is read to the end, so a child filling either pipe cannot
        // stall the other read.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // A program still running after two minutes fails the test; stderr is appended after
        // stdout so assertions see both.
        Assert.True(process.WaitForExit(120_000), "program did not end");
        return (process.ExitCode, output + error.Result);
    }
}
