/*
 * Exports a Revit document to an IFC4 file in a given folder, optionally zips it, and reports the
 * outcome as an ExportResult instead of throwing. ExportForAGR checks its inputs and picks a
 * non-template 3D view with FindExportView. It then builds exporter settings with
 * BuildExportOptions, runs the export, confirms the file exists on disk, and hands it to the
 * injected packager when zipping is requested. Every failure, including any caught exception,
 * comes back through Fail as a result with Success false.
 */
using Autodesk.Revit.DB;
using SolbeRa.IFC.Common;

namespace SolbeRa.IFC.Exporters;

/// <summary>Orchestrates IFC4 export via the Revit API with AGR template + UserDefinedPsets.</summary>
public sealed class IFCExporter
{
    /// <summary>
    /// Used only when ExportOptions.CreateZip is set.
    /// </summary>
    private readonly IFCZipPackager _packager;

    public IFCExporter(IFCZipPackager packager)
    {
        _packager = packager ?? throw new ArgumentNullException(nameof(packager));
    }

    /// <summary>Exports the model as IFC4, applying AGR settings. Returns ExportResult.</summary>
    public ExportResult ExportForAGR(Document doc, string outputDir, ExportOptions opts)
    {
        if (doc      is null) throw new ArgumentNullException(nameof(doc));
        if (outputDir is null or { Length: 0 }) throw new ArgumentNullException(nameof(outputDir));
        // A null options object falls back to defaults, so later reads of FileNameStem and the
        // flags need no null checks.
        opts ??= new ExportOptions();

        Directory.CreateDirectory(outputDir);

        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var ifcFileName = opts.FileNameStem + ".ifc";
            // The path is rebuilt from the same stem passed to doc.Export, so the check at 45
            // relies on the exporter writing stem + ".ifc" into outputDir; stem "Model" and folder
            // "C:\out" give "C:\out\Model.ifc".
            var ifcFilePath = Path.Combine(outputDir, ifcFileName);

            var view3D = FindExportView(doc);
            if (view3D is null)
            {
                return Fail("Не найден 3D вид для экспорта. Создайте 3D вид '{3D}'.");
            }

            // The view id becomes the filter view, so only elements visible in that 3D view are
            // exported.
            var ifcOpts = BuildExportOptions(doc, opts, view3D.Id);

            doc.Export(outputDir, opts.FileNameStem, ifcOpts);

            sw.Stop();

            // doc.Export can return without writing the expected file; that case is reported as a
            // failure rather than as a result pointing at nothing.
            if (!File.Exists(ifcFilePath))
            {
                return Fail($"Экспорт выполнен, но файл '{ifcFilePath}' не создан.");
            }

            // Duration covers only the export, because the stopwatch stopped at 43, before any
            // zipping.
            var result = new ExportResult
            {
                Success = true,
                IfcFilePath = ifcFilePath,
                FileSizeBytes = new FileInfo(ifcFilePath).Length,
                Duration = sw.Elapsed,
            };

            if (opts.CreateZip)
            {
                var zipPath = _packager.Pack(ifcFilePath, opts.FileNameStem);
                result.ZipFilePath = zipPath;
                if (opts.DeleteRawAfterZip && File.Exists(ifcFilePath))
                    File.Delete(ifcFilePath);
            }

            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Exceptions from the export, the packager or File.Delete all end here, and only their
            // message is kept.
            return Fail($"Ошибка IFC экспорта: {ex.Message}");
        }
    }

    private static IFCExportOptions BuildExportOptions(Document doc, ExportOptions opts, ElementId viewId)
    {
        var ifcOpts = new IFCExportOptions();
        ifcOpts.FilterViewId    = viewId;
        ifcOpts.FileVersion     = IFCVersion.IFC4;

        // Exporter settings without a dedicated property are passed as string key/value pairs.
        ifcOpts.AddOption("ExportIFCCommonPropertySets", "true");
        ifcOpts.AddOption("ExportRoomsInView", "true");
        ifcOpts.AddOption("Export2DElements", "false");
        ifcOpts.AddOption("ExportLinkedFiles", "false");
        ifcOpts.ExportBaseQuantities = true;

        // A caller-supplied psets file wins when it exists; otherwise the template next to the
        // assembly is used; if neither exists, user-defined psets are not requested at all.
        if (!string.IsNullOrEmpty(opts.UserDefinedPsetsPath) &&
            File.Exists(opts.UserDefinedPsetsPath))
        {
            ifcOpts.AddOption("ExportUserDefinedPsets", "true");
            ifcOpts.AddOption("ExportUserDefinedPsetsFileName", opts.UserDefinedPsetsPath);
        }
        else
        {
            // A null directory becomes an empty string, so Combine yields the bare file name,
            // which resolves against the current directory.
            var assemblyDir = Path.GetDirectoryName(typeof(IFCExporter).Assembly.Location) ?? string.Empty;
            var defaultTemplatePath = Path.Combine(assemblyDir, "IFC_RusSets_AGR_PROPERTY_template.txt");
            if (File.Exists(defaultTemplatePath))
            {
                ifcOpts.AddOption("ExportUserDefinedPsets", "true");
                ifcOpts.AddOption("ExportUserDefinedPsetsFileName", defaultTemplatePath);
            }
        }

        // A missing mapping file is silently ignored and the exporter's default category mapping
        // applies.
        if (!string.IsNullOrEmpty(opts.CategoryMappingPath) &&
            File.Exists(opts.CategoryMappingPath))
        {
            ifcOpts.AddOption("IFCCategoryTemplate", opts.CategoryMappingPath);
        }

        return ifcOpts;
    }

    private static View3D? FindExportView(Document doc)
    {
        // The active view is preferred when it is a non-template 3D view.
        if (doc.ActiveView is View3D av && !av.IsTemplate)
            return av;

        var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(View3D));

        View3D? fallback = null;
        // Otherwise the first non-template view named "{3D}" is returned; failing that, the first
        // non-template 3D view in collector order, or null if there is none.
        foreach (View3D v in collector)
        {
            if (v.IsTemplate) continue;
            if (v.Name == "{3D}") return v;
            fallback ??= v;
        }
        return fallback;
    }

    /// <summary>
    /// Only Success and ErrorMessage are set; paths, size and duration keep their defaults.
    /// </summary>
    private static ExportResult Fail(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
