namespace QUADETIX.Core;

/// <summary>
/// Represents the final tallies of feed-core sessions counted in the feed log.
/// </summary>
/// <param name="Total">The number of sessions started (lines beginning "start:").</param>
/// <param name="Clean">The number of sessions that exited through their own handler (a "stop" line).</param>
/// <param name="Dirty">The number of sessions with no stop line: a crash or a kill.</param>
public sealed record FeedSessionTally(int Total, int Clean, int Dirty);
