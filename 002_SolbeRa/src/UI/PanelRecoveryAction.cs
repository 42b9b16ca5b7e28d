/*
 * Recovery steps for a panel, ranging from doing nothing to giving up.
 */
namespace SolbeRa.UI;

internal enum PanelRecoveryAction
{
    None = 0,
    ReloadCurrent = 1,
    SwitchUrl = 2,
    RebuildWebView = 3,
    GiveUp = 4,
}
