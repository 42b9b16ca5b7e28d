/*
 * Builds an observation-only snapshot of installed add-ins: the manifest entries from both
 * standard roots, plus every item on the ribbon panels of each Tab enum value. Collect reads the
 * manifests first, then the ribbon, and wraps both lists with their counts in one anonymous
 * object. Failures from the Revit API are swallowed at tab, panel and item level, so a failing
 * element drops only itself and whatever sits under it.
 */
using Autodesk.Revit.UI;

namespace SolbeRa.Context;

/// <summary>
/// Наблюдаемая установка: какие плагины грузит Revit (машинные и
/// пользовательские .addin-манифесты) и что реально доступно в ленте.
/// Только наблюдения — без действий: ни одного чужого плагина не трогаем.
/// </summary>
internal static class PluginInventory
{
    /// <summary>
    /// The counts are the list lengths, so manifest_count also includes unreadable placeholder
    /// entries.
    /// </summary>
    internal static object Collect(UIApplication? uiApp, string revitVersion)
    {
        var manifests = ReadManifests(revitVersion);
        var ribbon = ReadRibbon(uiApp);
        return new
        {
            revit_version = revitVersion,
            manifest_count = manifests.Count,
            ribbon_button_count = ribbon.Count,
            ribbon = ribbon,
            manifests = manifests,
        };
    }

    private static List<object> ReadManifests(string revitVersion)
    {
        var manifests = new List<object>();
        // Machine entries come before user entries, because StandardRoots yields the machine
        // folder first.
        foreach (var (scope, dir) in AddinManifestReader.StandardRoots(revitVersion))
        {
            foreach (var entry in AddinManifestReader.ReadDirectory(scope, dir))
                manifests.Add(entry);
        }
        return manifests;
    }

    private static List<object> ReadRibbon(UIApplication? uiApp)
    {
        var items = new List<object>();
        // Without a UIApplication the ribbon list is empty and its count is 0, but manifests are
        // still read.
        if (uiApp == null) return items;

        foreach (Tab tab in Enum.GetValues(typeof(Tab)))
        {
            List<RibbonPanel> panels;
            // A tab whose panel query throws is skipped. A null result counts as no panels.
            try { panels = uiApp.GetRibbonPanels(tab)?.ToList() ?? new List<RibbonPanel>(); }
            catch { continue; }

            foreach (var panel in panels)
            {
                string panelName;
                // If reading the panel's name throws, the whole panel and all its items are
                // skipped.
                try { panelName = panel.Name; }
                catch { continue; }

                IList<RibbonItem> children;
                try { children = panel.GetItems(); }
                catch { continue; }

                foreach (var item in children)
                {
                    try
                    {
                        // Only PushButton items expose assembly and class name; other item types
                        // report null for both.
                        var button = item as PushButton;
                        items.Add(new
                        {
                            tab = tab.ToString(),
                            panel = panelName,
                            name = item.Name,
                            text = item.ItemText,
                            type = item.ItemType.ToString(),
                            tooltip = item.ToolTip,
                            long_description = item.LongDescription,
                            enabled = item.Enabled,
                            visible = item.Visible,
                            assembly = button?.AssemblyName,
                            class_name = button?.ClassName,
                        });
                    }
                    catch
                    {
                        // Чужие item'ы могут бросать на своих свойствах —
                        // инвентарь не должен из-за этого падать целиком.
                    }
                }
            }
        }
        return items;
    }
}
