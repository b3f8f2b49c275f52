/*
 * Immutable result of an app-admin recovery request.
 */
namespace Wellalia.Licensing;

/// <summary>
/// RetryAfterSeconds is optional and stays null when omitted.
/// </summary>
public sealed record WellaliaAppAdminRecoveryResponse(
    bool IsAccepted,
    string Message,
    string RequestId,
    string Status,
    int? RetryAfterSeconds = null);
