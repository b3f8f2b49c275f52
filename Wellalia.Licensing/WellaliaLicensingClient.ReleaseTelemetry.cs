namespace Wellalia.Licensing
{
    /// <summary>
    /// Sent by the installed app to report an update lifecycle event.
    /// </summary>
    public sealed record WellaliaReleaseEventRequest(
        string ProductCode,
        string LicenseKey,
        string MachineCode,
        string EventKind,
        string? CurrentVersion,
        string? TargetVersion,
        string? Channel,
        string? ReleaseId,
        string? AppVersion,
        long Bytes,
        string? Message,
        DateTime CreatedOnUtc,
        string Nonce,
        IReadOnlyDictionary<string, string> Metadata);

    /// <summary>
    /// Answer the server returns for a WellaliaReleaseEventRequest, saying through IsAccepted
    /// whether it took the reported event, with an accompanying Message.
    /// </summary>
    public sealed record WellaliaReleaseEventResponse(
        bool IsAccepted,
        string Message);
}
