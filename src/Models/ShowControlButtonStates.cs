/*
 * Enumerates the display states of a show-control button and the start or stop phase of a run.
 */
namespace MA2Workbench.Models;

public enum ShowControlButtonState
{
    Ready,
    Running,
    AwaitingStop,
    Played
}

public enum ShowControlRunPhase
{
    None,
    Start,
    Stop
}
