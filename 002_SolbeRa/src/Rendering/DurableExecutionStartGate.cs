using System;
using SolbeRa.Execution;

namespace SolbeRa.Rendering
{
    /// <summary>
    /// Ordering rule for a local durable execution: persist Started STRICTLY
    /// BEFORE invoking generated model code; if persisting fails, the code is
    /// never invoked.
    /// </summary>
    internal static class DurableExecutionStartGate
    {
        /// <param name="persistStarted">Durable write of Started.
        /// Throwing here ⇒ a failed execution output, code NOT invoked.</param>
        /// <param name="invokeGeneratedCode">The generated-code invocation.</param>
        /// <returns>null when the code ran; a failed ExecutionOutput when the
        /// start could not be durably recorded (code never ran).</returns>
        internal static ExecutionOutput Invoke(Action persistStarted, Action invokeGeneratedCode)
        {
            if (invokeGeneratedCode == null) throw new ArgumentNullException(nameof(invokeGeneratedCode));
            // A null persistStarted is skipped, so the code then runs with no durable start
            // record.
            try { persistStarted?.Invoke(); }
            catch (Exception ex)
            {
                return new ExecutionOutput
                {
                    Success = false,
                    Error = "Local durable Started persistence failed; code was not invoked: " + ex.Message,
                    OutputType = "error",
                    Evidence = ExecutionEvidence.Rejected("durable_started_persistence_failed")
                };
            }
            // Exceptions from the generated code are not caught here and reach the caller; null
            // means the code ran, not that it succeeded.
            invokeGeneratedCode();
            return null;
        }
    }
}
