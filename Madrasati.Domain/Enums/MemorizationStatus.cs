namespace Madrasati.Domain.Enums;

/// <summary>
/// Stored as its number and listed in this order.
/// </summary>
public enum MemorizationStatus
{
    New,
    Learning,
    Memorized,
    Reviewing,
    Mastered,
    Forgotten
}
