/*
 * Immutable result of a device reset request.
 */
namespace Wellalia.Licensing;

/// <summary>
/// Unlike the recovery response, it has no retry delay.
/// </summary>
public sealed record WellaliaDeviceResetResponse(
    bool IsAccepted,
    string Message,
    string RequestId,
    string Status);
