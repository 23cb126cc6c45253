namespace QUADETIX.Core;

/// <summary>One masquerade slot -- a program folder that holds its own version.dll.</summary>
public sealed record SlotFinding(
    string         BinDir,
    bool           OursPresent,
    string?        PredecessorPath,   // version.dll.* that is not ours
    long           PredecessorBytes,
    string         PredecessorIdentity,
    bool           PredecessorSuperseded);   // an .asi loader in this binDir claims the same identity

/// <summary>
/// What is actually in the DCS install right now -- measured, not remembered.
///
/// Each program folder (bin\ and bin-mt\) keeps its own version.dll, so each
/// is surveyed as its own slot.
/// </summary>
public sealed class DeploymentSurvey
{
    /// <summary>
    /// Set from whether BackupSet.Load returned a ledger when the survey was taken.
    /// </summary>
    public bool HasLedger { get; init; }
    /// <summary>
    /// Filled by OverlayRepair.Survey after construction. There is one entry per program folder
    /// that exists, and an unset or missing folder gets no entry.
    /// </summary>
    public List<SlotFinding> Slots { get; } = new();
    public bool FeedPresent { get; init; }
    public bool HookPresent { get; init; }
    public bool ExportChained { get; init; }
    public LegacyCockpitFinding LegacyCockpit { get; init; } = LegacyCockpitFinding.Clean;

    /// <summary>
    /// Predecessors never count here, because a slot's predecessor is by definition a file that is
    /// not ours.
    /// </summary>
    public bool AnythingOfOurs =>
        Slots.Any(s => s.OursPresent) || FeedPresent || HookPresent || ExportChained
        || LegacyCockpit.Present;

    /// <summary>True when any slot has a backed-up version.dll that is not the overlay.</summary>
    public bool AnyPredecessor => Slots.Any(s => s.PredecessorPath != null);

    /// <summary>True when every slot we own has a predecessor to restore.</summary>
    public bool PredecessorCoversEverySlot =>
        Slots.Where(s => s.OursPresent).All(s => s.PredecessorPath != null);

    /// <summary>Any predecessor whose identity is also claimed by another loader in its folder.</summary>
    public bool PredecessorIsStale => Slots.Any(s => s.PredecessorSuperseded);
}
