/*
 * Shows a modal confirmation dialog for one skill write request and returns the user's choice,
 * echoing the request's challenge id. Any exception while building, owning or showing the dialog
 * is logged and returned as not approved, also with the same challenge id.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using SolbeRa.Diagnostics;

namespace SolbeRa.Skills;

/// <summary>
/// Модальный диалог подтверждения записи навыка. Ошибка показа диалога
/// считается отказом без изменений.
/// </summary>
public sealed class SkillConfirmationService : ISkillConfirmationService
{
    public SkillConfirmResult Confirm(SkillConfirmRequest request)
    {
        // Serializing and re-parsing turns the request into a JsonElement with snake_case keys,
        // the names WriteConfirmDialog reads.
        var optionsJson = JsonSerializer.Serialize(new
        {
            operation_label = request.OperationLabel,
            summary = request.Summary,
            risk_level = request.RiskLevel,
            target_label = request.TargetLabel,
        });
        using var doc = JsonDocument.Parse(optionsJson);
        // Clone detaches the element from the JsonDocument, so it stays readable after the
        // document is disposed when the method ends.
        var root = doc.RootElement.Clone();

        var dialog = new UI.WriteConfirmDialog(root);
        try
        {
            // MainWindowHandle is zero when the process has no main window; the dialog is then
            // shown without an owner.
            var parentHwnd = Process.GetCurrentProcess().MainWindowHandle;
            if (parentHwnd != IntPtr.Zero)
            {
                new System.Windows.Interop.WindowInteropHelper(dialog).Owner = parentHwnd;
            }
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            BridgeLog.Warn("skill-confirm", $"dialog error: {ex.Message}");
            return new SkillConfirmResult { Approved = false, ChallengeId = request.ChallengeId };
        }

        // ShowDialog blocks until the dialog closes, so Approved holds the final choice here.
        return new SkillConfirmResult
        {
            Approved = dialog.Approved,
            ChallengeId = request.ChallengeId,
        };
    }
}
