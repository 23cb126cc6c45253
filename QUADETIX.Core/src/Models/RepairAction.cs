/*
 * Declares a three-member enum numbered implicitly, so reordering changes each member's value.
 */
namespace QUADETIX.Core.Models;

public enum RepairAction
{
    RestorePredecessor,
    RemoveOurs,
    AdoptAsAbsent,
}
