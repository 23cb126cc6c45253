namespace QUADETIX.Core;

/// <summary>Closed drift kinds bounding the one-time SHA-alignment prompt.</summary>
public enum DriftKind
{
    None,
    HashMismatch,
    VersionLineage,
    Unmanaged
}

public sealed record DriftVerdict(DriftKind Kind, string DeployedVersion)
{
    /// <summary>
    /// Every kind except None prompts, so any kind added to DriftKind prompts too.
    /// </summary>
    public bool ShouldPrompt => Kind != DriftKind.None;
}

public sealed record SlotFinding(
    string BinDir,
    bool OursPresent,
    string PredecessorPath,
    long PredecessorBytes,
    string PredecessorIdentity,
    bool PredecessorSuperseded = false);
