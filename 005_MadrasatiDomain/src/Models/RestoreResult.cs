namespace Madrasati.Domain.Models;

/// <summary>
/// The outcome of restoring a backup, with a message for the user.
/// </summary>
public sealed record RestoreResult(bool Success, string Message);
