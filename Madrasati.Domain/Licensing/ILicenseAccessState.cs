namespace Madrasati.Domain.Licensing;

/// <summary>
/// Whether the licence leaves the school's data writable. Changed may be raised on any thread.
/// </summary>
public interface ILicenseAccessState
{
    bool IsReadOnly { get; }
    string? Reason { get; }
    event EventHandler? Changed;
}
