using System;
using Microsoft.Web.WebView2.Core;
using SolbeRa.Diagnostics;

namespace SolbeRa.UI
{
    /// <summary>
    /// Единая политика WebView2 для КУКИ. Она применяется к каждой поверхности, где создаётся веб-вью,
    /// и приглушает браузерное поведение встроенного веба: статус-бар, контекстное меню, масштабирование,
    /// DevTools и браузерные горячие клавиши.
    /// </summary>
    internal static class WebViewPolicy
    {
        /// <summary>
        /// Сообщение о всплывшем окне, которое политика не покрывает.
        /// </summary>
        internal const string PopupIsNotCovered =
            "всплывшее окно поднято движком (NewWindowRequested не перехвачен) и политикой не покрыто; хоста моста в нём нет";

        /// <summary>
        /// Applies to every surface that creates a web view; a null core does nothing, so callers
        /// may pass the core before it has been created.
        /// </summary>
        internal static void Apply(CoreWebView2? core, string surface)
        {
            if (core is null) return;
            var s = core.Settings;
            // Каждая настройка применяется отдельно: если одна не применилась, остальные всё равно выставляются.
            Set(surface, "IsStatusBarEnabled",             () => s.IsStatusBarEnabled = false);
            Set(surface, "AreDefaultContextMenusEnabled",  () => s.AreDefaultContextMenusEnabled = false);
            Set(surface, "IsZoomControlEnabled",           () => s.IsZoomControlEnabled = false);
            Set(surface, "AreDevToolsEnabled",             () => s.AreDevToolsEnabled = false);
            Set(surface, "AreBrowserAcceleratorKeysEnabled",() => s.AreBrowserAcceleratorKeysEnabled = false);
        }

        /// <summary>
        /// Runs one setting inside its own guard so that a failure in one leaves the remaining
        /// settings still applied; the surface and setting names appear only in the warning.
        /// </summary>
        private static void Set(string surface, string name, Action apply)
        {
            try { apply(); }
            catch (Exception ex) // старая среда выполнения не знает имени — работаем без него, но сообщаем.
            {
                // The warning call is guarded as well, so a logging failure can never escape Apply
                // and abort the policy.
                try { BridgeLog.Warn("webview", $"настройка {name} не применилась к поверхности «{surface}»: {ex.Message}"); } catch { }
            }
        }
    }
}
