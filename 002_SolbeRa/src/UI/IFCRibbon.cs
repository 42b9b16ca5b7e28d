/*
 * Builds the add-in's ribbon tab and IFC panel in Revit and defines three of the commands behind
 * its buttons. Register creates the tab and panel, adds validate, fix and export buttons, and then
 * adds a chat button after a separator. Each button names a command class in this assembly for
 * Revit to run when clicked. Icons come from PNG files beside the assembly when present; otherwise
 * a plain coloured square is drawn. The three command classes only forward the UI application to
 * IFCCommandHub.Instance and report exceptions back to Revit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeRa.IFC.Common;
using Color = System.Drawing.Color;

namespace SolbeRa.UI
{
    /// <summary>
    /// Конфигуратор ленточного меню TELVEREN (Ribbon Tab + IFC АГР Panel).
    /// </summary>
    public static class IFCRibbon
    {
        public const string TabName = "TELVEREN";
        public const string IFCPanelName = "IFC АГР";

        /// <summary>
        /// Регистрирует Ribbon Tab TELVEREN и Panel IFC АГР с 4 кнопками.
        /// Идемпотентно — повторный вызов no-op.
        /// </summary>
        public static void Register(UIControlledApplication app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));

            // Creating a tab that already exists throws, so the exception is swallowed and the
            // existing tab is used.
            try { app.CreateRibbonTab(TabName); }
            catch { /* уже существует */ }

            RibbonPanel panel;
            try
            {
                // When this throws, for instance on a second call where the panel already exists,
                // Register returns before adding buttons, so a repeat call adds no duplicates.
                panel = app.CreateRibbonPanel(TabName, IFCPanelName);
            }
            catch
            {
                return; // panel уже есть или не получилось
            }

            // Revit loads each button's command from this assembly path, using the class full name
            // given with the button.
            var assemblyPath = typeof(IFCRibbon).Assembly.Location;

            // Button names must be unique within the panel. The "\n" in the label splits it over
            // two lines on a large button.
            var validateBtn = new PushButtonData(
                "IFCValidateButton",
                "Проверить\nАГР",
                assemblyPath,
                typeof(IFCValidateCommand).FullName!)
            {
                ToolTip = "Проверить модель на соответствие требованиям АГР Москвы",
                LongDescription = "Запускает полную проверку ЦИМ: МССК-коды, RUS_* параметры, координаты, IfcSpace. Результат — отчёт с 🔴🟡🟢 статусами.",
                LargeImage = LoadIcon("validate_32.png", 32, Color.FromArgb(34, 139, 34)),
                Image = LoadIcon("validate_16.png", 16, Color.FromArgb(34, 139, 34)),
            };

            var fixBtn = new PushButtonData(
                "IFCFixButton",
                "Исправить",
                assemblyPath,
                typeof(IFCFixCommand).FullName!)
            {
                ToolTip = "Применить предложенные исправления (атомарная транзакция)",
                LongDescription = "Применяет структурированные команды исправления, полученные от DRANEVIK. Каждое исправление — одна Revit Transaction (Ctrl+Z отменяет всё).",
                LargeImage = LoadIcon("fix_32.png", 32, Color.FromArgb(255, 165, 0)),
                Image = LoadIcon("fix_16.png", 16, Color.FromArgb(255, 165, 0)),
            };

            var exportBtn = new PushButtonData(
                "IFCExportButton",
                "Экспорт\nАГР",
                assemblyPath,
                typeof(IFCExportCommand).FullName!)
            {
                ToolTip = "Экспортировать IFC 4 RV + создать .ifcZIP для подачи в АГР",
                LongDescription = "Экспортирует активный 3D вид в IFC4RV с RusSet пространствами свойств, упаковывает в {3D}.ifcZIP.",
                LargeImage = LoadIcon("export_32.png", 32, Color.FromArgb(41, 98, 255)),
                Image = LoadIcon("export_16.png", 16, Color.FromArgb(41, 98, 255)),
            };

            // The icons for this button come from App rather than from LoadIcon.
            var chatBtn = new PushButtonData(
                "IFCChatButton",
                "Чат\nTELVEREN",
                assemblyPath,
                typeof(ShowChatCommand).FullName!)
            {
                ToolTip = "Открыть DRANEVIK AI-ассистент",
                LongDescription = "Открывает панель AI-ассистента DRANEVIK для диалога.",
                LargeImage = App.CreateTelverenIcon(32),
                Image = App.CreateTelverenIcon(16),
            };

            // Buttons appear in insertion order, and the separator sets the chat button apart from
            // the three IFC actions.
            panel.AddItem(validateBtn);
            panel.AddItem(fixBtn);
            panel.AddItem(exportBtn);
            panel.AddSeparator();
            panel.AddItem(chatBtn);
        }

        /// <summary>
        /// Загружает PNG-иконку из Resources/icons/. Если файл не найден — генерируется цветная заглушка.
        /// </summary>
        private static BitmapSource? LoadIcon(string fileName, int size, Color fallbackColor)
        {
            try
            {
                // Icons are looked up in Resources/icons beside the loaded assembly; for example,
                // validate_32.png holds the large validate image.
                var root = Path.GetDirectoryName(typeof(IFCRibbon).Assembly.Location) ?? string.Empty;
                var path = Path.Combine(root, "Resources", "icons", fileName);
                if (File.Exists(path))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path);
                    // The decoded image is scaled to the requested width, so a larger PNG still
                    // yields a 32- or 16-pixel icon.
                    bmp.DecodePixelWidth = size;
                    // OnLoad reads the whole file during EndInit, so the file is not kept open.
                    // Freeze makes the bitmap read-only so it can be used from any thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
                // Падаем в генератор.
            }

            // This is reached when the file is absent or loading throws, so each button gets some
            // image.
            return GenerateColorIcon(size, fallbackColor);
        }

        private static BitmapSource GenerateColorIcon(int size, Color color)
        {
            using var bmp = new System.Drawing.Bitmap(size, size);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                using var brush = new System.Drawing.SolidBrush(color);
                // For size 32 the margin is 4, which gives a 24×24 square at (4,4); for size 16 it
                // is 2, which gives 12×12. Max keeps at least a one-pixel border at tiny sizes.
                int margin = Math.Max(size / 8, 1);
                g.FillRectangle(brush, margin, margin, size - 2 * margin, size - 2 * margin);
            }
            using var ms = new System.IO.MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;

            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = ms;
            // OnLoad copies the PNG data out of the stream during EndInit, which is what allows ms
            // to be disposed when the method returns.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
    }

    /// <summary>
    /// Команда Ribbon: проверить модель на соответствие АГР.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class IFCValidateCommand : IExternalCommand
    {
        /// <summary>
        /// ReadOnly mode forbids document changes within this command's own context.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // When no hub instance exists, the call is skipped and the command still reports
                // success.
                IFCCommandHub.Instance?.RequestValidate(commandData.Application);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message to the user when Failed is returned.
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Команда Ribbon: применить исправления от DRANEVIK.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class IFCFixCommand : IExternalCommand
    {
        /// <summary>
        /// Manual mode lets code running in this command open its own transactions.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // As with validate, a missing hub is skipped silently.
                IFCCommandHub.Instance?.RequestFix(commandData.Application);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Команда Ribbon: экспортировать IFC АГР.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class IFCExportCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                IFCCommandHub.Instance?.RequestExport(commandData.Application);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while RequestExport runs are caught here and become the
                // failure message.
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
