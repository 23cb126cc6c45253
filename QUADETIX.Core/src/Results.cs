namespace QUADETIX.Core;

public sealed record DriftVerdict(DriftKind Kind, string DeployedVersion)
{
    /// <summary>
    /// Every kind except None prompts, so any kind added to DriftKind prompts too.
    /// </summary>
    public bool ShouldPrompt => Kind != DriftKind.None;
}

/// <summary>The outcome of an install, uninstall, repair or layer change, and the message to show.</summary>
public sealed record InstallResult(bool Ok, string Message);
