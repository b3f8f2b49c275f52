namespace Madrasati.Services.Audit;

/// <summary>
/// One AUDIT line of the log; Details is the text after the action, RawLine the whole line.
/// </summary>
public sealed record AuditLogEntry(DateTime Timestamp, string Action, string User, string Role, string Details, string RawLine);
