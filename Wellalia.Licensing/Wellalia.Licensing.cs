/*
 * Declares immutable records for an online licensing and release service: a license status answer,
 * a release check request and a release manifest. The status answer derives its failure reason and
 * ban flag from its message and metadata instead of storing them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
#nullable enable
namespace Wellalia.Licensing
{
    public sealed record WellaliaOnlineLicenseStatusResponse(bool IsValid, string? Message, string LicenseKey, DateTime? ExpiresOnUtc, IReadOnlyDictionary<string, string> Metadata)
    {
        public WellaliaSignedLicenseFile? LicenseFile
        {
            get;
            init;
        }

        /// <summary>
        /// Recomputed on every read by passing Message and Metadata to the classifier, with nothing
        /// cached, so each IsBanned read classifies again.
        /// </summary>
        public WellaliaOnlineLicenseFailureReason FailureReason => WellaliaOnlineFailureClassifier.Classify(Message, Metadata);

        public bool IsBanned => FailureReason == WellaliaOnlineLicenseFailureReason.Banned;
    }
    public sealed record WellaliaReleaseCheckRequest(string ProductCode, string? LicenseKey, string CurrentVersion, string Channel, string? MachineCode, DateTime RequestedOnUtc, string Nonce, IReadOnlyDictionary<string, string> Metadata);
    /// <summary>
    /// Signature defaults to an empty string and the three localized release notes to null, so
    /// callers may omit them.
    /// </summary>
    public sealed record WellaliaReleaseManifest(string ProductCode, string ProductName, string Version, string Channel, string Title, string ReleaseNotes, string FileName, bool IsMandatory, DateTime PublishedOnUtc, long FileSize, string Sha256, string DownloadUrl, string Signature = "", string? ReleaseNotesEnglish = null, string? ReleaseNotesFrench = null, string? ReleaseNotesArabic = null);
}
