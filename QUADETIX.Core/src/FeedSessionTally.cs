namespace QUADETIX.Core;

/// <summary>
/// Represents the final tallies from an entire feed import session.
/// </summary>
/// <param name="Total">The total number of events parsed from the feed.</param>
/// <param name="Clean">The number of events that passed validation.</param>
/// <param name="Dirty">The number of events that failed validation.</param>
public sealed record FeedSessionTally(int Total, int Clean, int Dirty);
