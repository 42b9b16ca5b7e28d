/*
 * Reads Revit .addin manifests from a per-version machine folder and user folder and turns each
 * AddIn element into a flat dictionary of fields. StandardRoots yields the two folders, machine
 * first; ReadDirectory loads every *.addin file with XDocument and emits one entry per AddIn
 * descendant. A file that cannot be loaded yields a single placeholder entry marked unreadable.
 * IsOurs flags entries by case-insensitive substring matches on the assembly value, and Val turns
 * missing or blank child text into null.
 */
using System.Xml.Linq;

namespace SolbeRa.Context;

/// <summary>
/// Чтение Revit add-in manifests. Отдельно от Revit API, чтобы разбор
/// был проверяемым без запущенного Revit.
/// </summary>
internal static class AddinManifestReader
{
    /// <summary>
    /// Стандартные корни манифестов: сначала машинный, потом пользовательский.
    /// </summary>
    internal static IEnumerable<(string Scope, string Dir)> StandardRoots(
        string revitVersion)
    {
        // The Revit version string becomes the last path segment, so each version has its own pair
        // of folders.
        yield return ("machine", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "Revit", "Addins", revitVersion));
        yield return ("user", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Addins", revitVersion));
    }

    internal static List<Dictionary<string, object?>> ReadDirectory(
        string scope, string dir)
    {
        var entries = new List<Dictionary<string, object?>>();
        string[] files;
        try
        {
            // A missing folder gives an empty list. Any exception from the check or the listing
            // also gives an empty list, so one bad root does not stop the caller from reading the
            // other.
            if (!Directory.Exists(dir)) return entries;
            files = Directory.GetFiles(dir, "*.addin");
        }
        catch
        {
            return entries;
        }

        foreach (var file in files)
        {
            try
            {
                var doc = XDocument.Load(file);
                foreach (var addIn in doc.Descendants("AddIn"))
                {
                    // The assembly value is read once and used for both the "assembly" field and
                    // the IsOurs flag.
                    var assembly = Val(addIn, "Assembly");
                    // The name falls back to the Text element when Name is absent or blank.
                    entries.Add(new Dictionary<string, object?>
                    {
                        ["scope"] = scope,
                        ["manifest"] = Path.GetFileName(file),
                        ["name"] = Val(addIn, "Name") ?? Val(addIn, "Text"),
                        ["vendor"] = Val(addIn, "VendorId"),
                        ["vendor_description"] = Val(addIn, "VendorDescription"),
                        ["type"] = addIn.Attribute("Type")?.Value,
                        ["add_in_id"] = Val(addIn, "AddInId"),
                        ["full_class_name"] = Val(addIn, "FullClassName"),
                        ["assembly"] = assembly,
                        ["is_cyretec"] = IsOurs(assembly),
                    });
                }
            }
            catch
            {
                // Placeholder entries carry only scope and manifest name, with is_cyretec forced
                // to false.
                entries.Add(new Dictionary<string, object?>
                {
                    ["scope"] = scope,
                    ["manifest"] = Path.GetFileName(file),
                    ["unreadable"] = true,
                    ["is_cyretec"] = false,
                });
            }
        }
        return entries;
    }

    /// <summary>
    /// Только наш мост и его загрузчик.
    /// </summary>
    internal static bool IsOurs(string? assembly)
    {
        // A null assembly becomes an empty string, so IsOurs(null) returns false.
        var haystack = assembly ?? "";
        return haystack.IndexOf("SolbeRa", StringComparison.OrdinalIgnoreCase) >= 0
            || haystack.IndexOf("TelverenLoader", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string? Val(XElement entry, string child)
    {
        // Trimming first means an element holding only spaces gives "" and then null, the same as
        // an absent element.
        var text = entry.Element(child)?.Value?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
