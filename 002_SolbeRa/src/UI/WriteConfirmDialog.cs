/*
 * Builds a fixed-size, centred confirmation window entirely in code from a JSON preview object and
 * reports the user's choice through Approved. The constructor reads four string fields with
 * fallbacks, maps the risk level to a colour and a label, then stacks the headline, an optional
 * summary and target, a risk badge, a high-risk warning or a spacer, and the two buttons. Only the
 * approve button sets Approved to true, so closing the window any other way leaves it false. Both
 * buttons also set DialogResult, which is what a ShowDialog caller receives.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace SolbeRa.UI
{
    public sealed class WriteConfirmDialog : Window
    {
        /// <summary>
        /// Starts false and is changed only by the two button handlers, so it is safe to read after
        /// the window closes whatever closed it.
        /// </summary>
        public bool Approved { get; private set; }

        public WriteConfirmDialog(JsonElement preview)
        {
            Title = "KUKI — Подтверждение операции";
            Width = 420;
            Height = 320;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(BgColor);

            // A missing field, a non-string value, or a preview that is not a JSON object all
            // yield the default given here; for example, with no risk_level the dialog renders as
            // low risk.
            string opLabel = GetStringProp(preview, "operation_label", "Операция");
            string summary = GetStringProp(preview, "summary", "");
            string risk = GetStringProp(preview, "risk_level", "low");
            string target = GetStringProp(preview, "target_label", "");

            // Matching is exact and case-sensitive: "High" or any unknown value falls into the
            // low-risk branch, in both this switch and the label switch below.
            var riskColor = risk switch
            {
                "high" => HighRiskColor,
                "medium" => MediumRiskColor,
                _ => LowRiskColor
            };
            var riskLabel = risk switch
            {
                "high" => "ВЫСОКИЙ РИСК",
                "medium" => "Средний риск",
                _ => "Низкий риск"
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };

            // Headline
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = opLabel,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(TextColor),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Summary
            if (!string.IsNullOrEmpty(summary))
            {
                // The summary and target lines are added only when non-empty, so absent fields
                // leave no blank gap in the stack.
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = summary,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(TextColor),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            // Target
            if (!string.IsNullOrEmpty(target))
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Цель: " + target,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(TextColor),
                    Opacity = 0.8,
                    Margin = new Thickness(0, 0, 0, 16)
                });
            }

            // Risk badge
            var riskBadge = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(riskColor) { Opacity = 0.15 },
                BorderBrush = new SolidColorBrush(riskColor),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = "Риск: " + riskLabel,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(riskColor)
                }
            };
            // The badge fills its background with the risk colour at 0.15 brush opacity, while the
            // border and text use the same colour at full strength.
            panel.Children.Add(riskBadge);

            // Warning for high-risk
            if (risk == "high")
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "⚠ Эта операция может значительно изменить модель. Убедитесь, что вы сохранили резервную копию.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(HighRiskColor),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                });
            }
            else
            {
                // This empty 16-unit spacer matches the high-risk warning's bottom margin, so the
                // buttons sit the same distance below the badge in both branches.
                panel.Children.Add(new FrameworkElement { Height = 16 });
            }

            // Buttons
            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "Отмена",
                Width = 100,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(ButtonBgColor),
                Foreground = new SolidColorBrush(TextColor),
                BorderBrush = new SolidColorBrush(BorderColor),
                FontSize = 14
            };
            // DialogResult can only be set on a window opened with ShowDialog and throws
            // otherwise. Each step is guarded separately, so a failed assignment still lets Close
            // run.
            cancelBtn.Click += (_, _) =>
            {
                Approved = false;
                try { DialogResult = false; } catch { }
                try { Close(); } catch { }
            };

            // Medium risk shares the green approve button with low risk; only "high" turns it red.
            var approveColor = risk == "high" ? HighRiskColor : LowRiskColor;
            var approveBtn = new System.Windows.Controls.Button
            {
                Content = "Выполнить",
                Width = 120,
                Height = 36,
                Background = new SolidColorBrush(approveColor),
                Foreground = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(approveColor),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14
            };
            // Mirrors the cancel handler. This is the only path that sets Approved to true.
            approveBtn.Click += (_, _) =>
            {
                Approved = true;
                try { DialogResult = true; } catch { }
                try { Close(); } catch { }
            };

            buttonPanel.Children.Add(cancelBtn);
            buttonPanel.Children.Add(approveBtn);
            panel.Children.Add(buttonPanel);

            Content = panel;
        }

        /// <summary>
        /// Returns the property only when the element is an object, the property exists and its
        /// value is a JSON string; numbers, booleans and null fall back to defaultValue.
        /// </summary>
        private static string GetStringProp(JsonElement element, string name, string defaultValue)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                return prop.GetString() ?? defaultValue;
            return defaultValue;
        }

        /// <summary>
        /// Each colour is parsed once, from its hex string, when the type is initialised. Static
        /// initialisers run before any instance exists, so the constructor can use these fields
        /// even though they are declared after it.
        /// </summary>
        private static readonly Color BgColor = (Color)ColorConverter.ConvertFromString("#252529");
        private static readonly Color TextColor = (Color)ColorConverter.ConvertFromString("#D4D4D8");
        private static readonly Color ButtonBgColor = (Color)ColorConverter.ConvertFromString("#3A3A40");
        private static readonly Color LowRiskColor = (Color)ColorConverter.ConvertFromString("#22C55E");
        private static readonly Color MediumRiskColor = (Color)ColorConverter.ConvertFromString("#FFB432");
        private static readonly Color HighRiskColor = (Color)ColorConverter.ConvertFromString("#FF5050");
        private static readonly Color BorderColor = (Color)ColorConverter.ConvertFromString("#4A4A54");
    }
}
