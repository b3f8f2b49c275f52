/*
 * Adds the restore-only account sign-in to the license service. The returned license is first
 * validated and checked for online-managed provenance, then checked against any other active
 * license on this installation. Only after that is it persisted and blocked with a reason, the
 * saved online-check state removed and a device session captured.
 */
namespace Wellalia.Licensing;

public sealed partial class WellaliaLocalLicenseService
{
    /// <summary>
    /// A sign-in whose metadata says restoreOnly: the account's license was revoked or not found,
    /// but its cloud backups may still be restored. The signed license is kept for this
    /// installation, a server block records the reason (the only two reasons that still allow a
    /// device session), the device credential is captured, and the result stays invalid.
    /// </summary>
    private async Task<WellaliaLicenseValidationResult> InstallRestoreOnlyAccountResponseAsync(
        WellaliaAppAccountAuthResponse response,
        CancellationToken cancellationToken)
    {
        if (response.LicenseFile is null || string.IsNullOrWhiteSpace(response.LicenseKey))
        {
            return Failed("No license was returned for this account.");
        }

        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return Failed("Product public signing key is missing.");
        }

        var result = WellaliaSignedLicenseValidator.Validate(response.LicenseFile, _options.PublicKeyPem, _options.Product, MachineCode);
        // A license that fails validation is returned with its own result. A valid one that is not
        // online-managed for this key gets a provenance failure instead.
        if (!IsTrustedForThisInstallation(result) || !IsOnlineManagedLicense(result.License!, response.LicenseKey))
        {
            return result.IsValid ? Failed("Account sign-in returned a license without online-managed provenance.") : result;
        }

        // Unless the metadata marks an explicit replacement, an account tied to another active
        // license is refused. Nothing has been written at this point.
        if (!IsExplicitLicenseReplacement(response.Metadata)
            && await WouldReplaceActiveOnlineLicenseAsync(result.License!, response.LicenseKey, cancellationToken))
        {
            return new WellaliaLicenseValidationResult(
                false,
                "This portal account belongs to a different active license. Sign in with the account linked to this installation.",
                result.License);
        }

        // The classifier reads FailureCode, falling back to Message. NotFound is kept, and every
        // other outcome, an unknown one included, is recorded as Revoked.
        var reason = WellaliaOnlineFailureClassifier.Classify(response.FailureCode ?? response.Message, response.Metadata)
            == WellaliaOnlineLicenseFailureReason.NotFound
                ? WellaliaOnlineLicenseFailureReason.NotFound
                : WellaliaOnlineLicenseFailureReason.Revoked;
        var message = string.IsNullOrWhiteSpace(response.Message)
            ? "This license is no longer active. Existing cloud backups can still be restored."
            : response.Message;
        // The license key is stored trimmed, with the install time in UTC.
        var installed = new InstalledLocalLicense(response.LicenseKey.Trim(), DateTime.UtcNow, response.LicenseFile);
        await PersistInstalledLicenseAsync(installed, cancellationToken);
        await WellaliaLicenseBlockStore.BlockAsync(
            LicenseBlockStatePath,
            _options.Product.ProductCode,
            MachineCode,
            response.LicenseKey,
            result.License!.LicenseId,
            reason,
            message,
            _options.ShortActivationSecret,
            response.Metadata,
            cancellationToken: cancellationToken);
        TryDeleteFile(OnlineCheckStatePath);
        await CaptureDeviceSessionAsync(response.Metadata, result.License, response.LicenseKey, cancellationToken);
        // The result is invalid yet still carries the license. The reason goes out as its enum
        // name, for example "Revoked".
        return new WellaliaLicenseValidationResult(false, message, result.License, false, null, false, reason.ToString());
    }
}
