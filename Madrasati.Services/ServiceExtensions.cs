/*
 * Registers the services layer with a dependency injection container, so each interface resolves
 * to its concrete class. AddServices extends IServiceCollection and returns the same collection so
 * calls can be chained. Most services are transient, giving a fresh instance on each resolution.
 * The user context, license state, license service and admin recovery cooldown are singletons,
 * shared for the container's lifetime.
 */
using Madrasati.Domain.Licensing;
using Madrasati.Services.Backup;
using Madrasati.Services.Licensing;
using Madrasati.Services.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Services;

public static class ServiceExtensions
{
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        services.AddSingleton<ICurrentUserContext, CurrentUserContext>();
        services.AddSingleton<LicenseAccessState>();
        // Both license interfaces forward to the single LicenseAccessState registered above, so
        // what ILicenseAccessStateUpdater writes is what ILicenseAccessState readers see; separate
        // registrations would create separate instances.
        services.AddSingleton<ILicenseAccessState>(provider => provider.GetRequiredService<LicenseAccessState>());
        services.AddSingleton<ILicenseAccessStateUpdater>(provider => provider.GetRequiredService<LicenseAccessState>());
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddTransient<AcademicYears.IAcademicYearService, AcademicYears.AcademicYearService>();
        services.AddTransient<Auth.IAuthService, Auth.AuthService>();
        services.AddSingleton<Auth.IAdminRecoveryCooldownService, Auth.AdminRecoveryCooldownService>();
        services.AddTransient<Audit.IAuditLogService, Audit.AuditLogService>();
        services.AddTransient<IBackupService, BackupService>();
        // Registered under its own concrete type with no interface, so consumers must request
        // CloudBackupPackage itself.
        services.AddTransient<CloudBackupPackage>();
        services.AddTransient<ICloudBackupService, CloudBackupService>();
        services.AddTransient<Settings.ISettingsService, Settings.SettingsService>();
        services.AddTransient<Students.IStudentService, Students.StudentService>();
        services.AddTransient<Teachers.ITeacherService, Teachers.TeacherService>();
        services.AddTransient<Classes.IClassService, Classes.ClassService>();
        services.AddTransient<Attendance.IAttendanceService, Attendance.AttendanceService>();
        services.AddTransient<Hifz.IHifzSessionService, Hifz.HifzSessionService>();
        services.AddTransient<Memorization.IMemorizationService, Memorization.MemorizationService>();
        services.AddTransient<Quran.IQuranReferenceService, Quran.QuranReferenceService>();
        services.AddTransient<Stats.IStatsService, Stats.StatsService>();
        services.AddTransient<Reports.IStudentProgressReportService, Reports.StudentProgressReportService>();
        services.AddTransient<Reports.ICertificateService, Reports.CertificateService>();
        services.AddTransient<Reports.IAttendanceReportService, Reports.AttendanceReportService>();
        services.AddTransient<Finance.IFinanceService, Finance.FinanceService>();
        services.AddTransient<Finance.IPaymentReceiptService, Finance.PaymentReceiptService>();
        return services;
    }
}
