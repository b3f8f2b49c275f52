namespace Madrasati.Domain.Licensing;

/// <summary>
/// The one shared licence state: writable until the licence check says otherwise. Changed is
/// raised only when IsReadOnly or Reason actually changes.
/// </summary>
public sealed class LicenseAccessState : ILicenseAccessState, ILicenseAccessStateUpdater
{
    private readonly object _gate = new();
    private bool _isReadOnly;
    private string? _reason;

    public bool IsReadOnly
    {
        get { lock (_gate) return _isReadOnly; }
    }

    public string? Reason
    {
        get { lock (_gate) return _reason; }
    }

    public event EventHandler? Changed;

    public void Update(bool isReadOnly, string? reason)
    {
        lock (_gate)
        {
            if (_isReadOnly == isReadOnly && string.Equals(_reason, reason, StringComparison.Ordinal))
                return;
            _isReadOnly = isReadOnly;
            _reason = reason;
        }

        // Raised outside the lock, so handlers may read the state back.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
