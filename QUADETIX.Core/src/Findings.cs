/*
 * Immutable records carrying a legacy cockpit detection result and the paths a data migration
 * moved or left behind.
 */
using System;
using System.Collections.Generic;

namespace QUADETIX.Core;

public sealed record LegacyCockpitFinding(
    LegacyCockpitState State,
    IReadOnlyList<string> Paths,
    string Explanation)
{
    /// <summary>
    /// Any state but Clean counts as present, even when Paths is empty.
    /// </summary>
    public bool Present { get => State != LegacyCockpitState.Clean; }

    /// <summary>
    /// One shared instance whose Present is false.
    /// </summary>
    public static LegacyCockpitFinding Clean { get; } = new(LegacyCockpitState.Clean, Array.Empty<string>(), "");
}

public sealed record DataMigrationReport(
    IReadOnlyList<string> Moved,
    IReadOnlyList<string> LeftBehind);
