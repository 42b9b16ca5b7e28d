/*
 * Shows the panel window from a Ribbon command and connects it to the page. Only one window exists
 * at a time, held in _current, and closing the window clears it so the next command builds a new
 * one. Messages from the page go through PanelBridge, while answers and messages sent to the panel
 * wait in _outbox until a navigation has completed successfully. When the WebView2 engine is
 * disposed, the control is rebuilt and the queue is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolbeRa.Diagnostics;
using SolbeRa.IFC.Common;
using SolbeRa.Rpc;
using SolbeRa.Skills;

namespace SolbeRa.UI
{
    /// <summary>
    /// Команда Ribbon: открыть панель DRANEVIK.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class ShowChatCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // An exception while opening is logged and returned to Revit as Failed with its
                // message.
                DranevikPanel.ShowOrActivate();
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                BridgeLog.Fatal("panel", "DRANEVIK panel did not open", ex);
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// The DRANEVIK panel: one window per session with WebView2 on the backend's page
    /// (CYRETEC_BACKEND_URL). What the page posts goes through PanelBridge; its answers and the
    /// hub's messages go back to the page, held until the page has loaded.
    /// </summary>
    internal sealed class DranevikPanel : Window
    {
        /// <summary>
        /// Static, so every command and Send call in the session reaches the same window until it
        /// closes.
        /// </summary>
        private static DranevikPanel? _current;
        /// <summary>
        /// One bridge per window, reading skills from the storage's default root.
        /// </summary>
        private readonly PanelBridge _bridge = new(App.RevitVersion, App.BackendUrl, App.MachineId, App.DeviceToken,
            new SkillStorage(SkillStorage.DefaultRoot()), new SkillConfirmationService());
        /// <summary>
        /// Survives a WebView rebuild, so answers held during a restart are delivered to the new
        /// page.
        /// </summary>
        private readonly Queue<string> _outbox = new();
        private WebView2? _webView;
        /// <summary>
        /// False after each build and at each navigation start. It becomes true only after a
        /// navigation completes successfully.
        /// </summary>
        private bool _pageReady;

        private DranevikPanel()
        {
            Title = "DRANEVIK";
            Width = 440;
            Height = 760;
            // Kept above Revit's main window without being modal.
            var revit = Process.GetCurrentProcess().MainWindowHandle;
            // When Revit's main window handle is zero, the panel gets no owner and floats as its
            // own window.
            if (revit != IntPtr.Zero) new WindowInteropHelper(this).Owner = revit;
            UiThreadGuard.Install(Dispatcher);
            // The callback goes through _current, so once this window has closed the hook rebuilds
            // nothing. Each new window replaces the hook.
            UiThreadGuard.OnDisposedWebView = () => _current?.BuildWebView();
            Closed += (_, _) =>
            {
                // Clearing _current is what makes ShowOrActivate build a new window the next time.
                _current = null;
                try { _webView?.Dispose(); } catch { }
            };
            BuildWebView();
        }

        internal static DranevikPanel ShowOrActivate()
        {
            if (_current is null)
            {
                _current = new DranevikPanel();
                _current.Show();
            }
            else
            {
                if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
                _current.Activate();
            }
            return _current;
        }

        /// <summary>Hands a message to DRANEVIK, opening the panel when it is closed.</summary>
        internal static void Send(IFCMessageBase message) => ShowOrActivate().Post(message.ToJson());

        // Also the rebuild after the engine died: the old control is dropped, the queue is kept.
        private void BuildWebView()
        {
            _pageReady = false;
            var old = _webView;
            _webView = null;
            try { old?.Dispose(); } catch { }
            // Without an absolute URL the panel shows a notice and no WebView exists, so
            // everything posted stays queued.
            if (!Uri.TryCreate(App.BackendUrl, UriKind.Absolute, out var page))
            {
                Content = new TextBlock { Text = "Адрес DRANEVIK не задан (CYRETEC_BACKEND_URL).", Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
                return;
            }
            var webView = new WebView2
            {
                // Revit's own folder is not writable; the engine keeps its profile with our logs.
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRETEC", "WebView2"),
                },
            };
            // Subscribed before Source is set, because setting Source starts the engine. The
            // handler uses the captured control rather than _webView.
            webView.CoreWebView2InitializationCompleted += (_, e) => OnCoreReady(webView, e);
            _webView = webView;
            Content = webView;
            // Navigation starts once the core is ready, and its NavigationCompleted then decides
            // _pageReady.
            webView.Source = page;
        }

        private void OnCoreReady(WebView2 webView, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A failed start is only logged. The page never becomes ready and the queue keeps its
            // messages.
            if (!e.IsSuccess)
            {
                BridgeLog.Fatal("panel", "WebView2 did not start", e.InitializationException);
                return;
            }
            var core = webView.CoreWebView2;
            WebViewPolicy.Apply(core, "dranevik-panel");
            // Messages posted while the page reloads wait for the new page instead of going to the
            // old one.
            core.NavigationStarting += (_, _) => _pageReady = false;
            core.NavigationCompleted += (_, args) =>
            {
                _pageReady = args.IsSuccess;
                if (!args.IsSuccess) BridgeLog.Warn("panel", "страница DRANEVIK не загрузилась: " + args.WebErrorStatus);
                // Called on failure too, where it sends nothing because _pageReady is false.
                Flush();
            };
            core.WebMessageReceived += (_, args) =>
            {
                var answer = _bridge.Handle(args.WebMessageAsJson);
                if (answer != null) Post(answer);
            };
        }

        private void Post(string json)
        {
            // Always enqueued first, so messages held earlier go out before this one and order is
            // kept.
            _outbox.Enqueue(json);
            Flush();
        }

        private void Flush()
        {
            // Stops as soon as the page is not ready or the core is gone, leaving the rest queued
            // for the next Flush.
            while (_pageReady && _webView?.CoreWebView2 != null && _outbox.Count > 0)
                _webView.CoreWebView2.PostWebMessageAsJson(_outbox.Dequeue());
        }
    }
}
