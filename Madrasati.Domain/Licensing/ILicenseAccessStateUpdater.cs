namespace Madrasati.Domain.Licensing;

/// <summary>
/// Written by the licence check after each validation.
/// </summary>
public interface ILicenseAccessStateUpdater
{
    void Update(bool isReadOnly, string? reason);
}
