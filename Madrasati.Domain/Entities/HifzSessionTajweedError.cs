namespace Madrasati.Domain.Entities;

/// <summary>
/// Links a session to one tajweed error type; the pair is the key.
/// </summary>
public class HifzSessionTajweedError
{
    public int HifzSessionId { get; set; }
    public HifzSession HifzSession { get; set; } = null!;
    public int TajweedErrorTypeId { get; set; }
    public TajweedErrorType? TajweedErrorType { get; set; }
}
