/*
 * Immutable positional record of a total and three graded counts, compared by value.
 */
namespace Madrasati.Services.Hifz;

/// <summary>
/// Nothing here checks that Total equals the sum of the other three counts.
/// </summary>
public record HifzSessionSummary(int Total, int Excellent, int Good, int NeedsWork);
