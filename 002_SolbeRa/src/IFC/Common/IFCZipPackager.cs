using System.IO.Compression;

namespace SolbeRa.IFC.Common;

/// <summary>
/// Packs an exported IFC file into {stem}.ifcZIP beside it, the archive the AGR submission takes.
/// </summary>
public sealed class IFCZipPackager
{
    /// <returns>The archive's path; an archive already there is replaced.</returns>
    public string Pack(string ifcPath, string stem)
    {
        var zipPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ifcPath))!, stem + ".ifcZIP");
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(ifcPath, Path.GetFileName(ifcPath), CompressionLevel.Optimal);
        return zipPath;
    }
}
