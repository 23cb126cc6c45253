/*
 * Declares a four-member enum numbered zero to three; FirstInstance is the default.
 */
namespace QUADETIX.Core.Models;

public enum TakeOverOutcome
{
    FirstInstance,
    TookOver,
    ManualCloseRequired,
    NewerAlreadyRunning,
}
