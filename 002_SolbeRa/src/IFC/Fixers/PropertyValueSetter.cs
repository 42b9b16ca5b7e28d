/*
 * Writes text input into Revit element parameters, turning the string into whatever the parameter
 * stores. SetValue finds the element by UniqueId and the parameter by name and rejects read-only
 * ones. SetParamValue then parses the input by storage type. AssignMsskCode reuses SetValue to
 * fill a code and optional name pair, choosing the space-and-zone parameters or the element
 * parameters by element kind. Results are null on success or a message; parse failures and Revit
 * exceptions become messages rather than throws, and no transaction is started here.
 */
using System;
using System.Globalization;
using Autodesk.Revit.DB;
using SolbeRa.Compat;

namespace SolbeRa.IFC.Fixers
{
    /// <summary>
    /// Записывает значения параметров Revit-элементов.
    /// Используется для проставки МССК кодов, IfcName, координат и других RusSet-параметров.
    /// </summary>
    public sealed class PropertyValueSetter
    {
        /// <summary>
        /// Записывает строковое значение в Text-параметр элемента.
        /// Для числовых параметров может принимать value.ToString(InvariantCulture).
        /// Возвращает null при успехе, иначе сообщение об ошибке.
        /// </summary>
        public string? SetValue(
            Document doc,
            string uniqueId,
            string paramName,
            string value)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            Element? el = doc.GetElement(uniqueId);
            if (el == null)
                return $"Элемент UniqueId='{uniqueId}' не найден.";

            // LookupParameter matches by parameter name, so the name must be spelled exactly as it
            // appears on the element.
            Parameter? param = el.LookupParameter(paramName);
            if (param == null)
                return $"Параметр '{paramName}' не найден на элементе {uniqueId}.";

            if (param.IsReadOnly)
                return $"Параметр '{paramName}' доступен только для чтения.";

            // Зависит от типа хранения.
            return SetParamValue(param, value);
        }

        /// <summary>
        /// Проставляет МССК код (и опционально имя) в RUS_MSSK_Element_Code или RUS_MSSK_SpaceAndZone_Code.
        /// </summary>
        public string? AssignMsskCode(
            Document doc,
            string uniqueId,
            string msskCode,
            string msskName)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            Element? el = doc.GetElement(uniqueId);
            if (el == null)
                return $"Элемент UniqueId='{uniqueId}' не найден.";

            bool isSpace = IsSpaceElement(el);
            string codeParam = isSpace ? "RUS_MSSK_SpaceAndZone_Code" : "RUS_MSSK_Element_Code";
            string nameParam = isSpace ? "RUS_MSSK_SpaceAndZone_Name" : "RUS_MSSK_Element_Name";

            // The code is written first, and on failure the name is not attempted. A failure on
            // the name leaves the already written code in place.
            string? err = SetValue(doc, uniqueId, codeParam, msskCode);
            if (err != null) return err;

            // A null or empty name leaves the name parameter untouched.
            if (!string.IsNullOrEmpty(msskName))
            {
                err = SetValue(doc, uniqueId, nameParam, msskName);
                if (err != null) return err;
            }

            return null;
        }

        private static string? SetParamValue(Parameter param, string rawValue)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        // Null becomes an empty string, so the parameter is cleared rather than
                        // the call failing.
                        param.Set(rawValue ?? string.Empty);
                        return null;

                    case StorageType.Double:
                        // Commas become dots, so "12,5" parses as 12.5 under the invariant
                        // culture. The number is stored as given, with no unit conversion.
                        var dblStr = (rawValue ?? "0").Replace(',', '.');
                        if (!double.TryParse(dblStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double dblVal))
                            return $"Невозможно преобразовать '{rawValue}' в число.";
                        param.Set(dblVal);
                        return null;

                    case StorageType.Integer:
                        // Null is treated as "0". Yes/no words in either language are accepted, so
                        // "Да" or "TRUE" sets 1 and "нет" sets 0.
                        var intStr = (rawValue ?? "0").ToLowerInvariant().Trim();
                        if (intStr == "да" || intStr == "yes" || intStr == "true" || intStr == "1")
                        {
                            param.Set(1);
                            return null;
                        }
                        if (intStr == "нет" || intStr == "no" || intStr == "false" || intStr == "0")
                        {
                            param.Set(0);
                            return null;
                        }
                        // Other values are parsed from the untrimmed input, which
                        // NumberStyles.Integer still allows to carry surrounding spaces; for
                        // example " 42 " sets 42.
                        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal))
                            return $"Невозможно преобразовать '{rawValue}' в целое число.";
                        param.Set(intVal);
                        return null;

                    case StorageType.ElementId:
                        // The id is parsed as a 64-bit number; a null or non-numeric value fails
                        // here with a message.
                        if (!long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long idVal))
                            return $"Невозможно преобразовать '{rawValue}' в ElementId.";
                        param.Set(RevitCompat.CreateElementId(idVal));
                        return null;

                    default:
                        return $"Неподдерживаемый тип хранилища параметра: {param.StorageType}.";
                }
            }
            catch (Exception ex)
            {
                return "Ошибка установки значения параметра: " + ex.Message;
            }
        }

        private static bool IsSpaceElement(Element el)
        {
            // Rooms, spaces and areas derive from SpatialElement, and rooms and areas are also
            // caught by category id, so either check is enough to select the space-and-zone
            // parameters.
            return el is SpatialElement ||
                   (el.Category?.Id != null && (el.Category.Id.Value == (long)BuiltInCategory.OST_Rooms
                                                 || el.Category.Id.Value == (long)BuiltInCategory.OST_Areas));
        }
    }
}
