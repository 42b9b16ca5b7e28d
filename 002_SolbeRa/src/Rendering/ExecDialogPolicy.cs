using System;

namespace SolbeRa.Rendering
{
    /// <summary>
    /// Gate for the opt-in "auto-cancel known prompt" list. The configured CSV
    /// holds exact DialogId strings, compared case-insensitively; empty and
    /// "*" entries are ignored.
    /// </summary>
    internal static class ExecDialogPolicy
    {
        internal static bool ShouldAutoCancel(string dialogId, string configuredIds)
        {
            if (string.IsNullOrWhiteSpace(dialogId) || string.IsNullOrWhiteSpace(configuredIds)) return false;
            foreach (var raw in configuredIds.Split(','))
            {
                var token = raw.Trim();
                // Skipping "*" means a wildcard can never cancel every dialog; only exact ids
                // match.
                if (token.Length == 0 || token == "*") continue;
                // Both sides are trimmed, so " ABC " in the list matches a dialog id "abc".
                if (string.Equals(token, dialogId.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
