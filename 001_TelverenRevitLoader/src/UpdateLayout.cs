/*
 * Manages a versioned payload store beside the loader through small pointer and state files and
 * decides which folder a cold start loads. The host calls RecoverInterruptedTrial,
 * ApplyPendingUpdate, ResolvePayloadDir, ArmStartupSentinel and ConfirmHealthyStartup in that
 * order, each reading and rewriting the same files. A promoted payload stays a trial until two
 * healthy cold starts make it last-known-good; a start that leaves the sentinel armed is rolled
 * back and its manifest recorded as rejected. Writes use WriteTextAtomic or directory moves, and
 * failures come back as UpdateResult values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Telveren.Revit.Loader
{
    /// <summary>
    /// Pure, Revit-free update contract for the loader payload.
    ///
    /// Filesystem layout (all state lives next to the loader DLLs):
    ///   versions/&lt;name&gt;/          immutable, self-contained payload (SolbeRa.dll + closure)
    ///   current.txt                 one line: version to load on the next cold start
    ///   last-known-good.txt         one line: version that passed a trial window
    ///   trial.state                 open trial
    ///   startup.sentinel            armed immediately before a trial cold start; cleared by a healthy start
    ///   pending/                    staged update: manifest + files, verified before promotion
    ///   rejected-manifests.txt      manifests whose payload failed a cold start
    ///   active/                     legacy payload layout
    ///
    /// A verified pending update is promoted to versions/&lt;name&gt;/ and opens a trial.
    /// </summary>
    public static class UpdateLayout
    {
        public const string VersionsDirName = "versions";
        public const string CurrentFileName = "current.txt";
        public const string LastKnownGoodFileName = "last-known-good.txt";
        public const string TrialFileName = "trial.state";
        public const string StartupSentinelName = "startup.sentinel";
        public const string RejectedManifestsFileName = "rejected-manifests.txt";

        /// <summary>Pre-versions layout, still accepted as a fallback payload.</summary>
        public const string LegacyActiveDirName = "active";
        public const string PendingDirName = "pending";
        public const string BridgeDll = "SolbeRa.dll";
        public const string ManifestName = "manifest.sha256";

        /// <summary>
        /// A trial needs this many Succeeded starts through ConfirmHealthyStartup before it becomes
        /// last-known-good; ReadTrial rejects any remaining count outside 1..this value.
        /// </summary>
        private const int RequiredHealthyColdStarts = 2;
        /// <summary>
        /// How many unprotected version folders GarbageCollect keeps, newest first, beyond current,
        /// last-known-good and the trial's own versions.
        /// </summary>
        private const int KeepPreviousVersions = 1;
        /// <summary>
        /// Stands for the legacy active/ folder in trial and rollback fields; '@' fails
        /// IsSafeVersionName, so it cannot match a real version name and WritePointer refuses it,
        /// which is why rollbacks to legacy delete current.txt instead.
        /// </summary>
        private const string LegacyMarker = "@legacy";

        /// <summary>
        /// Optional hook called with an operation name and path before each guarded move, delete or
        /// replace; an exception it throws propagates as a failure of that step.
        /// </summary>
        internal static Action<string, string>? FileSystemOpGuard;

        public static string VersionsRoot(string baseDir) => Path.Combine(baseDir, VersionsDirName);
        public static string PendingDir(string baseDir) => Path.Combine(baseDir, PendingDirName);
        public static string LegacyActiveDir(string baseDir) => Path.Combine(baseDir, LegacyActiveDirName);
        public static string CurrentFilePath(string baseDir) => Path.Combine(baseDir, CurrentFileName);
        public static string LastKnownGoodFilePath(string baseDir) => Path.Combine(baseDir, LastKnownGoodFileName);
        public static string TrialFilePath(string baseDir) => Path.Combine(baseDir, TrialFileName);
        public static string StartupSentinelPath(string baseDir) => Path.Combine(baseDir, StartupSentinelName);

        // ---------------------------------------------------------------
        // Boot recovery. Repairs an interrupted legacy swap, then rolls
        // back a trial whose cold start did not complete.

        public static UpdateResult RecoverInterruptedTrial(string baseDir, Action<string>? log = null)
        {
            // Any unexpected exception returns Failed, which makes the host abort startup.
            try
            {
                RecoverLegacyInterruptedSwap(baseDir, log);

                TrialState? trial = ReadTrial(baseDir);
                string sentinel = StartupSentinelPath(baseDir);
                // Null covers both a missing trial file and one that fails validation; the file's
                // existence below tells the two apart.
                if (trial is null)
                {
                    if (File.Exists(TrialFilePath(baseDir)))
                    {
                        string? lkg = ReadPointer(LastKnownGoodFilePath(baseDir));
                        string target;
                        bool repaired;
                        // For a corrupt trial a verified last-known-good is preferred; the legacy
                        // folder is chosen by deleting current.txt, so ResolvePayloadDir falls
                        // through to it.
                        if (IsVerifiedVersionPayload(VersionDir(baseDir, lkg)))
                        {
                            target = lkg!;
                            repaired = WritePointer(CurrentFilePath(baseDir), target, out _);
                        }
                        else if (IsUsablePayload(LegacyActiveDir(baseDir)))
                        {
                            target = LegacyMarker;
                            repaired = TryDeleteFile(CurrentFilePath(baseDir));
                        }
                        else
                        {
                            target = "";
                            repaired = false;
                        }
                        if (!repaired)
                        {
                            Log(log, "FATAL\ttrial state is corrupt and no verified LKG is recoverable");
                            return UpdateResult.Of(UpdateOutcome.Failed, "trial state is corrupt and no verified LKG is recoverable");
                        }
                        // Trial and sentinel are removed only after the pointer was repaired; a
                        // failed repair has already returned above.
                        TryDeleteFile(TrialFilePath(baseDir));
                        TryDeleteFile(sentinel);
                        Log(log, $"FATAL\tcorrupt trial state; rolled back to {target}");
                        return new UpdateResult
                        {
                            Outcome = UpdateOutcome.RolledBack,
                            PreviousVersion = target,
                            Error = "corrupt trial state",
                        };
                    }
                    // Without any trial file, a leftover sentinel has nothing to roll back and is
                    // just removed.
                    TryDeleteFile(sentinel);
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);
                }

                string? current = ReadPointer(CurrentFilePath(baseDir));

                // Supersede crash windows.
                if (trial.Superseded is not null &&
                    string.Equals(current, trial.Superseded, StringComparison.OrdinalIgnoreCase))
                {
                    // current still naming the superseded version means a crash hit between
                    // writing the superseding trial and moving current.txt; finishing the switch
                    // is preferred, e.g. trial m-a superseding m-b with current=m-b ends with
                    // current=m-a and the trial kept open.
                    if (IsVerifiedVersionPayload(VersionDir(baseDir, trial.Version))
                        && WritePointer(CurrentFilePath(baseDir), trial.Version, out _))
                    {
                        TryDeleteFile(sentinel);
                        Log(log, $"interrupted supersede completed: {trial.Superseded} -> {trial.Version}");
                        return UpdateResult.Of(UpdateOutcome.NothingToDo);
                    }
                    // Otherwise fall back to the trial's rollback target; Previous of a
                    // superseding trial comes from TrustedBeforeTrial, which never returns the
                    // superseded version.
                    string? previous = ChooseRollbackVersion(baseDir, trial);
                    if (previous is null)
                    {
                        Log(log, "FATAL\tinterrupted supersede and no verified LKG is recoverable");
                        return UpdateResult.Of(UpdateOutcome.Failed, "interrupted supersede and no verified LKG is recoverable");
                    }
                    bool pointerBack = previous == LegacyMarker
                        ? TryDeleteFile(CurrentFilePath(baseDir))
                        : WritePointer(CurrentFilePath(baseDir), previous, out _);
                    if (!pointerBack)
                    {
                        Log(log, "FATAL\tinterrupted supersede and no verified LKG is recoverable");
                        return UpdateResult.Of(UpdateOutcome.Failed, "interrupted supersede and no verified LKG is recoverable");
                    }
                    TryDeleteFile(TrialFilePath(baseDir));
                    TryDeleteFile(sentinel);
                    Log(log, $"FATAL\tinterrupted supersede; rolled back to {previous}");
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.RolledBack,
                        Version = trial.Version,
                        PreviousVersion = previous,
                        Error = "interrupted supersede",
                    };
                }

                if (!string.Equals(current, trial.Version, StringComparison.OrdinalIgnoreCase))
                {
                    // Crash between trial-state write and pointer write: remove the
                    // uncommitted trial so a later update applies as a clean first
                    // trial instead of superseding a payload that was never loaded.
                    Log(log, $"trial abandoned before activation: {trial.Version}");
                    TryDeleteFile(TrialFilePath(baseDir));
                    TryDeleteFile(sentinel);
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);
                }

                // A trial that current points at but with no sentinel either confirmed its last
                // start or has not started yet, so it simply continues.
                if (!File.Exists(sentinel))
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);

                // Sentinel still armed while current points at the trial: the previous cold start
                // never reached confirmation, so the trial is rolled back.
                string? rollback = ChooseRollbackVersion(baseDir, trial);
                bool pointerRestored = rollback is null
                    ? false
                    : rollback == LegacyMarker
                        ? TryDeleteFile(CurrentFilePath(baseDir))
                        : WritePointer(CurrentFilePath(baseDir), rollback, out _);
                if (!pointerRestored)
                {
                    Log(log, "FATAL\tloader recovery failed: startup sentinel found but no usable last-known-good payload could be restored");
                    return UpdateResult.Of(UpdateOutcome.Failed, "startup sentinel found but no usable last-known-good payload could be restored");
                }
                // Sentinel goes before the trial file; if the process dies between the two, the
                // next start sees current already moved away and discards the trial as abandoned.
                TryDeleteFile(sentinel);
                TryDeleteFile(TrialFilePath(baseDir));
                // Recording the manifest hash makes ApplyPendingUpdate refuse the same package if
                // it is staged again later.
                RememberRejectedManifest(baseDir, trial.ManifestSha256);
                Log(log, $"FATAL\ttrial startup interrupted; rolled back {trial.Version} -> {rollback}");
                return new UpdateResult
                {
                    Outcome = UpdateOutcome.RolledBack,
                    Version = trial.Version,
                    PreviousVersion = rollback,
                    PayloadManifestSha256 = trial.ManifestSha256,
                    Error = "previous cold start did not clear startup sentinel",
                };
            }
            catch (Exception ex)
            {
                Log(log, $"FATAL\ttrial recovery error: {ex.Message}");
                return UpdateResult.Of(UpdateOutcome.Failed, ex.Message);
            }
        }

        /// <summary>
        /// Acts only when active/ is missing and active_old/ exists, moving the old folder back;
        /// any other combination is left alone, and a failure is logged rather than returned.
        /// </summary>
        private static void RecoverLegacyInterruptedSwap(string baseDir, Action<string>? log)
        {
            try
            {
                string active = LegacyActiveDir(baseDir);
                string oldPath = active + "_old";
                if (Directory.Exists(active) || !Directory.Exists(oldPath)) return;
                Guard("move", oldPath);
                Directory.Move(oldPath, active);
                Log(log, "recovered legacy active/ from interrupted active_old/ swap");
            }
            catch (Exception ex)
            {
                Log(log, $"FATAL\tlegacy active_old recovery failed: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------
        // Pending promotion. A verified pending package may supersede the
        // open trial.

        public static UpdateResult ApplyPendingUpdate(string baseDir, Action<string>? log = null)
        {
            try
            {
                TrialState? trial = ReadTrial(baseDir);
                string pending = PendingDir(baseDir);
                if (!Directory.Exists(pending))
                {
                    // Pruning happens only on this no-pending path within this method, so a
                    // promotion never prunes folders in the same call.
                    GarbageCollect(baseDir, log);
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);
                }

                // Nested files are listed too, so each one must be attested by the manifest; an
                // empty pending/ is just discarded.
                string[] files = Directory.GetFiles(pending, "*.*", SearchOption.AllDirectories);
                if (files.Length == 0)
                {
                    TryPurgeDirectory(pending);
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);
                }
                // A failing package is purged so the same files are not reverified on every start.
                if (!VerifyPending(pending, files, log))
                {
                    TryPurgeDirectory(pending);
                    Log(log, "FATAL\tupdate rejected: pending package failed manifest verification");
                    return UpdateResult.Of(UpdateOutcome.RejectedPending, "pending package failed manifest verification");
                }

                // The manifest hash identifies the package; it is compared with the open trial and
                // with the rejected list before anything moves.
                string wantHash = ComputeSha256(Path.Combine(pending, ManifestName));
                // Restaging the package already on trial is dropped, leaving that trial and its
                // remaining count untouched.
                if (trial is not null && string.Equals(trial.ManifestSha256, wantHash, StringComparison.OrdinalIgnoreCase))
                {
                    TryPurgeDirectory(pending);
                    Log(log, $"pending equals the running trial; kept trial {trial.Version}");
                    return UpdateResult.Of(UpdateOutcome.NothingToDo);
                }

                if (IsRejectedManifest(baseDir, wantHash))
                {
                    TryPurgeDirectory(pending);
                    Log(log, $"FATAL\tupdate rejected: pending payload previously failed a cold start on this device manifest_sha256={wantHash}");
                    return UpdateResult.Of(UpdateOutcome.RejectedPending, "pending payload previously failed a cold start on this device");
                }

                string? superseded = null;
                string? previousMarker = null;
                if (trial is not null)
                {
                    // An armed sentinel means recovery has not yet judged the running trial; the
                    // update waits, and pending/ is kept for a later start.
                    if (File.Exists(StartupSentinelPath(baseDir)))
                        return UpdateResult.Of(UpdateOutcome.DeferredByTrial, "trial startup sentinel still armed; recovery must run first");
                    // Rollback target is always a previous trial's LKG or legacy;
                    // never the trial currently being superseded.
                    string? trialRollback = TrustedBeforeTrial(baseDir, trial);
                    // Without a verified pre-trial fallback the update is deferred as well, again
                    // leaving pending/ in place.
                    if (trialRollback is null)
                        return UpdateResult.Of(UpdateOutcome.DeferredByTrial, "no verified payload from before the trial to fall back to");
                    previousMarker = trialRollback;
                    superseded = trial.Version;
                }

                string versionsRoot = VersionsRoot(baseDir);
                Directory.CreateDirectory(versionsRoot);
                // Names derive from the first 16 hex characters of the manifest hash, with a
                // numeric suffix when that folder already exists.
                string name = AllocateVersionName(versionsRoot, wantHash);
                string destination = Path.Combine(versionsRoot, name);
                Guard("move", pending);
                // The folder is moved before the trial file and pointer are written; a crash
                // between those writes is handled on the next start by the supersede and
                // abandoned-trial branches of recovery.
                Directory.Move(pending, destination);

                if (trial is not null)
                {
                    var superseding = new TrialState
                    {
                        Version = name,
                        Previous = previousMarker,
                        ManifestSha256 = wantHash,
                        Remaining = RequiredHealthyColdStarts,
                        Superseded = superseded,
                    };
                    // Trial state is written before current.txt, so recovery can detect an update
                    // interrupted between the two writes.
                    if (!WriteTrial(baseDir, superseding, out string trialError))
                        return UpdateResult.Of(UpdateOutcome.Failed, $"payload staged but trial state was not written: {trialError}");
                    if (!WritePointer(CurrentFilePath(baseDir), name, out string pointerError))
                        return UpdateResult.Of(UpdateOutcome.Failed, $"payload staged but current pointer was not written: {pointerError}");
                    Log(log, $"update superseded unconfirmed trial {superseded} -> {name} manifest_sha256={wantHash} rollback={previousMarker}");
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.AppliedAsTrial,
                        Version = name,
                        PreviousVersion = previousMarker,
                        PayloadManifestSha256 = wantHash,
                        SupersededVersion = superseded,
                    };
                }

                // Besides returning a trusted version, TrustedCurrent may seed a missing
                // last-known-good or repoint current.txt as a side effect.
                string? lkg = TrustedCurrent(baseDir);
                // Only with neither a verified versioned payload nor a usable legacy folder is the
                // new package trusted outright, since nothing exists to roll back to.
                if (lkg is null && !IsUsablePayload(LegacyActiveDir(baseDir)))
                {
                    // First payload ever on a device that never ran the legacy layout.
                    if (!WritePointer(LastKnownGoodFilePath(baseDir), name, out string lkgError))
                        return UpdateResult.Of(UpdateOutcome.Failed, $"bootstrap payload staged but LKG pointer was not written: {lkgError}");
                    if (!WritePointer(CurrentFilePath(baseDir), name, out string currentError))
                        return UpdateResult.Of(UpdateOutcome.Failed, $"bootstrap LKG written but current pointer was not written: {currentError}");
                    Log(log, $"first verified payload bootstrapped as LKG: {name}");
                    return new UpdateResult
                    {
                        Outcome = UpdateOutcome.Bootstrapped,
                        Version = name,
                        PayloadManifestSha256 = wantHash,
                    };
                }

                // A first trial falls back to the trusted versioned payload, or to the legacy
                // folder when none is trusted.
                var newTrial = new TrialState
                {
                    Version = name,
                    Previous = lkg ?? LegacyMarker,
                    ManifestSha256 = wantHash,
                    Remaining = RequiredHealthyColdStarts,
                };
                if (!WriteTrial(baseDir, newTrial, out string newTrialError))
                    return UpdateResult.Of(UpdateOutcome.Failed, $"payload staged but trial state was not written: {newTrialError}");
                if (!WritePointer(CurrentFilePath(baseDir), name, out string pointerWriteError))
                    return UpdateResult.Of(UpdateOutcome.Failed, $"payload staged but current pointer was not written: {pointerWriteError}");
                Log(log, $"update staged as trial: {name} manifest_sha256={wantHash}");
                return new UpdateResult
                {
                    Outcome = UpdateOutcome.AppliedAsTrial,
                    Version = name,
                    PreviousVersion = newTrial.Previous,
                    PayloadManifestSha256 = wantHash,
                };
            }
            catch (Exception ex)
            {
                Log(log, $"FATAL\tupdate apply error: {ex.Message}");
                return UpdateResult.Of(UpdateOutcome.Failed, ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Startup helpers

        public static string? ResolvePayloadDir(string baseDir, Action<string>? log = null)
        {
            // Each candidate is checked against its manifest on every start, so a folder whose
            // files no longer match is skipped.
            try
            {
                string? currentVersion = ReadPointer(CurrentFilePath(baseDir));
                string currentDir = VersionDir(baseDir, currentVersion);
                if (IsVerifiedVersionPayload(currentDir)) return currentDir;
                if (currentVersion is not null)
                    Log(log, $"FATAL\tcurrent payload unusable: {currentVersion}");

                string? lkgVersion = ReadPointer(LastKnownGoodFilePath(baseDir));
                string lkgDir = VersionDir(baseDir, lkgVersion);
                if (IsVerifiedVersionPayload(lkgDir))
                {
                    // Falling back to last-known-good also points current.txt at it, so later
                    // steps agree on which version was loaded.
                    if (lkgVersion is not null)
                        WritePointer(CurrentFilePath(baseDir), lkgVersion, out _);
                    return lkgDir;
                }

                string legacyDir = LegacyActiveDir(baseDir);
                // The legacy folder is only checked for the bridge DLL, not against a manifest.
                return IsUsablePayload(legacyDir) ? legacyDir : null;
            }
            catch (Exception ex)
            {
                Log(log, $"FATAL\tpayload resolution error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes the sentinel only when the loaded folder is the open trial's version; for any
        /// other payload it returns true without writing anything.
        /// </summary>
        public static bool ArmStartupSentinel(string baseDir, string payloadDir, out string error)
        {
            error = "";
            TrialState? trial = ReadTrial(baseDir);
            if (trial is null || !SameVersionDir(baseDir, trial.Version, payloadDir))
                return true;
            return WriteTextAtomic(
                StartupSentinelPath(baseDir),
                $"schema=1\nversion={trial.Version}\nmanifest_sha256={trial.ManifestSha256}\n",
                out error);
        }

        /// <returns>Remaining healthy cold starts after this one; 0 means this start confirmed last-known-good.</returns>
        public static int ConfirmHealthyStartup(string baseDir, string payloadDir, Action<string>? log = null)
        {
            // Returns 0 for a non-trial start after possibly bootstrapping last-known-good, the
            // still-owed count for a trial, 1 when the final last-known-good write fails, and -1
            // on an exception.
            try
            {
                TrialState? trial = ReadTrial(baseDir);
                if (trial is null || !SameVersionDir(baseDir, trial.Version, payloadDir))
                {
                    BootstrapLastKnownGood(baseDir, payloadDir);
                    return 0;
                }

                string sentinel = StartupSentinelPath(baseDir);
                // Without an armed sentinel this start is not counted, so a second call in the
                // same session does not count twice.
                if (!File.Exists(sentinel))
                    return trial.Remaining;
                Guard("delete", sentinel);
                // The sentinel is removed before the trial is updated; a crash in between loses
                // one counted start but leaves nothing that would trigger a rollback.
                File.Delete(sentinel);
                // Example: a fresh trial with remaining=2 drops to 1 after the first healthy start
                // and is saved; the second reaches 0, moves last-known-good to the trial and
                // deletes trial.state.
                trial.Remaining = Math.Max(0, trial.Remaining - 1);
                if (trial.Remaining == 0)
                {
                    if (!WritePointer(LastKnownGoodFilePath(baseDir), trial.Version, out string error))
                    {
                        Log(log, $"FATAL\ttrial healthy but LKG pointer write failed: {error}");
                        // The trial file on disk still says remaining=1, so the next healthy start
                        // retries the final confirmation.
                        return 1;
                    }
                    TryDeleteFile(TrialFilePath(baseDir));
                    Log(log, $"trial confirmed last-known-good: {trial.Version}");
                    // With the trial closed, its old rollback version loses protection and can be
                    // pruned.
                    GarbageCollect(baseDir, log);
                    return 0;
                }
                if (!WriteTrial(baseDir, trial, out string writeError))
                    Log(log, $"FATAL\thealthy cold start not persisted: {writeError}");
                else
                    Log(log, $"trial healthy cold start; remaining={trial.Remaining.ToString(CultureInfo.InvariantCulture)}");
                return trial.Remaining;
            }
            catch (Exception ex)
            {
                Log(log, $"FATAL\thealth confirmation error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Hashes are empty strings when a file is missing or unreadable; Version is just the
        /// folder name, e.g. 'm-&lt;16 hex chars&gt;' or 'active'.
        /// </summary>
        public static PayloadIdentity IdentifyPayload(string payloadDir)
        {
            return new PayloadIdentity
            {
                Version = Path.GetFileName(payloadDir) ?? "",
                BridgeSha256 = SafeSha256(Path.Combine(payloadDir, BridgeDll)),
                ManifestSha256 = SafeSha256(Path.Combine(payloadDir, ManifestName)),
            };
        }

        public static string? ReadCurrentVersion(string baseDir) => ReadPointer(CurrentFilePath(baseDir));
        public static string? ReadLastKnownGoodVersion(string baseDir) => ReadPointer(LastKnownGoodFilePath(baseDir));
        /// <summary>
        /// 0 when there is no valid trial.
        /// </summary>
        public static int ReadTrialRemaining(string baseDir) => ReadTrial(baseDir)?.Remaining ?? 0;

        public static bool WriteCurrentVersion(string baseDir, string version, out string error)
            => WritePointer(CurrentFilePath(baseDir), version, out error);

        public static bool WriteLastKnownGoodVersion(string baseDir, string version, out string error)
            => WritePointer(LastKnownGoodFilePath(baseDir), version, out error);

        /// <summary>
        /// Manifest format ('manifest.sha256'): "&lt;sha256&gt; &lt;relpath&gt;" per line, relative
        /// paths with no '.', '..' or empty components. The manifest must exist and include
        /// SolbeRa.dll. Every pending file except the manifest itself must be attested.
        /// </summary>
        public static bool VerifyPending(string pendingDir, string[] pendingFiles, Action<string>? log = null)
        {
            try
            {
                string manifestPath = Path.Combine(pendingDir, ManifestName);
                if (!File.Exists(manifestPath)) return false;
                // Root with exactly one trailing separator, used to reject entries that resolve
                // outside the folder.
                string rootFull = Path.GetFullPath(pendingDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var attested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool sawBridge = false;
                foreach (string rawLine in File.ReadAllLines(manifestPath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0) continue;
                    int split = line.IndexOf(' ');
                    // The line, already trimmed, must have its first space right after a
                    // 64-character hash; a shorter hash or a tab separator rejects the whole
                    // manifest.
                    if (split != 64) return false;
                    string hashText = line.Substring(0, split).ToLowerInvariant();
                    if (hashText.Any(c => !Uri.IsHexDigit(c))) return false;
                    // Forward slashes are accepted as separators, and spaces inside the path part
                    // are kept.
                    string rel = line.Substring(split).Trim().Replace('/', Path.DirectorySeparatorChar);
                    if (Path.IsPathRooted(rel)) return false;
                    string[] parts = rel.Split(Path.DirectorySeparatorChar);
                    if (parts.Any(string.IsNullOrEmpty) || parts.Any(s => s == "." || s == "..")) return false;
                    // Even after the component checks, the resolved full path must still lie under
                    // the root.
                    string full = Path.GetFullPath(Path.Combine(pendingDir, rel));
                    if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!File.Exists(full)) return false;
                    // Listing the same file twice invalidates the whole manifest.
                    if (!attested.Add(full)) return false;
                    // The manifest side is lower-cased first, matching the lower-case output of
                    // ComputeSha256 in an ordinal compare.
                    if (!string.Equals(ComputeSha256(full), hashText, StringComparison.Ordinal)) return false;
                    // The bridge may be attested at any depth; only the file name is compared.
                    if (Path.GetFileName(full).Equals(BridgeDll, StringComparison.OrdinalIgnoreCase)) sawBridge = true;
                }
                if (!sawBridge) return false;
                // Second pass: any file on disk that the manifest does not list fails the package;
                // the manifest itself is exempt by file name wherever it sits.
                foreach (string file in pendingFiles)
                {
                    if (Path.GetFileName(file).Equals(ManifestName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!attested.Contains(Path.GetFullPath(file)))
                    {
                        Log(log, $"pending rejected: unattested file {Path.GetFileName(file)}");
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // State helpers

        private static string? TrustedCurrent(string baseDir)
        {
            // Prefers a verified current, seeding a missing last-known-good from it, then a
            // verified last-known-good, repointing current.txt at it; null when neither verifies.
            string? current = ReadPointer(CurrentFilePath(baseDir));
            if (IsVerifiedVersionPayload(VersionDir(baseDir, current)))
            {
                if (ReadPointer(LastKnownGoodFilePath(baseDir)) is null && current is not null)
                    WritePointer(LastKnownGoodFilePath(baseDir), current, out _);
                return current;
            }
            string? lkg = ReadPointer(LastKnownGoodFilePath(baseDir));
            if (IsVerifiedVersionPayload(VersionDir(baseDir, lkg)))
            {
                if (lkg is not null) WritePointer(CurrentFilePath(baseDir), lkg, out _);
                return lkg;
            }
            return null;
        }

        /// <summary>
        /// Picks the rollback target for a trial about to be superseded, in order: its Previous
        /// (the legacy marker if that folder still has the bridge, or a verified version other than
        /// the trial itself), then a verified last-known-good other than the trial, then the legacy
        /// folder.
        /// </summary>
        private static string? TrustedBeforeTrial(string baseDir, TrialState trial)
        {
            if (trial.Previous == LegacyMarker)
            {
                if (IsUsablePayload(LegacyActiveDir(baseDir))) return LegacyMarker;
            }
            else if (!string.Equals(trial.Previous, trial.Version, StringComparison.OrdinalIgnoreCase)
                     && IsVerifiedVersionPayload(VersionDir(baseDir, trial.Previous)))
            {
                return trial.Previous;
            }
            string? lkg = ReadPointer(LastKnownGoodFilePath(baseDir));
            if (lkg is not null && !string.Equals(lkg, trial.Version, StringComparison.OrdinalIgnoreCase)
                && IsVerifiedVersionPayload(VersionDir(baseDir, lkg)))
                return lkg;
            if (IsUsablePayload(LegacyActiveDir(baseDir))) return LegacyMarker;
            return null;
        }

        /// <summary>
        /// When no last-known-good pointer exists and the loaded payload lives in
        /// versions/&lt;name&gt; with a valid name, it becomes last-known-good immediately.
        /// </summary>
        private static void BootstrapLastKnownGood(string baseDir, string payloadDir)
        {
            if (ReadPointer(LastKnownGoodFilePath(baseDir)) is not null) return;
            string? parent = Path.GetDirectoryName(payloadDir);
            // Only folders directly under versions/ qualify, so a legacy active/ payload is not
            // recorded as last-known-good here.
            if (!string.Equals(Path.GetFullPath(parent ?? ""), Path.GetFullPath(VersionsRoot(baseDir)), StringComparison.OrdinalIgnoreCase))
                return;
            string name = Path.GetFileName(payloadDir);
            if (IsSafeVersionName(name)) WritePointer(LastKnownGoodFilePath(baseDir), name, out _);
        }

        /// <summary>
        /// Order: legacy when Previous names it and the folder is usable, then Previous as a
        /// verified version, then a verified last-known-good, then any usable legacy folder; unlike
        /// TrustedBeforeTrial, no candidate is excluded for matching the trial version.
        /// </summary>
        private static string? ChooseRollbackVersion(string baseDir, TrialState trial)
        {
            if (trial.Previous == LegacyMarker && IsUsablePayload(LegacyActiveDir(baseDir))) return LegacyMarker;
            if (IsVerifiedVersionPayload(VersionDir(baseDir, trial.Previous))) return trial.Previous;
            string? lkg = ReadPointer(LastKnownGoodFilePath(baseDir));
            if (IsVerifiedVersionPayload(VersionDir(baseDir, lkg))) return lkg;
            if (IsUsablePayload(LegacyActiveDir(baseDir))) return LegacyMarker;
            return null;
        }

        /// <summary>
        /// Example: a hash starting 'abcdef0123456789' gives m-abcdef0123456789, then
        /// m-abcdef0123456789-1 up to -999; once all 1000 names exist, a random 8-hex suffix is
        /// used.
        /// </summary>
        private static string AllocateVersionName(string versionsRoot, string manifestHash)
        {
            string baseName = "m-" + manifestHash.Substring(0, 16);
            for (int attempt = 0; attempt < 1000; attempt++)
            {
                string candidate = attempt == 0 ? baseName : $"{baseName}-{attempt.ToString(CultureInfo.InvariantCulture)}";
                if (!Directory.Exists(Path.Combine(versionsRoot, candidate))) return candidate;
            }
            return baseName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// An unreadable list counts as not rejected, and lines are compared case-insensitively
        /// after trimming.
        /// </summary>
        private static bool IsRejectedManifest(string baseDir, string manifestHash)
        {
            try
            {
                string path = Path.Combine(baseDir, RejectedManifestsFileName);
                return File.Exists(path)
                       && File.ReadAllLines(path).Any(line => string.Equals(line.Trim(), manifestHash, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        private static void RememberRejectedManifest(string baseDir, string manifestHash)
        {
            try
            {
                if (!IsSha256(manifestHash)) return;
                string path = Path.Combine(baseDir, RejectedManifestsFileName);
                List<string> hashes = File.Exists(path)
                    ? File.ReadAllLines(path).Select(line => line.Trim()).Where(IsSha256).ToList()
                    : new List<string>();
                // Re-adding moves a hash to the end and only the 16 most recent survive, so a 17th
                // distinct entry drops the oldest.
                hashes.RemoveAll(hash => string.Equals(hash, manifestHash, StringComparison.OrdinalIgnoreCase));
                hashes.Add(manifestHash.ToLowerInvariant());
                if (hashes.Count > 16) hashes = hashes.Skip(hashes.Count - 16).ToList();
                WriteTextAtomic(path, string.Join("\n", hashes) + "\n", out _);
            }
            catch
            {
                // Quarantine is a safety enhancement only. It must never block rollback itself.
            }
        }

        /// <summary>
        /// Parses key=value lines, where later duplicates win and lines with no key before '=' are
        /// ignored, and returns null unless every required field validates.
        /// </summary>
        private static TrialState? ReadTrial(string baseDir)
        {
            try
            {
                string path = TrialFilePath(baseDir);
                if (!File.Exists(path)) return null;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    int split = rawLine.IndexOf('=');
                    if (split <= 0) continue;
                    map[rawLine.Substring(0, split)] = rawLine.Substring(split + 1).Trim();
                }
                if (!map.TryGetValue("schema", out string? schema) || schema != "1") return null;
                if (!map.TryGetValue("version", out string? version) || !IsSafeVersionName(version)) return null;
                if (!map.TryGetValue("previous", out string? previous) || (previous != LegacyMarker && !IsSafeVersionName(previous))) return null;
                if (!map.TryGetValue("manifest_sha256", out string? hash) || !IsSha256(hash)) return null;
                // remaining must be plain digits within 1..2; 0 is never stored, because a trial
                // reaching 0 is closed instead.
                if (!map.TryGetValue("remaining", out string? remainingText)
                    || !int.TryParse(remainingText, NumberStyles.None, CultureInfo.InvariantCulture, out int remaining)
                    || remaining < 1 || remaining > RequiredHealthyColdStarts) return null;
                string? superseded = null;
                if (map.TryGetValue("superseded", out string? supersededText))
                {
                    if (!IsSafeVersionName(supersededText)) return null;
                    superseded = supersededText;
                }
                return new TrialState
                {
                    Version = version, Previous = previous, ManifestSha256 = hash,
                    Remaining = remaining, Superseded = superseded,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the keys ReadTrial expects; superseded appears only when set.
        /// </summary>
        private static bool WriteTrial(string baseDir, TrialState state, out string error)
        {
            string text =
                "schema=1\n" +
                $"version={state.Version}\n" +
                $"previous={state.Previous}\n" +
                $"manifest_sha256={state.ManifestSha256}\n" +
                $"remaining={state.Remaining.ToString(CultureInfo.InvariantCulture)}\n" +
                (state.Superseded is not null ? $"superseded={state.Superseded}\n" : "");
            return WriteTextAtomic(TrialFilePath(baseDir), text, out error);
        }

        /// <summary>
        /// A pointer holds one trimmed version name; a missing, unreadable or failing value reads
        /// as null, so the legacy marker or a path cannot come back through it.
        /// </summary>
        private static string? ReadPointer(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string value = File.ReadAllText(path).Trim();
                return IsSafeVersionName(value) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool WritePointer(string path, string version, out string error)
        {
            if (!IsSafeVersionName(version))
            {
                error = "unsafe pointer value";
                return false;
            }
            return WriteTextAtomic(path, version + "\n", out error);
        }

        /// <summary>
        /// Writes a uniquely named temp file beside the target, then swaps it in with File.Replace,
        /// or File.Move when no target exists, so this method never writes into the target
        /// directly; on failure the temp file is removed and the message is returned.
        /// </summary>
        private static bool WriteTextAtomic(string path, string text, out string error)
        {
            error = "";
            string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                File.WriteAllText(tmp, text);
                Guard("replace", path);
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TryDeleteFile(tmp);
                return false;
            }
        }

        public static bool IsSafeVersionName(string? value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 128 || value == "." || value == "..") return false;
            return value.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-' || c == '+');
        }

        /// <summary>
        /// Null for a name that fails IsSafeVersionName, and IsUsablePayload treats null as
        /// unusable.
        /// </summary>
        private static string? VersionDir(string baseDir, string? version)
            => IsSafeVersionName(version) ? Path.Combine(VersionsRoot(baseDir), version!) : null;

        /// <summary>
        /// Compares full paths case-insensitively, so the trial version matches payloadDir
        /// regardless of casing or relative segments.
        /// </summary>
        private static bool SameVersionDir(string baseDir, string version, string path)
        {
            try
            {
                return string.Equals(Path.GetFullPath(Path.Combine(VersionsRoot(baseDir), version)),
                    Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsUsablePayload(string? path)
        {
            try
            {
                return path is not null && Directory.Exists(path)
                       && File.Exists(Path.Combine(path, BridgeDll));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reuses VerifyPending on an installed folder: every file must still match the manifest
        /// promoted with it, and no extra file may appear.
        /// </summary>
        private static bool IsVerifiedVersionPayload(string? path)
        {
            try
            {
                if (!IsUsablePayload(path)) return false;
                string[] files = Directory.GetFiles(path!, "*.*", SearchOption.AllDirectories);
                return VerifyPending(path!, files, null);
            }
            catch { return false; }
        }

        private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

        private static string SafeSha256(string path)
        {
            try { return File.Exists(path) ? ComputeSha256(path) : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Lower-case hex with no separators, the form used by manifests and state files.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Protects current, last-known-good, the trial version and its non-legacy Previous; of the
        /// rest, the newest by write time is kept and older ones are purged. Example: unprotected
        /// m-c (newer) and m-d gives removal of m-d only. Leftover .trash-* folders under versions/
        /// count as unprotected too, so a later pass retries them.
        /// </summary>
        private static void GarbageCollect(string baseDir, Action<string>? log)
        {
            try
            {
                var protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string? pointer in new[] { ReadPointer(CurrentFilePath(baseDir)), ReadPointer(LastKnownGoodFilePath(baseDir)) })
                    if (pointer is not null) protectedNames.Add(pointer);
                TrialState? trial = ReadTrial(baseDir);
                if (trial is not null)
                {
                    protectedNames.Add(trial.Version);
                    if (trial.Previous != LegacyMarker) protectedNames.Add(trial.Previous);
                }
                string root = VersionsRoot(baseDir);
                if (!Directory.Exists(root)) return;
                IEnumerable<string> extras = Directory.GetDirectories(root)
                    .Where(d => !protectedNames.Contains(Path.GetFileName(d)))
                    .OrderByDescending(SafeWriteTime)
                    .Skip(KeepPreviousVersions);
                foreach (string dir in extras.ToList())
                    if (TryPurgeDirectory(dir)) Log(log, $"gc removed {Path.GetFileName(dir)}");
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>
        /// An unreadable folder sorts as the oldest and is among the first pruned.
        /// </summary>
        private static DateTime SafeWriteTime(string path)
        {
            try { return Directory.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Renames the folder to a random .trash-* sibling first, so the original name vanishes in
        /// one step, then deletes recursively; true means the rename worked even if the delete did
        /// not.
        /// </summary>
        private static bool TryPurgeDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return false;
                string? parent = Path.GetDirectoryName(path);
                if (parent is null) return false;
                string target = Path.Combine(parent, ".trash-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Guard("move", path);
                Directory.Move(path, target);
                try
                {
                    Guard("delete", target);
                    Directory.Delete(target, true);
                }
                catch
                {
                    // Leftover .trash-* is acceptable; it is no longer referenced anywhere.
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True whenever the file is absent afterwards, including when it never existed.
        /// </summary>
        private static bool TryDeleteFile(string path)
        {
            try
            {
                Guard("delete", path);
                if (File.Exists(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private static void Guard(string operation, string path)
        {
            FileSystemOpGuard?.Invoke(operation, path);
        }

        /// <summary>
        /// Swallows exceptions from the caller's logger, so logging cannot change an update
        /// outcome.
        /// </summary>
        private static void Log(Action<string>? log, string message)
        {
            try { log?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Mutable in-memory copy of trial.state; ConfirmHealthyStartup decrements Remaining and
        /// writes it back.
        /// </summary>
        private sealed class TrialState
        {
            public string Version = "";
            public string Previous = "";
            public string ManifestSha256 = "";
            public int Remaining;
            public string? Superseded;
        }
    }
}
