/*
 * Immutable positional records pairing a prepare request, which lists academic years, with a
 * response carrying upload details, an encoded key and a byte limit.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

public sealed record WellaliaCloudBackupPrepareRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string AppVersion,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyList<string> AcademicYears,
    IReadOnlyDictionary<string, string>? Metadata = null);

public sealed record WellaliaCloudBackupPrepareResponse(
    bool IsAccepted,
    string Message,
    string BackupId,
    string UploadUrl,
    string DataKeyBase64,
    DateTime? UploadExpiresOnUtc,
    long MaxUploadBytes);
