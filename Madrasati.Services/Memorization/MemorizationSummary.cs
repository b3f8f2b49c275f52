namespace Madrasati.Services.Memorization;

/// <summary>Counts of memorization items by state, plus the total.</summary>
public record MemorizationSummary(
    int Total, int New, int Learning, int Memorized, int Reviewing, int Mastered, int Forgotten);
