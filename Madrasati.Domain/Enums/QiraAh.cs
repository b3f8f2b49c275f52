namespace Madrasati.Domain.Enums;

/// <summary>
/// The reading (riwaya) a session is recited in; Warsh is the default.
/// </summary>
public enum QiraAh
{
    WarshAh,
    Hafs
}
