/*
 * Holds the two ordinal name sets of skill bridge operations: those that change skill files and
 * those that only read. Case must match exactly.
 */
using System;
using System.Collections.Generic;

namespace SolbeRa.Skills;

internal static class SkillBridgeMethods
{
    internal static readonly HashSet<string> Writes = new(
        new[]
        {
            "skill_save_draft",
            "skill_promote",
            "skill_update",
            "skill_delete",
            "skill_cancel_draft",
        },
        StringComparer.Ordinal
    );

    internal static readonly HashSet<string> ReadOnly = new(
        new[]
        {
            "skill_list",
            "skill_load",
            "skill_confirm",
        },
        StringComparer.Ordinal
    );

}
