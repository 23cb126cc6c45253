/*
 * Declares a three-member enum with implicit values, so None is the default.
 */
namespace QUADETIX.Core.Models;

public enum DriftKind
{
    None,
    VersionDrift,
    NoLedger,
}
