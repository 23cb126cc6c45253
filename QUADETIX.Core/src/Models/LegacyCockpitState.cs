/*
 * Declares a three-member enum; Clean is zero and therefore the default value.
 */
namespace QUADETIX.Core.Models;

public enum LegacyCockpitState
{
    Clean,
    Removable,
    Refused,
}
