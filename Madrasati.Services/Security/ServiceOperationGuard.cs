/*
 * Static checks that services call before an operation; each returns quietly or throws. The role
 * checks throw UnauthorizedAccessException for a missing, inactive or wrongly-roled user. The
 * write check throws LicenseReadOnlyException while the license is read-only.
 */
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;

namespace Madrasati.Services.Security;

internal static class ServiceOperationGuard
{
    internal static void RequireAdministrator(ICurrentUserContext user, string operation)
    {
        // A null User makes IsActive null, so the "!= true" test rejects a missing user as well as
        // an inactive one.
        if (user.User?.IsActive != true || !user.IsAdmin)
            throw new UnauthorizedAccessException($"Only administrators can {operation}.");
    }

    internal static void RequireTeachingExport(ICurrentUserContext user, string operation)
    {
        if (user.User?.IsActive != true || (!user.IsAdmin && !user.IsTeacher))
            throw new UnauthorizedAccessException($"Only administrators and teachers can {operation}.");
    }

    internal static void RequireFinanceExport(ICurrentUserContext user, string operation)
    {
        // Short-circuiting means User is non-null by the Role access; IsAdmin already covers super
        // admins.
        if (user.User?.IsActive != true
            || (!user.IsAdmin && user.User.Role != UserRole.Receptionist))
            throw new UnauthorizedAccessException(
                $"Only administrators and receptionists can {operation}.");
    }

    internal static void RequireLicensedWrite(ILicenseAccessState licenseAccessState)
    {
        if (!licenseAccessState.IsReadOnly)
            return;
        // With a null, empty or whitespace reason, the default expiry message is used instead.
        throw new LicenseReadOnlyException(string.IsNullOrWhiteSpace(licenseAccessState.Reason)
            ? "License has expired. Read-only mode is enabled."
            : licenseAccessState.Reason);
    }
}
