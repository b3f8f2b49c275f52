namespace Madrasati.Services.Auth;

/// <summary>
/// Whether a recovery request may be sent now; otherwise the seconds left to wait.
/// </summary>
public sealed record AdminRecoveryCooldownStatus(bool CanAttempt, int SecondsRemaining, int AttemptCount);
