/*
 * Declares two enums with implicit values: UpdateChannel with two members, UpdateStatus with five.
 */
namespace QUADETIX.Core.Models;

public enum UpdateChannel
{
    Stable,
    Beta,
}

public enum UpdateStatus
{
    UpToDate,
    Available,
    NoReleasesYet,
    NotPublished,
    NetworkError,
}
