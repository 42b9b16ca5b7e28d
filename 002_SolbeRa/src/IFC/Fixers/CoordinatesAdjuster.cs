/*
 * Writes one georeferencing value per call into a Revit document. The value is a survey point
 * northing, easting or elevation given in meters, or the project's true-north angle given in
 * degrees. SetCoordinate picks the target by a case-insensitive key, converts meters to the feet
 * Revit stores internally, and hands off to SetSurveyPoint or SetTrueNorth. Every path returns
 * null on success or a message string on failure, and Revit exceptions are turned into messages
 * too. No transaction is opened here, so the caller must already hold one for the writes to be
 * allowed.
 */
using System;
using Autodesk.Revit.DB;
using SolbeRa.Compat;

namespace SolbeRa.IFC.Fixers
{
    /// <summary>
    /// Исправитель координат: Survey Point северная/восточная/отметка, True North.
    /// Все координаты в Revit API в feet — конвертируем из meters при записи.
    /// </summary>
    public sealed class CoordinatesAdjuster
    {
        /// <summary>
        /// Multiplying by this turns meters into feet; for example 10 m becomes 10 / 0.3048 ≈ 32.81
        /// ft.
        /// </summary>
        private const double MetersToFeet = 1.0 / 0.3048;

        /// <summary>
        /// Устанавливает координату в Document.
        /// component: "survey_point_northing" | "survey_point_easting" |
        ///            "survey_point_elevation"  | "true_north_angle"
        /// value: метры (для координат) или градусы (для true_north_angle).
        /// </summary>
        public string? SetCoordinate(
            Document doc,
            string component,
            double value)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // A null document throws, while an empty key is reported as a message like any other
            // bad input.
            if (string.IsNullOrEmpty(component)) return "Параметр 'component' не может быть пустым.";

            try
            {
                // Lowercasing first lets "Survey_Point_Northing" match the same case as
                // "survey_point_northing".
                switch (component.ToLowerInvariant())
                {
                    case "survey_point_northing":
                        // The named argument leaves the other two components null, so only this
                        // one is written.
                        return SetSurveyPoint(doc, northing: value * MetersToFeet);

                    case "survey_point_easting":
                        return SetSurveyPoint(doc, easting: value * MetersToFeet);

                    case "survey_point_elevation":
                        return SetSurveyPoint(doc, elevation: value * MetersToFeet);

                    case "true_north_angle":
                        return SetTrueNorth(doc, value);

                    default:
                        return $"Неизвестный компонент координат: '{component}'. " +
                               "Допустимые: survey_point_northing, survey_point_easting, survey_point_elevation, true_north_angle.";
                }
            }
            catch (Exception ex)
            {
                return $"Ошибка установки координаты '{component}': {ex.Message}";
            }
        }

        private static string? SetSurveyPoint(
            Document doc,
            double? northing = null,
            double? easting = null,
            double? elevation = null)
        {
            BasePoint? sp = null;
            var collector = new FilteredElementCollector(doc).OfClass(typeof(BasePoint));
            // The first base point with IsShared set is taken as the survey point, and any later
            // ones are ignored.
            foreach (BasePoint bp in collector)
            {
                if (bp.IsShared)
                {
                    sp = bp;
                    break;
                }
            }

            if (sp == null)
                return "Survey Point не найден в документе.";

            // BuiltInParameter константы Survey Point.
            const BuiltInParameter SurveyNorthing  = (BuiltInParameter)(-1150191);
            const BuiltInParameter SurveyEasting  = (BuiltInParameter)(-1150192);
            const BuiltInParameter SurveyHeight    = (BuiltInParameter)(-1150193);

            // Each component is written only when its argument was given. A missing or read-only
            // parameter is passed over without a message, so null comes back whenever a survey
            // point exists.
            if (northing.HasValue)
            {
                Parameter? p = sp.get_Parameter(SurveyNorthing);
                if (p != null && !p.IsReadOnly) p.Set(northing.Value);
            }

            if (easting.HasValue)
            {
                Parameter? p = sp.get_Parameter(SurveyEasting);
                if (p != null && !p.IsReadOnly) p.Set(easting.Value);
            }

            if (elevation.HasValue)
            {
                Parameter? p = sp.get_Parameter(SurveyHeight);
                if (p != null && !p.IsReadOnly) p.Set(elevation.Value);
            }

            return null; // success
        }

        private static string? SetTrueNorth(Document doc, double angleDegrees)
        {
            ProjectLocation? pl = doc.ActiveProjectLocation;
            if (pl == null) return "ProjectLocation не доступен.";

            // GetProjectPosition принимает XYZ в feet.
            ProjectPosition? pos = pl.GetProjectPosition(XYZ.Zero);
            if (pos == null) return "GetProjectPosition вернул null.";

            // For example, 90 degrees becomes π/2 ≈ 1.5708 radians, the unit ProjectPosition.Angle
            // holds.
            double radians = angleDegrees * Math.PI / 180.0;
            pos.Angle = radians;
            // The position read at the origin is written back at the same point with only Angle
            // changed, so its offsets and elevation are kept.
            pl.SetProjectPosition(XYZ.Zero, pos);

            return null;
        }
    }
}
