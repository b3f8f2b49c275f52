namespace Madrasati.Domain.Licensing;

/// <summary>
/// A write refused because the licence is in read-only mode; the message is the licence's reason.
/// </summary>
public sealed class LicenseReadOnlyException(string message) : InvalidOperationException(message);
