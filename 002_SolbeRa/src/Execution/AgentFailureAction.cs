/*
 * Possible responses to an agent failure, each pinned to a fixed number.
 */
namespace SolbeRa.Execution;

internal enum AgentFailureAction
{
    NotOurs = 0,

    Continue = 1,

    RollBack = 2,
}
