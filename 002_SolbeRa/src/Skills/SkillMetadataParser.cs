/*
 * Parses, validates and writes the skill file format: "// @key: value" lines between a start
 * marker and an end marker, followed by the method body. The Normalize functions turn triggers,
 * categories and display names into canonical form and report problems as short error codes in a
 * NormalizationResult. LoadSkill chains ParseHeader, ExtractBody and ComputeVerificationStatus.
 * Serialize writes the form those two readers accept. Body hashes trim LF at both ends, so a body
 * that goes through Serialize and ExtractBody keeps its hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeRa.Skills;

/// <summary>
/// Outcome of LoadSkill. Usable is true only when the header parsed and its source kind is
/// supported; Reason is then empty, otherwise it holds empty_content, malformed_header or
/// unsupported_source_kind.
/// </summary>
public sealed class SkillParseResult
{
    public SkillMetadata? Metadata { get; set; }
    public string Body { get; set; } = "";
    public string VerificationStatus { get; set; } = "unverified";
    public bool Usable { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// Either Ok with Normalized set, or not Ok with an error code in Error. The private constructor
/// leaves Success and Fail as the factories. default(NormalizationResult) still reads as not Ok
/// with both strings null.
/// </summary>
public readonly struct NormalizationResult
{
    public bool Ok { get; }
    public string? Normalized { get; }
    public string? Error { get; }

    private NormalizationResult(bool ok, string? normalized, string? error)
    {
        Ok = ok;
        Normalized = normalized;
        Error = error;
    }

    internal static NormalizationResult Success(string normalized)
        => new(true, normalized, null);
    internal static NormalizationResult Fail(string error)
        => new(false, null, error);
}

/// <summary>
/// Pure parser/validator for the @CYRETEC-SKILL metadata format defined in
/// the v1 contract. No Revit/WPF dependencies - runs on any host.
/// </summary>
public static class SkillMetadataParser
{
    public const string SupportedSourceKind = "revit_execute_method_body";

    public const int TriggerBodyMinLen = 1;
    public const int TriggerBodyMaxLen = 64;
    public const int CategoryMinLen = 1;
    public const int CategoryMaxLen = 32;
    public const int DisplayNameMinLen = 1;
    public const int DisplayNameMaxLen = 120;
    public const int DescriptionMaxLen = 1000;
    public const int ParamsHintMaxLen = 1000;
    /// <summary>
    /// Index cap applied by SkillStorage.List; entries past it are reported as index_truncated.
    /// </summary>
    public const int MaxPermanentSkills = 500;
    /// <summary>
    /// Compared with on-disk file length when listing and with the UTF-8 byte count of code passed
    /// to SkillStorage writes.
    /// </summary>
    public const int MaxFileBytes = 131072;           // 128 KB
    public const int MaxMetadataIndexBytes = 524288;  // 512 KB

    /// <summary>
    /// Matches the start marker line with or without a version suffix such as v1. Only whitespace
    /// may surround it.
    /// </summary>
    private static readonly Regex StartMetaRe = new(
        @"^\s*//\s*@CYRETEC-SKILL(\s+v\d+)?\s*$",
        RegexOptions.Compiled
    );

    private static readonly Regex EndMetaRe = new(
        @"^\s*//\s*@END-META\s*$",
        RegexOptions.Compiled
    );

    /// <summary>
    /// Строка заголовка: "// @key: value". Ключи case-insensitive.
    /// Значение может содержать ":" (например @created: 2026-05-22T10:30).
    /// </summary>
    private static readonly Regex HeaderLineRe = new(
        @"^\s*//\s*@(?<key>[A-Za-z_][A-Za-z0-9_]*)\s*:\s*(?<value>.*?)\s*$",
        RegexOptions.Compiled
    );

    /// <summary>
    /// SkillStorage keeps its draft, history and trash folders under the same root as categories,
    /// so these names are refused. NormalizeCategory checks both the name and the name with dots
    /// trimmed.
    /// </summary>
    private static readonly HashSet<string> ReservedCategoryNames = new(
        new[] { "draft", "history", "trash", ".draft", ".history", ".trash" },
        StringComparer.Ordinal
    );

    private static readonly HashSet<string> WindowsReservedBasenames =
        BuildWindowsReservedBasenames();

    /// <summary>
    /// Yields 22 lowercase device names: con, prn, aux, nul, com1 to com9 and lpt1 to lpt9.
    /// Lowercase works because callers test them only against already lowercased text.
    /// </summary>
    private static HashSet<string> BuildWindowsReservedBasenames()
    {
        var set = new HashSet<string>(StringComparer.Ordinal)
        {
            "con", "prn", "aux", "nul",
        };
        for (var i = 1; i <= 9; i++)
        {
            set.Add($"com{i.ToString(CultureInfo.InvariantCulture)}");
            set.Add($"lpt{i.ToString(CultureInfo.InvariantCulture)}");
        }
        return set;
    }

    /// <summary>
    /// Trigger bodies that NormalizeTrigger refuses as reserved_command, together with any
    /// caller-supplied extras.
    /// </summary>
    private static readonly HashSet<string> ReservedBuilderCommands = new(
        new[]
        {
            "шаблон", "skill", "template", "запись", "всё", "все",
            "стоп", "stop", "отмена", "выход", "exit", "done", "готово",
        },
        StringComparer.Ordinal
    );

    /// <summary>
    /// Safe-subset trigger/category regex per v1 contract:
    /// lowercase ASCII letters, digits, '_', '.', '-'. Case-insensitive
    /// input is normalized to lowercase before being tested against this
    /// regex.
    /// </summary>
    private static readonly Regex SafeTriggerCategoryCharsRe = new(
        @"^[a-z0-9_.\-]+$",
        RegexOptions.Compiled
    );

    /// <summary>
    /// Canonical form for triggers and categories: NFC composition, then invariant lowercasing.
    /// Differently composed or cased inputs then compare equal ordinally.
    /// </summary>
    private static string NfcLower(string s)
    {
        return s.Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Uses the part before the first dot. So "nul", "nul.txt" and "com1.old" are reserved while
    /// "console" is not.
    /// </summary>
    private static bool IsWindowsReserved(string normalizedBody)
    {
        var dot = normalizedBody.IndexOf('.');
        var basename = dot >= 0 ? normalizedBody.Substring(0, dot) : normalizedBody;
        return WindowsReservedBasenames.Contains(basename);
    }

    /// <summary>
    /// Any char below 0x20, tab and newlines included, and DEL counts as a control character.
    /// </summary>
    private static bool HasControlChars(string s)
    {
        foreach (var ch in s)
        {
            if (ch < 0x20 || ch == 0x7F) return true;
        }
        return false;
    }

    private static bool HasPathSeparator(string s)
        => s.IndexOf('/') >= 0 || s.IndexOf('\\') >= 0;

    /// <summary>
    /// Tests the input as given, before normalization, so a trailing dot or space is refused rather
    /// than silently trimmed.
    /// </summary>
    private static bool CheckRawTrailing(string raw)
        => raw.EndsWith(".", StringComparison.Ordinal)
        || raw.EndsWith(" ", StringComparison.Ordinal);

    /// <summary>
    /// Takes "/" plus a body and returns "/" plus the canonical body; checks run in order and the
    /// first failure wins. Separators, control chars and trailing dot or space are tested on the
    /// raw body. Length, the safe-char pattern and the reserved names are tested on the NFC-lowered
    /// one. Example: "/Com1.bak" lowers to "com1.bak", whose part before the dot is com1, so it
    /// fails with reserved_windows_name; "/Walls" succeeds as "/walls".
    /// </summary>
    public static NormalizationResult NormalizeTrigger(
        string raw,
        IEnumerable<string>? extraReserved = null
    )
    {
        if (string.IsNullOrEmpty(raw)) return NormalizationResult.Fail("empty");
        if (raw[0] != '/') return NormalizationResult.Fail("missing_leading_slash");
        var body = raw.Substring(1);
        if (body.Length == 0) return NormalizationResult.Fail("empty");
        // "." / ".." bodies are always rejected (dot-segment)
        if (body == "." || body == "..") return NormalizationResult.Fail("dot_segment");
        // derived body ends in "." or " "
        if (CheckRawTrailing(body)) return NormalizationResult.Fail("trailing_dot_or_space");
        if (HasPathSeparator(body)) return NormalizationResult.Fail("path_separator");
        if (HasControlChars(body)) return NormalizationResult.Fail("control_chars");

        var normalized = NfcLower(body);
        if (normalized.Length < TriggerBodyMinLen) return NormalizationResult.Fail("too_short");
        if (normalized.Length > TriggerBodyMaxLen) return NormalizationResult.Fail("too_long");
        if (!SafeTriggerCategoryCharsRe.IsMatch(normalized))
            return NormalizationResult.Fail("invalid_chars");
        if (IsWindowsReserved(normalized)) return NormalizationResult.Fail("reserved_windows_name");

        // A fresh set per call keeps caller extras out of the shared list. Extras are lowered the
        // same way and lose leading slashes, so "/Help" and "help" reserve the same body.
        var reserved = new HashSet<string>(ReservedBuilderCommands, StringComparer.Ordinal);
        if (extraReserved != null)
        {
            foreach (var r in extraReserved)
            {
                reserved.Add(NfcLower(r).TrimStart('/'));
            }
        }
        if (reserved.Contains(normalized))
            return NormalizationResult.Fail("reserved_command");

        return NormalizationResult.Success("/" + normalized);
    }

    /// <summary>
    /// Same pipeline as NormalizeTrigger but with no leading slash, a 32-char limit and a result
    /// without a slash. Example: ".Draft" passes the character checks as ".draft", then trims to
    /// "draft", which is reserved, so it fails with reserved_category.
    /// </summary>
    public static NormalizationResult NormalizeCategory(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return NormalizationResult.Fail("empty");
        // bare "." / ".." always rejected (dot-segment)
        if (raw == "." || raw == "..") return NormalizationResult.Fail("dot_segment");
        // raw category ends in "." or " "
        if (CheckRawTrailing(raw)) return NormalizationResult.Fail("trailing_dot_or_space");
        if (HasPathSeparator(raw)) return NormalizationResult.Fail("path_separator");
        if (HasControlChars(raw)) return NormalizationResult.Fail("control_chars");

        var normalized = NfcLower(raw);
        if (normalized.Length < CategoryMinLen) return NormalizationResult.Fail("too_short");
        if (normalized.Length > CategoryMaxLen) return NormalizationResult.Fail("too_long");
        if (!SafeTriggerCategoryCharsRe.IsMatch(normalized))
            return NormalizationResult.Fail("invalid_chars");
        if (IsWindowsReserved(normalized))
            return NormalizationResult.Fail("reserved_windows_name");
        var noDot = normalized.Trim('.');
        if (ReservedCategoryNames.Contains(noDot) || ReservedCategoryNames.Contains(normalized))
            return NormalizationResult.Fail("reserved_category");

        return NormalizationResult.Success(normalized);
    }

    /// <summary>
    /// Display names may hold any characters except control chars and are not lowercased. Only
    /// outer whitespace is trimmed, then NFC applied, so "  Walls  " yields "Walls" and length is
    /// counted after trimming.
    /// </summary>
    public static NormalizationResult NormalizeDisplayName(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Trim().Length == 0)
            return NormalizationResult.Fail("empty");
        var trimmed = raw.Trim().Normalize(NormalizationForm.FormC);
        if (HasControlChars(trimmed)) return NormalizationResult.Fail("control_chars");
        if (trimmed.Length < DisplayNameMinLen) return NormalizationResult.Fail("too_short");
        if (trimmed.Length > DisplayNameMaxLen) return NormalizationResult.Fail("too_long");
        return NormalizationResult.Success(trimmed);
    }

    /// <summary>
    /// First-token slash-command match: the first whitespace-delimited
    /// token of <paramref name="message"/>, after trim(), must start
    /// with '/' and normalize() to exactly <paramref name="normalizedTrigger"/>.
    /// Mid-sentence slashes never match.
    /// </summary>
    public static bool TriggerMatchesFirstToken(string message, string normalizedTrigger)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var trimmed = message.Trim();
        if (trimmed.Length == 0) return false;
        // A null separator array splits on any whitespace, so a tab or newline also ends the first
        // token.
        var tokens = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return false;
        var first = tokens[0];
        if (first.Length == 0 || first[0] != '/') return false;
        // The token is normalized like a stored trigger, so "/WALLS" matches "/walls". A token
        // that fails normalization, such as a reserved command, never matches.
        var norm = NormalizeTrigger(first);
        if (!norm.Ok || norm.Normalized == null) return false;
        return string.Equals(
            norm.Normalized,
            normalizedTrigger,
            StringComparison.Ordinal
        );
    }

    /// <summary>
    /// SHA-256 hex of the UTF-8 encoded body. Trims leading and trailing
    /// newlines before hashing so extractor/reserializer drift cannot change the hash.
    /// </summary>
    public static string ComputeBodyHash(string body)
    {
        // Only LF is trimmed; spaces, tabs and CR at either end stay in the hashed text. A null
        // body hashes like the empty string.
        var trimmed = (body ?? "").Trim('\n');
        var bytes = Encoding.UTF8.GetBytes(trimmed);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// An empty stored hash means no verified source and yields unverified; otherwise the current
    /// body hash picks promoted or modified_external. SkillStorage stores the hash of the code it
    /// writes on promote and update, so a later hand edit of the body gives modified_external.
    /// </summary>
    public static string ComputeVerificationStatus(SkillMetadata metadata, string body)
    {
        if (string.IsNullOrEmpty(metadata.VerifiedSourceHash)) return "unverified";
        return string.Equals(
            ComputeBodyHash(body),
            metadata.VerifiedSourceHash,
            StringComparison.Ordinal
        ) ? "promoted" : "modified_external";
    }

    /// <summary>
    /// Read the assistant header (everything between the v1 start/end
    /// marker lines) from <paramref name="content"/>. Returns null if
    /// the start/end markers are missing/unbalanced or the header lacks
    /// the required <c>trigger</c> and <c>name</c> fields.
    /// </summary>
    public static SkillMetadata? ParseHeader(string content)
    {
        if (string.IsNullOrEmpty(content)) return null;
        var lines = SplitLines(content);
        var meta = new SkillMetadata();
        var inMeta = false;
        var closed = false;

        foreach (var line in lines)
        {
            if (!inMeta)
            {
                // Before the start marker only blank lines are allowed; any other text makes the
                // whole file malformed.
                if (StartMetaRe.IsMatch(line)) { inMeta = true; continue; }
                if (line.Trim().Length == 0) continue; // allow leading blank lines
                return null;
            }
            // inside meta block
            if (EndMetaRe.IsMatch(line)) { closed = true; break; }
            var m = HeaderLineRe.Match(line);
            // Lines inside the block that are not key/value lines, such as plain comments, are
            // skipped.
            if (!m.Success) continue;
            // Keys are lowercased, so "@Trigger" and "@trigger" fill the same field. A repeated
            // key keeps its last value, and unknown keys go to Extras under the lowercased name.
            var key = m.Groups["key"].Value.ToLowerInvariant();
            var value = m.Groups["value"].Value;
            switch (key)
            {
                case "id": meta.Id = value; break;
                case "name": meta.Name = value; break;
                case "category": meta.Category = value; break;
                case "trigger": meta.Trigger = value; break;
                case "params": meta.ParamsRaw = value; break;
                case "destructive":
                    // Only "true" in any case, with outer spaces allowed, sets the flag; values
                    // such as yes or 1 give false.
                    meta.Destructive =
                        string.Equals(value.Trim().ToLowerInvariant(), "true", StringComparison.Ordinal);
                    break;
                case "description": meta.Description = value; break;
                case "created": meta.Created = value; break;
                case "updated": meta.Updated = value; break;
                case "author": meta.Author = value; break;
                case "tested_on": meta.TestedOn = value; break;
                case "source_kind": meta.SourceKind = value; break;
                case "verified_source_hash": meta.VerifiedSourceHash = value; break;
                default:
                    meta.Extras[key] = value;
                    break;
            }
        }

        // Rejects a start marker with no end marker, and a header without a non-empty trigger or
        // name.
        if (!inMeta || !closed) return null;
        if (string.IsNullOrEmpty(meta.Trigger) || string.IsNullOrEmpty(meta.Name)) return null;
        return meta;
    }

    /// <summary>
    /// Return the body of <paramref name="content"/> = the text after
    /// the v1 end marker. Leading blank lines are trimmed.
    /// </summary>
    public static string ExtractBody(string content)
    {
        var lines = SplitLines(content);
        for (var i = 0; i < lines.Count; i++)
        {
            // The start marker is not looked for here; the first line matching the end marker
            // wins.
            if (EndMetaRe.IsMatch(lines[i]))
            {
                // Lines are rejoined with LF, so CRLF input comes back with LF endings and without
                // its final newline.
                var rest = string.Join("\n", lines.Skip(i + 1));
                return rest.TrimStart('\n');
            }
        }
        return "";
    }

    /// <summary>
    /// Stages stop at the first failure. Only an unsupported source kind still returns parsed
    /// metadata and body, marked unusable.
    /// </summary>
    public static SkillParseResult LoadSkill(string content, string? trigger = null)
    {
        if (string.IsNullOrEmpty(content))
        {
            return new SkillParseResult
            {
                Metadata = null,
                Body = "",
                VerificationStatus = "unverified",
                Usable = false,
                Reason = "empty_content",
            };
        }

        var meta = ParseHeader(content);
        if (meta == null)
        {
            return new SkillParseResult
            {
                Metadata = null,
                Body = "",
                VerificationStatus = "unverified",
                Usable = false,
                Reason = "malformed_header",
            };
        }

        var body = ExtractBody(content);
        if (!meta.SourceKindSupported)
        {
            return new SkillParseResult
            {
                Metadata = meta,
                Body = body,
                VerificationStatus = "unverified",
                Usable = false,
                Reason = "unsupported_source_kind",
            };
        }

        var status = ComputeVerificationStatus(meta, body);
        return new SkillParseResult
        {
            Metadata = meta,
            Body = body,
            VerificationStatus = status,
            Usable = true,
            Reason = "",
        };
    }

    /// <summary>
    /// Writes the known keys in fixed order, empty values included, then Extras, the end marker,
    /// one blank line, and the body with trailing LF removed plus one LF. Example: body
    /// "\n\ncode\n" is written after the blank line as "\n\ncode" and "\n". ExtractBody then drops
    /// three leading empty lines and returns "code", which hashes the same as the original after LF
    /// trimming.
    /// </summary>
    public static string Serialize(SkillMetadata meta, string body)
    {
        var sb = new StringBuilder();
        sb.Append("// @CYRETEC-SKILL v1\n");
        sb.Append("// @id: ").Append(meta.Id).Append('\n');
        sb.Append("// @name: ").Append(meta.Name).Append('\n');
        sb.Append("// @category: ").Append(meta.Category).Append('\n');
        sb.Append("// @trigger: ").Append(meta.Trigger).Append('\n');
        sb.Append("// @params: ").Append(meta.ParamsRaw).Append('\n');
        sb.Append("// @destructive: ").Append(meta.Destructive ? "true" : "false").Append('\n');
        sb.Append("// @description: ").Append(meta.Description).Append('\n');
        sb.Append("// @created: ").Append(meta.Created).Append('\n');
        sb.Append("// @updated: ").Append(meta.Updated).Append('\n');
        sb.Append("// @author: ").Append(meta.Author).Append('\n');
        sb.Append("// @tested_on: ").Append(meta.TestedOn).Append('\n');
        sb.Append("// @source_kind: ").Append(meta.SourceKind).Append('\n');
        sb.Append("// @verified_source_hash: ")
            .Append(meta.VerifiedSourceHash).Append('\n');
        // Extras keys were lowercased during parsing, so a parse then serialize writes them
        // lowercased.
        foreach (var kv in meta.Extras)
        {
            sb.Append("// @").Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
        }
        sb.Append("// @END-META\n");
        // ensure exactly one separating newline before body
        sb.Append('\n');
        sb.Append((body ?? "").TrimEnd('\n'));
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Conservative lexical destructive scan over a body. Used by callers
    /// when writing back a skill to detect potential unintended destructive
    /// content the user did not flag.
    /// </summary>
    public static bool ConservativeDestructiveScan(string body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        string[] needles =
        {
            ".Delete(", ".DeleteElements(", "Document.Delete",
            ".Erase(", ".Remove(", "File.Delete",
            "Directory.Delete", "PurgeUnused",
        };
        foreach (var n in needles)
        {
            // Matching is ordinal substring search, so a needle inside a comment or string literal
            // counts too. "list.Remove(x)" flags the body, while lowercase "file.delete" does not.
            if (body.IndexOf(n, StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: "a\r\nb\rc\n" becomes ["a", "b", "c"], and "a\n\n" becomes ["a", ""]. Only the
    /// entry produced by the final LF is dropped.
    /// </summary>
    private static List<string> SplitLines(string content)
    {
        if (content.Length == 0) return new List<string>();
        // Normalize CRLF and lone CR to LF before splitting.
        var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
        var split = normalized.Split('\n');
        // drop the empty entry produced by a trailing '\n'
        var list = new List<string>(split);
        if (list.Count > 0 && list[^1].Length == 0 && normalized.EndsWith("\n", StringComparison.Ordinal))
            list.RemoveAt(list.Count - 1);
        return list;
    }
}
