/*
 * Outcome of a cloud transfer, with a message and an optional file path.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaCloudTransferResult(
    bool IsSuccessful,
    string Message,
    string? FilePath = null);
