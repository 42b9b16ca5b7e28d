/*
 * Tests skill storage through the panel bridge's JSON messages, and tests the metadata parser
 * directly. Each test gets a bridge over a fresh skills folder. Call serializes an anonymous
 * message, passes it to Handle, and returns either the result object or the whole error answer,
 * whose code field the tests read. The lifecycle test follows one skill from draft through
 * promotion, update and deletion, checking idempotent saves, case-folded triggers and hash-checked
 * conflicts. The other tests cover trigger and category normalisation and the header that stores
 * metadata and a body hash in comment lines.
 */
using System.Text.Json;
using SolbeRa.Rpc;
using SolbeRa.Skills;

namespace Telveren.Tests;

public class SkillTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly PanelBridge _bridge;

    public SkillTests()
    {
        // Storage lives under the test folder's skills subfolder, whose .draft and .trash folders
        // the lifecycle test inspects.
        _bridge = new PanelBridge("2026", "", "machine", "", new SkillStorage(_temp.Sub("skills")), new SkillConfirmationService());
    }

    public void Dispose() => _temp.Dispose();

    // The method's result, or the error answer as it stands.
    private JsonElement Call(object message)
    {
        // Clone copies the element out of the document, which is disposed when the method returns.
        using var answer = JsonDocument.Parse(_bridge.Handle(JsonSerializer.Serialize(message)));
        var root = answer.RootElement;
        return (root.GetProperty("type").GetString() == "error" ? root : root.GetProperty("result")).Clone();
    }

    private static string S(JsonElement element, string name) => element.GetProperty(name).GetString();

    [Fact]
    public void ASkillGoesFromDraftToPermanentToTrashThroughTheBridge()
    {
        // The first save under key k1 creates a draft; the replay with the same key and different
        // content returns the same draft id instead of a new draft.
        var draft = Call(new { type = "skill_save_draft", idempotency_key = "k1", source = "return doc.Title;", name = "Имя модели", description = "", params_hint = "", destructive = false });
        string draftId = S(draft, "draft_id");
        var replay = Call(new { type = "skill_save_draft", idempotency_key = "k1", source = "other", name = "other" });
        Assert.Equal(draftId, S(replay, "draft_id"));
        Assert.Contains("return doc.Title;", S(Call(new { type = "skill_load", draft_id = draftId }), "source"));

        // Promotion takes a mixed-case trigger and category, and the list later shows both in
        // lower case.
        var promoted = Call(new { type = "skill_promote", draft_id = draftId, trigger = "/Model.Name", category = "Info", final_code = "return doc.Title;", name = "Имя модели" });
        Assert.Equal("promoted", S(promoted, "verification_status"));
        // Promoting the same draft again under a trigger that differs only in case conflicts, and
        // loading the draft fails because promotion consumed it.
        var elsewhere = new { type = "skill_promote", draft_id = draftId, trigger = "/model.name", category = "Other", final_code = "return 1;", name = "n" };
        Assert.Equal("SKILL_CONFLICT", S(Call(elsewhere), "code"));
        Assert.Equal("SKILL_DRAFT_NOT_FOUND", S(Call(new { type = "skill_load", draft_id = draftId }), "code"));

        var list = Call(new { type = "skill_list" });
        // The errors array is expected empty here.
        Assert.Empty(list.GetProperty("errors").EnumerateArray());
        var entry = Assert.Single(list.GetProperty("skills").EnumerateArray().ToList());
        Assert.Equal(("/model.name", "info"), (S(entry, "trigger"), S(entry, "category")));
        string skillId = S(entry, "skill_id");
        var loaded = Call(new { type = "skill_load", trigger = "/model.name" });
        Assert.Equal(("permanent", skillId), (S(loaded, "scope"), S(loaded, "skill_id")));
        // Lookup by trigger ignores case, but a trigger without a leading slash fails validation
        // instead of matching.
        Assert.Equal(skillId, S(Call(new { type = "skill_load", trigger = "/Model.NAME" }), "skill_id"));
        Assert.Equal("SKILL_VALIDATION_FAILED", S(Call(new { type = "skill_load", trigger = "model.name" }), "code"));

        // A stale expected hash is refused as SKILL_CONFLICT; the hash from the last load is
        // accepted, and the update keeps the promoted name.
        var stale = Call(new { type = "skill_update", skill_id = skillId, expected_current_hash = new string('0', 64), final_code = "return doc.PathName;" });
        Assert.Equal("SKILL_CONFLICT", S(stale, "code"));
        var updated = Call(new { type = "skill_update", skill_id = skillId, expected_current_hash = S(loaded, "content_hash"), final_code = "return doc.PathName;" });
        Assert.Equal("Имя модели", S(updated.GetProperty("entry"), "name"));
        Assert.Contains("return doc.PathName;", S(Call(new { type = "skill_load", trigger = "/model.name" }), "source"));

        // Delete needs the hash returned by the update, not the earlier one, and the file ends up
        // in .trash.
        Assert.True(Call(new { type = "skill_delete", skill_id = skillId, expected_current_hash = S(updated, "content_hash") }).GetProperty("success").GetBoolean());
        Assert.Empty(Call(new { type = "skill_list" }).GetProperty("skills").EnumerateArray());
        Assert.Single(Directory.GetFiles(Path.Combine(_temp.Path, "skills", ".trash")));

        // A draft saved without an idempotency key can be cancelled, which leaves .draft empty.
        var second = Call(new { type = "skill_save_draft", source = "return 1;", name = "n" });
        Call(new { type = "skill_cancel_draft", draft_id = S(second, "draft_id") });
        Assert.Empty(Directory.GetFiles(Path.Combine(_temp.Path, "skills", ".draft")));
        // An unknown message type answers SKILL_UNKNOWN_OPERATION.
        Assert.Equal("SKILL_UNKNOWN_OPERATION", S(Call(new { type = "skill_rename" }), "code"));
    }

    [Fact]
    public void NormalisationLowercasesSafeNamesAndRefusesUnsafeLongOrReservedOnes()
    {
        // Each raw trigger maps to the error the normaliser must return. For example, /Con.txt has
        // a reserved Windows device name as its base, and 65 letters after the slash are too long.
        var refused = new Dictionary<string, string>
        {
            ["my"] = "missing_leading_slash", ["/"] = "empty", ["/.."] = "dot_segment", ["/a."] = "trailing_dot_or_space",
            ["/a\\b"] = "path_separator", ["/a\tb"] = "control_chars", ["/привет"] = "invalid_chars",
            ["/Con.txt"] = "reserved_windows_name", ["/Stop"] = "reserved_command", ["/" + new string('a', 65)] = "too_long",
        };
        foreach (var (raw, error) in refused) Assert.Equal(error, SkillMetadataParser.NormalizeTrigger(raw).Error);
        // Accepted triggers are lowercased and may keep dots and hyphens.
        Assert.Equal("/my.skill-1", SkillMetadataParser.NormalizeTrigger("/My.Skill-1").Normalized);
        Assert.Equal("info", SkillMetadataParser.NormalizeCategory("Info").Normalized);
        // Categories have their own checks: ..Draft is reserved, and spaces and slashes are
        // refused.
        Assert.Equal("reserved_category", SkillMetadataParser.NormalizeCategory("..Draft").Error);
        Assert.Equal("invalid_chars", SkillMetadataParser.NormalizeCategory("a b").Error);
        Assert.Equal("path_separator", SkillMetadataParser.NormalizeCategory("a/b").Error);
    }

    [Fact]
    public void HeaderRoundTripsAndTheBodyHashDecidesVerification()
    {
        // The verified hash is computed over body, so the header vouches for exactly that body.
        var meta = new SkillMetadata
        {
            Id = "1", Name = "Имя", Category = "info", Trigger = "/t", Destructive = true,
            SourceKind = SkillMetadataParser.SupportedSourceKind, VerifiedSourceHash = SkillMetadataParser.ComputeBodyHash("body"),
        };
        // Unknown header keys are kept in Extras and must survive the round trip.
        meta.Extras["owner"] = "bim";
        // Loading yields body, and reserializing that gives this same text, so Serialize produces
        // identical output for body and body with trailing blank lines.
        string text = SkillMetadataParser.Serialize(meta, "body\n\n");

        var parsed = SkillMetadataParser.LoadSkill(text);
        Assert.True(parsed.Usable);
        Assert.Equal(("promoted", "body"), (parsed.VerificationStatus, parsed.Body));
        Assert.Equal("bim", parsed.Metadata.Extras["owner"]);
        Assert.Equal(text, SkillMetadataParser.Serialize(parsed.Metadata, parsed.Body));

        // An edited body no longer matches the stored hash, so the skill reads as
        // modified_external instead of promoted.
        Assert.Equal("modified_external", SkillMetadataParser.LoadSkill(text.Replace("\nbody", "\nedited")).VerificationStatus);
        Assert.Equal("unsupported_source_kind", SkillMetadataParser.LoadSkill(text.Replace(SkillMetadataParser.SupportedSourceKind, "python")).Reason);
        // Only the literal true sets Destructive; yes parses as false rather than failing the
        // header.
        Assert.False(SkillMetadataParser.ParseHeader(text.Replace("// @destructive: true", "// @destructive: yes")).Destructive);
        // The header must open the text, close with the END-META line and carry a name; otherwise
        // ParseHeader returns null.
        Assert.Null(SkillMetadataParser.ParseHeader("using System;\n" + text));
        Assert.Null(SkillMetadataParser.ParseHeader(text.Replace("// @END-META", "")));
        Assert.Null(SkillMetadataParser.ParseHeader(text.Replace("// @name: Имя", "")));
    }
}
