/*
 * Adds a shared parameter to a document and binds it to categories without any dialog. The
 * constructor makes sure a private shared parameter file exists. CreateParameter temporarily
 * points the application at that file, finds or creates the group and the definition by name,
 * builds a category set from the command or from a default list, and inserts an instance binding;
 * it then restores the previous file path. ParameterExists is a separate name check over the
 * document's current bindings. Errors come back as message strings, and the binding insert needs
 * an open transaction held by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using SolbeRa.IFC.Common;

namespace SolbeRa.IFC.Fixers
{
    /// <summary>
    /// Создаёт Shared Parameters в Revit Document на лету (без UI):
    /// открывает существующий или создаёт новый SharedParameterFile,
    /// создаёт Definition в группе "TELVEREN_IFC_Parameters" и вставляет Binding.
    /// </summary>
    public sealed class SharedParameterCreator
    {
        /// <summary>
        /// This group in the shared parameter file holds every definition that this class creates.
        /// </summary>
        private const string TelverenGroupName = "TELVEREN_IFC_Parameters";

        /// <summary>
        /// These are the fallback categories, used when the command names none or none of its names
        /// resolve; categories absent from a document are skipped.
        /// </summary>
        private static readonly BuiltInCategory[] DefaultCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_GenericModel,
        };

        /// <summary>
        /// Set once in the constructor and reused by every CreateParameter call.
        /// </summary>
        private readonly string _tempSharedParamFilePath;

        public SharedParameterCreator()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CYRETEC",
                "SharedParameters");
            // CreateDirectory does nothing when the folder already exists, so repeated
            // construction only writes the file once.
            Directory.CreateDirectory(folder);
            _tempSharedParamFilePath = Path.Combine(folder, "TELVEREN_SharedParams.txt");
            // Existing content is kept, so definitions added on earlier runs stay available for
            // reuse.
            if (!File.Exists(_tempSharedParamFilePath))
                File.WriteAllText(_tempSharedParamFilePath, "# TELVEREN Shared Parameters\r\n");
        }

        /// <summary>
        /// Создаёт или возвращает существующий shared parameter. Привязывает к Document.
        /// </summary>
        /// <returns>Сообщение об ошибке (null = success).</returns>
        public string? CreateParameter(Document doc, CreateSharedParameterCommand cmd)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));

            try
            {
                var app = doc.Application;

                // 1. Сохраняем текущий shared parameter file → SP API требует open/create.
                string? previousFilename = app.SharedParametersFilename;
                // The application holds a single shared parameter file setting, so it is switched
                // to the private file here and put back in the finally block even when an error
                // occurs.
                app.SharedParametersFilename = _tempSharedParamFilePath;

                try
                {
                    DefinitionFile defFile = app.OpenSharedParameterFile();
                    if (defFile == null)
                        return "Не удалось открыть файл общих параметров.";

                    // 2. Создаём или получаем группу TELVEREN_IFC_Parameters.
                    DefinitionGroup? group = null;
                    try
                    {
                        // Groups.Create throws when the group already exists, and the catch then
                        // takes the existing group by name, so later parameters share the group
                        // made by the first.
                        group = defFile.Groups.Create(TelverenGroupName);
                    }
                    catch
                    {
                        group = defFile.Groups[TelverenGroupName];
                    }

                    if (group == null)
                        return "Не удалось создать группу параметров 'TELVEREN_IFC_Parameters'.";

                    // 3. Находим или создаём определение.
                    ExternalDefinition? def = null;
                    // Matching ignores case, and an existing definition is reused as it stands, so
                    // cmd.DataType only takes effect when the definition is new.
                    foreach (ExternalDefinition d in group.Definitions)
                    {
                        if (string.Equals(d.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            def = d;
                            break;
                        }
                    }

                    if (def == null)
                    {
                        // For example, DataType "YesNo" with Name "IsChecked" gives a Yes/No
                        // definition whose description is the fixed prefix followed by
                        // "IsChecked".
                        var options = new ExternalDefinitionCreationOptions(
                            cmd.Name,
                            MapDataType(cmd.DataType))
                        {
                            UserModifiable = true,
                            Description = "TELVEREN IFC: " + cmd.Name,
                        };

                        def = group.Definitions.Create(options) as ExternalDefinition;
                    }

                    if (def == null)
                        return $"Не удалось создать определение параметра '{cmd.Name}'.";

                    // 4. Создаём binding для выбранных категорий.
                    var categorySet = new CategorySet();
                    // A null or empty category list falls back to the defaults.
                    var targetCategories = cmd.AppliesToCategories is { Length: > 0 }
                        ? ResolveCategoryNames(doc, cmd.AppliesToCategories)
                        : GetDefaultCategories(doc);

                    foreach (var cat in targetCategories)
                        categorySet.Insert(cat);

                    // If none of the requested names resolved, the set is filled from the defaults
                    // instead; if those are absent as well, the set stays empty.
                    if (categorySet.IsEmpty)
                        categorySet = GetDefaultCategories(doc).AggregateInto(categorySet, (s, c) =>
                        {
                            s.Insert(c);
                            return s;
                        });

                    // An instance binding puts the parameter on each element of the chosen
                    // categories rather than on their types.
                    var binding = new InstanceBinding(categorySet);

                    // 5. Вставляем в Document (GroupTypeId.Data = SP группа).
                    doc.ParameterBindings.Insert(
                        def,
                        binding,
                        GroupTypeId.Data);

                    return null; // success
                }
                finally
                {
                    // 6. Восстанавливаем предыдущий файл.
                    app.SharedParametersFilename = previousFilename ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any Revit exception, including one raised while switching the file, is reported
                // together with the parameter name.
                return "Ошибка создания параметра '" + cmd.Name + "': " + ex.Message;
            }
        }

        /// <summary>
        /// Проверяет существует ли параметр в Document (любой категории).
        /// </summary>
        public static bool ParameterExists(Document doc, string paramName)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrEmpty(paramName)) return false;

            // Bindings are keyed by definition. Only internal definitions are compared, by name
            // and ignoring case, and the first match ends the scan.
            var iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Key is InternalDefinition def &&
                    string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static ForgeTypeId MapDataType(string typeName)
        {
            // The input is lowercased first, so "Real" maps to Number. A null, empty or unknown
            // name such as "text" becomes Text.
            var lower = typeName?.ToLowerInvariant() ?? string.Empty;
            if (lower == "real")
                return SpecTypeId.Number;
            if (lower == "integer")
                return SpecTypeId.Int.Integer;
            if (lower == "yesno" || lower == "boolean")
                return SpecTypeId.Boolean.YesNo;
            return SpecTypeId.String.Text;
        }

        private static List<Category> GetDefaultCategories(Document doc)
        {
            var list = new List<Category>();
            foreach (var bic in DefaultCategories)
            {
                // GetCategory returns null for a category the document lacks, and that category is
                // dropped.
                Category? cat = Category.GetCategory(doc, bic);
                if (cat != null)
                    list.Add(cat);
            }
            return list;
        }

        private static List<Category> ResolveCategoryNames(Document doc, string[] names)
        {
            var list = new List<Category>();
            foreach (var name in names)
            {
                // Each name is first tried as a BuiltInCategory member such as "OST_Walls",
                // matched case-sensitively by this overload. If that fails or the document lacks
                // the category, the name is compared with the document's category names, ignoring
                // case.
                if (Enum.TryParse(name, out BuiltInCategory bic))
                {
                    Category? cat = Category.GetCategory(doc, bic);
                    if (cat != null)
                    {
                        list.Add(cat);
                        continue;
                    }
                }

                // Look up by category name among document categories.
                foreach (Category cat in doc.Settings.Categories)
                {
                    if (string.Equals(cat.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(cat);
                        // Only the first category with that name is taken, and a name that matches
                        // nothing is dropped without a message.
                        break;
                    }
                }
            }
            return list;
        }
    }

    internal static class CategorySetExtensions
    {
        internal static CategorySet AggregateInto(
            this IEnumerable<Category> source,
            CategorySet seed,
            Func<CategorySet, Category, CategorySet> acc)
        {
            // The accumulator's return value is ignored and seed is returned, so acc must change
            // seed in place; the caller's lambda inserts each category into the set.
            foreach (var category in source)
                acc(seed, category);
            return seed;
        }
    }
}
