/*
 * Plain data types for the outcome of one update attempt and for the identity of a payload.
 * UpdateResult pairs an UpdateOutcome with versions, a manifest hash and error text, and classes
 * three of the outcomes as failures.
 */
using System;

namespace Telveren.Revit.Loader
{
    public enum UpdateOutcome
    {
        None, NoPending, Applied, DevApplied, RejectedPending, DownloadFailed, Failed, RolledBack, NothingToDo, DeferredByTrial, AppliedAsTrial, Bootstrapped
    }

    public sealed class UpdateResult
    {
        public UpdateOutcome Outcome { get; set; }
        public string Version { get; set; }
        public string PreviousVersion { get; set; }
        public string PayloadManifestSha256 { get; set; }
        public string SupersededVersion { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Only RejectedPending, Failed and RolledBack count as failures; DownloadFailed, None and
        /// the rest do not.
        /// </summary>
        public bool IsFailure =>
            Outcome == UpdateOutcome.RejectedPending ||
            Outcome == UpdateOutcome.Failed ||
            Outcome == UpdateOutcome.RolledBack;

        /// <summary>
        /// Leaves the version and hash fields null.
        /// </summary>
        internal static UpdateResult Of(UpdateOutcome outcome, string error = null) =>
            new UpdateResult { Outcome = outcome, Error = error };
    }

    public sealed class PayloadIdentity
    {
        public string Version { get; set; } = "";
        public string BridgeSha256 { get; set; } = "";
        public string ManifestSha256 { get; set; } = "";
    }
}
