/*
 * Stores skills as files under a root folder: permanent skills at category/trigger.cs, drafts in
 * .draft, replaced versions in .history and deleted files in .trash. List rescans the disk on
 * every call to build the index that loads and writes look up. It excludes files that are
 * oversized, malformed, invalid, misplaced or that share a trigger. Each write first returns any
 * cached acknowledgement for its idempotency key. It then runs under an in-process lock plus a
 * named system mutex derived from the root path, which also orders other processes using that
 * root. New file content goes to a temporary file that is then moved or replaced into place.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SolbeRa.Diagnostics;

namespace SolbeRa.Skills;

public sealed class SkillStorage
{
    /// <summary>
    /// Service folders that List must not treat as categories; the match ignores case, so ".Draft"
    /// is skipped too.
    /// </summary>
    private static readonly HashSet<string> DotDirNames = new(new[] { ".draft", ".history", ".trash" }, StringComparer.OrdinalIgnoreCase);

    private readonly string _root;
    private readonly Mutex _mutex;
    private readonly object _sync = new();
    /// <summary>
    /// Acknowledgements of successful writes by idempotency key, with insertion order kept in
    /// _idempotencyOrder so the oldest key is evicted once more than 256 are held. The cache is per
    /// instance and in memory only. Writes that throw never enter it, so a retry with the same key
    /// runs the write again.
    /// </summary>
    private readonly Dictionary<string, SkillWriteAck> _idempotencyCache = new(StringComparer.Ordinal);
    private readonly List<string> _idempotencyOrder = new();
    private const int MaxIdempotencyCacheEntries = 256;
    /// <summary>
    /// Maximum number of .cs files List examines in one scan across all categories, separate from
    /// the 500-entry index cap applied afterwards.
    /// </summary>
    private const int MaxPermanentSkillsHardCap = 2000;

    /// <summary>
    /// Creates the root and the three service folders if absent. The mutex name hashes the
    /// upper-cased root path, so spellings differing only in letter case share one lock. The Global
    /// prefix makes the name visible across Windows sessions.
    /// </summary>
    public SkillStorage(string? root = null)
    {
        _root = root ?? DefaultRoot();
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(Path.Combine(_root, ".draft"));
        Directory.CreateDirectory(Path.Combine(_root, ".history"));
        Directory.CreateDirectory(Path.Combine(_root, ".trash"));
        var mutexName = "Global\\CyretecSkillsRoot_" + ShortHash(_root.ToUpperInvariant());
        _mutex = new Mutex(false, mutexName);
    }

    public static string DefaultRoot()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, "CYRETEC", "Skills");
    }

    /// <summary>
    /// First 8 bytes of the SHA-256 digest as 16 lowercase hex chars, so the mutex name has a fixed
    /// length whatever the root path.
    /// </summary>
    private static string ShortHash(string s)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        var sb = new StringBuilder();
        for (var i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Only the first ack for a key is stored; later ones are ignored. Example: after 257 distinct
    /// keys the first key is evicted, and a retry with it performs the write again.
    /// </summary>
    private void RememberIdempotent(string? idempotencyKey, SkillWriteAck ack)
    {
        if (string.IsNullOrEmpty(idempotencyKey)) return;
        lock (_sync)
        {
            if (_idempotencyCache.ContainsKey(idempotencyKey)) return;
            _idempotencyCache[idempotencyKey] = ack;
            _idempotencyOrder.Add(idempotencyKey);
            if (_idempotencyOrder.Count > MaxIdempotencyCacheEntries)
            {
                var oldest = _idempotencyOrder[0];
                _idempotencyOrder.RemoveAt(0);
                _idempotencyCache.Remove(oldest);
            }
        }
    }

    private SkillWriteAck? TryGetIdempotent(string? idempotencyKey)
    {
        if (string.IsNullOrEmpty(idempotencyKey)) return null;
        lock (_sync)
        {
            return _idempotencyCache.TryGetValue(idempotencyKey, out var ack) ? ack : null;
        }
    }

    /// <summary>
    /// Lists category folders, reads each .cs file and validates header, trigger and category. It
    /// also requires the file stem to equal the trigger and the folder to equal the category.
    /// Problems become text entries in Errors instead of exceptions, so one bad or unreadable file
    /// does not stop the scan.
    /// </summary>
    public SkillListResult List()
    {
        var result = new SkillListResult();
        var byTrigger = new Dictionary<string, List<SkillIndexEntry>>(StringComparer.Ordinal);
        long totalBytes = 0;
        var filesScanned = 0;
        IEnumerable<string> categoryDirs;
        List<string> categoryDirList;
        try
        {
            // EnumerateDirectories is lazy, so access errors may surface only while ToList walks
            // it; both stages therefore catch.
            categoryDirs = Directory
                .EnumerateDirectories(_root)
                .Where(d => !DotDirNames.Contains(Path.GetFileName(d) ?? ""));
        }
        catch (Exception ex)
        {
            result.Errors.Add("list_root_failed: " + ex.Message);
            return result;
        }

        try
        {
            categoryDirList = categoryDirs.ToList();
        }
        catch (Exception ex)
        {
            result.Errors.Add("list_root_failed: " + ex.Message);
            return result;
        }

        foreach (var categoryDir in categoryDirList)
        {
            var categoryName = Path.GetFileName(categoryDir) ?? "";
            // Symbolic links, junctions and folders whose attributes cannot be read are skipped
            // without an error entry.
            if (IsReparsePoint(categoryDir))
            {
                continue;
            }

            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(categoryDir, "*.cs").ToList();
            }
            catch (Exception ex)
            {
                result.Errors.Add($"list_category_failed({categoryName}): {ex.Message}");
                continue;
            }

            foreach (var file in files)
            {
                // Once 2000 files have been counted, every remaining file in this and later
                // categories is skipped.
                if (filesScanned >= MaxPermanentSkillsHardCap)
                {
                    result.Errors.Add("scan_truncated: exceeded hard scan cap");
                    break;
                }
                filesScanned++;

                try
                {
                    if (IsReparsePoint(file))
                    {
                        continue;
                    }
                    var info = new FileInfo(file);
                    // Files over 128 KB on disk are reported and not read.
                    if (info.Length > SkillMetadataParser.MaxFileBytes)
                    {
                        result.Errors.Add("file_too_large: " + RelativePath(file));
                        continue;
                    }

                    var raw = File.ReadAllText(file, Encoding.UTF8);
                    var parsed = SkillMetadataParser.LoadSkill(raw);
                    if (parsed.Metadata is null)
                    {
                        result.Errors.Add("malformed_header: " + RelativePath(file));
                        continue;
                    }
                    var meta = parsed.Metadata;

                    var trig = SkillMetadataParser.NormalizeTrigger(meta.Trigger);
                    if (!trig.Ok || trig.Normalized is null)
                    {
                        result.Errors.Add("invalid_trigger(" + meta.Trigger + "): " + RelativePath(file));
                        continue;
                    }
                    var cat = SkillMetadataParser.NormalizeCategory(meta.Category);
                    if (!cat.Ok || cat.Normalized is null)
                    {
                        result.Errors.Add("invalid_category(" + meta.Category + "): " + RelativePath(file));
                        continue;
                    }
                    var trigFromFile = trig.Normalized!.TrimStart('/');
                    var fileStem = Path.GetFileNameWithoutExtension(file);
                    // The stem is compared exactly, but the folder name is NFC-lowered first. For
                    // category walls and trigger /trim, Walls/trim.cs is accepted while
                    // walls/Trim.cs gives path_header_mismatch.
                    var folderNfc = NfcLowerInvariantFolder(categoryName);
                    if (!string.Equals(fileStem, trigFromFile, StringComparison.Ordinal) ||
                        !string.Equals(folderNfc, cat.Normalized, StringComparison.Ordinal))
                    {
                        result.Errors.Add("path_header_mismatch: " + RelativePath(file));
                        continue;
                    }

                    // ContentHash covers the whole file text and is what Update and DeleteToTrash
                    // compare against expectedCurrentHash; SourceHash covers only the body.
                    var bodyHash = SkillMetadataParser.ComputeBodyHash(raw);
                    // Either the header flag or the lexical scan marks the skill destructive; the
                    // scan cannot clear a header flag.
                    var destructive = meta.Destructive || SkillMetadataParser.ConservativeDestructiveScan(parsed.Body);

                    var entry = new SkillIndexEntry
                    {
                        SkillId = meta.Id,
                        Trigger = trig.Normalized!,
                        Category = cat.Normalized!,
                        Name = meta.Name,
                        Destructive = destructive,
                        ContentHash = bodyHash,
                        SourceHash = SkillMetadataParser.ComputeBodyHash(parsed.Body),
                        VerificationStatus = parsed.VerificationStatus,
                        SizeBytes = info.Length,
                        Updated = meta.Updated,
                        TestedOn = meta.TestedOn,
                    };

                    if (!byTrigger.TryGetValue(trig.Normalized!, out var list))
                    {
                        list = new List<SkillIndexEntry>();
                        byTrigger[trig.Normalized!] = list;
                    }
                    list.Add(entry);
                }
                catch (Exception ex)
                {
                    result.Errors.Add("read_failed(" + RelativePath(file) + "): " + ex.Message);
                }
            }
        }

        // A trigger found in more than one file, even in different categories, drops all of those
        // files from the index. Surviving entries then face two caps in dictionary enumeration
        // order: 500 entries and 512 KB of estimated metadata. Entries after the first cap reached
        // are cut.
        foreach (var kv in byTrigger)
        {
            if (kv.Value.Count > 1)
            {
                result.Errors.Add($"duplicate_trigger({kv.Key}): {kv.Value.Count} conflicting files excluded");
                continue;
            }
            var entry = kv.Value[0];
            var entryBytes = EstimateIndexEntryBytes(entry);
            if (result.Skills.Count >= SkillMetadataParser.MaxPermanentSkills)
            {
                result.Errors.Add("index_truncated: max permanent skills exceeded");
                break;
            }
            if (totalBytes + entryBytes > SkillMetadataParser.MaxMetadataIndexBytes)
            {
                result.Errors.Add("index_truncated: max metadata index bytes exceeded");
                break;
            }
            totalBytes += entryBytes;
            result.Skills.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// Rough index size per entry: UTF-8 bytes of its string fields plus a fixed 64. Example:
    /// 36-char id, 6-char trigger, 5-char category, 10-char name, two 64-char hashes, "promoted"
    /// (8), a 33-char timestamp and empty tested_on give 226 + 64 = 290 bytes.
    /// </summary>
    private static long EstimateIndexEntryBytes(SkillIndexEntry entry)
    {
        return Encoding.UTF8.GetByteCount(entry.SkillId)
               + Encoding.UTF8.GetByteCount(entry.Trigger)
               + Encoding.UTF8.GetByteCount(entry.Category)
               + Encoding.UTF8.GetByteCount(entry.Name)
               + Encoding.UTF8.GetByteCount(entry.ContentHash)
               + Encoding.UTF8.GetByteCount(entry.SourceHash)
               + Encoding.UTF8.GetByteCount(entry.VerificationStatus)
               + Encoding.UTF8.GetByteCount(entry.Updated)
               + Encoding.UTF8.GetByteCount(entry.TestedOn)
               + 64;
    }

    /// <summary>
    /// A failure to read attributes counts as a reparse point, so callers skip paths they cannot
    /// inspect.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Used only for error text; falls back to the full path when a relative one cannot be built.
    /// </summary>
    private string RelativePath(string fullPath)
    {
        try
        {
            return Path.GetRelativePath(_root, fullPath);
        }
        catch
        {
            return fullPath;
        }
    }

    private static string NfcLowerInvariantFolder(string folderName)
    {
        return folderName.Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Resolves the trigger through a full List scan, so a skill excluded there, for example as a
    /// duplicate, cannot be loaded even if its file exists. The file is read again afterwards, so
    /// it may have vanished or changed since the scan.
    /// </summary>
    public SkillLoadResult LoadPermanent(string normalizedTrigger)
    {
        var list = List();
        var entry = list.Skills.FirstOrDefault(s => string.Equals(s.Trigger, normalizedTrigger, StringComparison.Ordinal));
        if (entry is null) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "no permanent skill for trigger " + normalizedTrigger);
        var path = PathForPermanent(entry.Category, entry.Trigger);
        if (!File.Exists(path)) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "indexed file missing on disk: " + path);
        var raw = File.ReadAllText(path, Encoding.UTF8);
        var parsed = SkillMetadataParser.LoadSkill(raw, normalizedTrigger);
        if (parsed.Metadata is null) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "file became malformed since list(): " + path);
        var meta = parsed.Metadata;
        return new SkillLoadResult
        {
            Scope = "permanent",
            Source = raw,
            ContentHash = SkillMetadataParser.ComputeBodyHash(raw),
            SourceHash = SkillMetadataParser.ComputeBodyHash(parsed.Body),
            SkillId = meta.Id,
            DraftId = null,
            VerificationStatus = parsed.VerificationStatus,
            Metadata = MetadataToDict(meta),
        };
    }

    /// <summary>
    /// Drafts are not in List and are found only by id in .draft. Their header carries a /_draft_
    /// trigger and an empty category.
    /// </summary>
    public SkillLoadResult LoadDraft(string draftId)
    {
        ValidateDraftId(draftId);
        var path = PathForDraft(draftId);
        if (!File.Exists(path)) throw new SkillStorageException("SKILL_DRAFT_NOT_FOUND", "no draft for id " + draftId);
        var raw = File.ReadAllText(path, Encoding.UTF8);
        var parsed = SkillMetadataParser.LoadSkill(raw);
        if (parsed.Metadata is null) throw new SkillStorageException("SKILL_DRAFT_NOT_FOUND", "draft file is malformed: " + path);
        var meta = parsed.Metadata;
        return new SkillLoadResult
        {
            Scope = "draft",
            Source = raw,
            ContentHash = SkillMetadataParser.ComputeBodyHash(raw),
            SourceHash = SkillMetadataParser.ComputeBodyHash(parsed.Body),
            SkillId = meta.Id,
            DraftId = draftId,
            VerificationStatus = parsed.VerificationStatus,
            Metadata = MetadataToDict(meta),
        };
    }

    /// <summary>
    /// Header fields for callers; verified_source_hash and Extras are left out.
    /// </summary>
    private static Dictionary<string, object?> MetadataToDict(SkillMetadata meta)
    {
        return new Dictionary<string, object?>
        {
            ["id"] = meta.Id,
            ["name"] = meta.Name,
            ["category"] = meta.Category,
            ["trigger"] = meta.Trigger,
            ["params"] = meta.ParamsRaw,
            ["destructive"] = meta.Destructive,
            ["description"] = meta.Description,
            ["created"] = meta.Created,
            ["updated"] = meta.Updated,
            ["author"] = meta.Author,
            ["tested_on"] = meta.TestedOn,
            ["source_kind"] = meta.SourceKind,
        };
    }

    /// <summary>
    /// Writes or overwrites the draft for draftId, or for a new 32-hex-char id when none is given.
    /// Each call creates a fresh metadata Id and created/updated stamps, even when replacing a
    /// draft. The size limit covers source alone, before the header is added. The empty verified
    /// hash makes drafts load as unverified.
    /// </summary>
    public SkillWriteAck SaveDraft(string? idempotencyKey, string source, string name, string description, string paramsHint, bool destructive, string? draftId = null)
    {
        var existing = TryGetIdempotent(idempotencyKey);
        if (existing != null) return existing;

        if (Encoding.UTF8.GetByteCount(source) > SkillMetadataParser.MaxFileBytes)
            throw new SkillStorageException("SKILL_LIMIT_EXCEEDED", "source exceeds max file size");

        var id = string.IsNullOrEmpty(draftId) ? Guid.NewGuid().ToString("N") : draftId;
        ValidateDraftId(id);
        var now = DateTimeOffset.UtcNow.ToString("O");
        var meta = new SkillMetadata
        {
            Id = Guid.NewGuid().ToString("D"),
            Name = name,
            Category = "",
            Trigger = "/_draft_" + id,
            ParamsRaw = paramsHint,
            Destructive = destructive,
            Description = description,
            Created = now,
            Updated = now,
            SourceKind = "revit_execute_method_body",
            VerifiedSourceHash = "",
        };
        var fileText = SkillMetadataParser.Serialize(meta, source);
        var path = PathForDraft(id);
        // The lock orders threads of this instance and the named mutex orders processes sharing
        // the root.
        lock (_sync)
        {
            AcquireMutex();
            try
            {
                AtomicWriteFile(path, fileText, allowReplace: true);
            }
            finally
            {
                ReleaseMutex();
            }
        }
        // Hashed over the full file text, matching what LoadDraft reports for the same file.
        var bodyHash = SkillMetadataParser.ComputeBodyHash(fileText);
        var sourceHash = SkillMetadataParser.ComputeBodyHash(source);
        var ack = new SkillWriteAck
        {
            Success = true,
            Error = false,
            Operation = "skill_save_draft",
            DraftId = id,
            ContentHash = bodyHash,
            SourceHash = sourceHash,
            VerificationStatus = "unverified",
            SizeBytes = Encoding.UTF8.GetByteCount(fileText),
            Updated = now,
        };
        RememberIdempotent(idempotencyKey, ack);
        return ack;
    }

    /// <summary>
    /// Validates trigger and category, writes finalCode as a new permanent file, then removes the
    /// draft. The draft file's content is not read; only the arguments are written. The header
    /// records the hash of finalCode as its verified hash.
    /// </summary>
    public SkillWriteAck Promote(string? idempotencyKey, string draftId, string trigger, string category, string finalCode, string name, string description, string paramsHint, bool destructive)
    {
        var dup = TryGetIdempotent(idempotencyKey);
        if (dup != null) return dup;

        var trig = SkillMetadataParser.NormalizeTrigger(trigger);
        if (!trig.Ok || trig.Normalized is null) throw new SkillStorageException("SKILL_VALIDATION_FAILED", "invalid trigger: " + trig.Error);
        var cat = SkillMetadataParser.NormalizeCategory(category);
        if (!cat.Ok || cat.Normalized is null) throw new SkillStorageException("SKILL_VALIDATION_FAILED", "invalid category: " + cat.Error);

        if (Encoding.UTF8.GetByteCount(finalCode) > SkillMetadataParser.MaxFileBytes)
            throw new SkillStorageException("SKILL_LIMIT_EXCEEDED", "final_code exceeds max file size");

        var target = PathForPermanent(cat.Normalized!, trig.Normalized!);
        lock (_sync)
        {
            AcquireMutex();
            try
            {
                // The existence check and the write both happen under the mutex, and allowReplace
                // false makes File.Move fail if the target appears anyway, so two promotes of the
                // same trigger cannot both succeed. A trigger is unique across all categories.
                if (File.Exists(target) || List().Skills.Any(s => s.Trigger == trig.Normalized))
                    throw new SkillStorageException("SKILL_CONFLICT", "trigger already exists: " + trig.Normalized);
                var now = DateTimeOffset.UtcNow.ToString("O");
                var bodyHash = SkillMetadataParser.ComputeBodyHash(finalCode);
                var meta = new SkillMetadata
                {
                    Id = Guid.NewGuid().ToString("D"),
                    Name = name,
                    Category = cat.Normalized!,
                    Trigger = trig.Normalized!,
                    ParamsRaw = paramsHint,
                    Destructive = destructive,
                    Description = description,
                    Created = now,
                    Updated = now,
                    SourceKind = "revit_execute_method_body",
                    VerifiedSourceHash = bodyHash,
                };
                var fileText = SkillMetadataParser.Serialize(meta, finalCode);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                AtomicWriteFile(target, fileText, allowReplace: false);
                try
                {
                    // The draft id goes only through SanitizeForFileName here. A failed delete
                    // leaves the draft but does not fail the promote.
                    var draftPath = PathForDraft(draftId);
                    if (File.Exists(draftPath)) File.Delete(draftPath);
                }
                catch
                {
                    // best effort cleanup
                }
                var destructiveFinal = destructive || SkillMetadataParser.ConservativeDestructiveScan(finalCode);
                var entry = new SkillIndexEntry
                {
                    SkillId = meta.Id,
                    Trigger = trig.Normalized!,
                    Category = cat.Normalized!,
                    Name = name,
                    Destructive = destructiveFinal,
                    ContentHash = SkillMetadataParser.ComputeBodyHash(fileText),
                    SourceHash = bodyHash,
                    VerificationStatus = "promoted",
                    SizeBytes = Encoding.UTF8.GetByteCount(fileText),
                    Updated = now,
                    TestedOn = "",
                };
                var ack = SkillWriteAck.Ok("skill_promote", entry);
                RememberIdempotent(idempotencyKey, ack);
                return ack;
            }
            finally
            {
                ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Replaces the code of the permanent skill with this id only if the file's current ContentHash
    /// equals expectedCurrentHash, so edits made since confirmation cause SKILL_CONFLICT. The old
    /// file is copied to .history/id/ before being rewritten in place. Trigger, category, id and
    /// created stay fixed, and a null name, description, params or destructive keeps the old value.
    /// </summary>
    public SkillWriteAck Update(string? idempotencyKey, string skillId, string expectedCurrentHash, string finalCode, string name, string description, string paramsHint, bool? destructive)
    {
        var dup = TryGetIdempotent(idempotencyKey);
        if (dup != null) return dup;

        if (Encoding.UTF8.GetByteCount(finalCode) > SkillMetadataParser.MaxFileBytes)
            throw new SkillStorageException("SKILL_LIMIT_EXCEEDED", "final_code exceeds max file size");

        lock (_sync)
        {
            AcquireMutex();
            try
            {
                var list = List();
                var entry = list.Skills.FirstOrDefault(s => string.Equals(s.SkillId, skillId, StringComparison.Ordinal));
                if (entry is null) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "no permanent skill with id " + skillId);
                var path = PathForPermanent(entry.Category, entry.Trigger);
                if (!File.Exists(path)) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "indexed file missing: " + path);
                var existingRaw = File.ReadAllText(path, Encoding.UTF8);
                var existingHash = SkillMetadataParser.ComputeBodyHash(existingRaw);
                if (!string.Equals(existingHash, expectedCurrentHash, StringComparison.Ordinal))
                    throw new SkillStorageException("SKILL_CONFLICT", "content hash changed since confirmation; reload required");
                var parsed = SkillMetadataParser.LoadSkill(existingRaw, entry.Trigger);
                if (parsed.Metadata is null) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "existing file became malformed: " + path);
                var existingMeta = parsed.Metadata;

                var historyDir = Path.Combine(_root, ".history", SanitizeForFileName(skillId));
                Directory.CreateDirectory(historyDir);
                // History names are the UTC time to the millisecond plus the first 12 hex chars of
                // the old hash. The copy refuses to overwrite, so a name clash aborts before the
                // skill file changes.
                var histFile = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + existingHash.Substring(0, 12) + ".cs";
                File.Copy(path, Path.Combine(historyDir, histFile), overwrite: false);

                var now = DateTimeOffset.UtcNow.ToString("O");
                var bodyHash = SkillMetadataParser.ComputeBodyHash(finalCode);
                var nextMeta = new SkillMetadata
                {
                    Id = existingMeta.Id,
                    Name = name ?? existingMeta.Name,
                    Category = existingMeta.Category,
                    Trigger = existingMeta.Trigger,
                    ParamsRaw = paramsHint ?? existingMeta.ParamsRaw,
                    Destructive = destructive ?? existingMeta.Destructive,
                    Description = description ?? existingMeta.Description,
                    Created = existingMeta.Created,
                    Updated = now,
                    Author = existingMeta.Author,
                    TestedOn = existingMeta.TestedOn,
                    SourceKind = "revit_execute_method_body",
                    VerifiedSourceHash = bodyHash,
                };
                var nextText = SkillMetadataParser.Serialize(nextMeta, finalCode);
                // The path is unchanged because category and trigger are kept, so File.Replace
                // swaps the new text into the same file.
                AtomicWriteFile(path, nextText, allowReplace: true);
                var destructiveFinal = nextMeta.Destructive || SkillMetadataParser.ConservativeDestructiveScan(finalCode);
                var next = new SkillIndexEntry
                {
                    SkillId = nextMeta.Id,
                    Trigger = entry.Trigger,
                    Category = entry.Category,
                    Name = nextMeta.Name,
                    Destructive = destructiveFinal,
                    ContentHash = SkillMetadataParser.ComputeBodyHash(nextText),
                    SourceHash = bodyHash,
                    VerificationStatus = "promoted",
                    SizeBytes = Encoding.UTF8.GetByteCount(nextText),
                    Updated = now,
                    TestedOn = existingMeta.TestedOn,
                };
                var ack = SkillWriteAck.Ok("skill_update", next);
                RememberIdempotent(idempotencyKey, ack);
                return ack;
            }
            finally
            {
                ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// After the same hash check as Update, moves the file into .trash under a timestamped,
    /// sanitized id name. The skill then drops out of later List scans while its file is kept. The
    /// ack repeats the listed entry with the checked hash and a fresh updated stamp.
    /// </summary>
    public SkillWriteAck DeleteToTrash(string? idempotencyKey, string skillId, string expectedCurrentHash)
    {
        var dup = TryGetIdempotent(idempotencyKey);
        if (dup != null) return dup;

        lock (_sync)
        {
            AcquireMutex();
            try
            {
                var list = List();
                var entry = list.Skills.FirstOrDefault(s => string.Equals(s.SkillId, skillId, StringComparison.Ordinal));
                if (entry is null) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "no permanent skill with id " + skillId);
                var path = PathForPermanent(entry.Category, entry.Trigger);
                if (!File.Exists(path)) throw new SkillStorageException("SKILL_TARGET_NOT_FOUND", "indexed file missing: " + path);
                var raw = File.ReadAllText(path, Encoding.UTF8);
                var existingHash = SkillMetadataParser.ComputeBodyHash(raw);
                if (!string.Equals(existingHash, expectedCurrentHash, StringComparison.Ordinal))
                    throw new SkillStorageException("SKILL_CONFLICT", "content hash changed since confirmation; reload required");

                var trashName = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + SanitizeForFileName(skillId) + ".cs";
                var dest = Path.Combine(_root, ".trash", trashName);
                // Moving out of the category folder is the whole delete; nothing is removed from
                // disk.
                File.Move(path, dest);

                var ack = SkillWriteAck.Ok(
                    "skill_delete",
                    new SkillIndexEntry
                    {
                        SkillId = skillId,
                        Trigger = entry.Trigger,
                        Category = entry.Category,
                        Name = entry.Name,
                        Destructive = entry.Destructive,
                        ContentHash = existingHash,
                        SourceHash = entry.SourceHash,
                        VerificationStatus = entry.VerificationStatus,
                        SizeBytes = entry.SizeBytes,
                        Updated = DateTimeOffset.UtcNow.ToString("O"),
                        TestedOn = entry.TestedOn,
                    });
                RememberIdempotent(idempotencyKey, ack);
                return ack;
            }
            finally
            {
                ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Succeeds also when no draft file exists, so repeated cancels all return success.
    /// </summary>
    public SkillWriteAck CancelDraft(string? idempotencyKey, string draftId)
    {
        var dup = TryGetIdempotent(idempotencyKey);
        if (dup != null) return dup;

        ValidateDraftId(draftId);
        lock (_sync)
        {
            AcquireMutex();
            try
            {
                var path = PathForDraft(draftId);
                if (File.Exists(path)) File.Delete(path);
                var ack = new SkillWriteAck
                {
                    Success = true,
                    Error = false,
                    Operation = "skill_cancel_draft",
                    DraftId = draftId,
                };
                RememberIdempotent(idempotencyKey, ack);
                return ack;
            }
            finally
            {
                ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Example: category walls and trigger /trim give root/walls/trim.cs. Inputs must already be
    /// normalized; nothing is checked here.
    /// </summary>
    private string PathForPermanent(string normalizedCategory, string normalizedTriggerWithSlash)
    {
        var stem = normalizedTriggerWithSlash.TrimStart('/');
        return Path.Combine(_root, normalizedCategory, stem + ".cs");
    }

    private string PathForDraft(string draftId)
    {
        return Path.Combine(_root, ".draft", SanitizeForFileName(draftId) + ".cs");
    }

    /// <summary>
    /// Accepts 1 to 64 letters, digits, '-' and '_'. char.IsLetterOrDigit also admits non-ASCII
    /// letters and digits.
    /// </summary>
    private static void ValidateDraftId(string draftId)
    {
        if (string.IsNullOrEmpty(draftId) || draftId.Length > 64 || draftId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new SkillStorageException("SKILL_VALIDATION_FAILED", "invalid draft id");
        }
    }

    /// <summary>
    /// Example: "a.b/c" becomes "a_b_c"; an empty string becomes "x", so the file name is never
    /// empty.
    /// </summary>
    private static string SanitizeForFileName(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return sb.Length > 0 ? sb.ToString() : "x";
    }

    /// <summary>
    /// Trims trailing separators from the root and appends one before the prefix test, so a sibling
    /// such as Skills2 is not inside Skills. Case is ignored.
    /// </summary>
    internal bool IsUnderRoot(string path)
    {
        var root = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
    }

    private void AcquireMutex()
    {
        // The wait is limited to 10 seconds so a stuck holder in another process surfaces as a
        // write failure rather than a hang. An abandoned mutex throws from WaitOne, but this
        // thread then owns it, so it counts as acquired and the caller's finally releases it.
        bool acquired;
        try { acquired = _mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) throw new SkillStorageException("SKILL_WRITE_FAILED", "timed out waiting for Skills storage lock");
    }

    /// <summary>
    /// Release errors, for example when this thread does not own the mutex, are only logged, so
    /// they never replace an exception already leaving a write.
    /// </summary>
    private void ReleaseMutex()
    {
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (Exception ex)
        {
            BridgeLog.Warn("skill-storage", "mutex release failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the bytes to a uniquely named temp file beside the target and flushes them to disk
    /// before swapping it in. With allowReplace and an existing target, File.Replace swaps
    /// contents; otherwise File.Move is used, which throws if the target exists. The temp name ends
    /// in .tmp, so it does not match the *.cs scan, and the finally block removes a leftover after
    /// a failed swap.
    /// </summary>
    private static void AtomicWriteFile(string path, string content, bool allowReplace)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var data = Encoding.UTF8.GetBytes(content);
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            fs.Write(data, 0, data.Length);
            fs.Flush(flushToDisk: true);
        }
        try
        {
            if (allowReplace && File.Exists(path))
            {
                File.Replace(tmp, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        finally
        {
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch
            {
            }
        }
    }
}
