/*
 * Entity Framework Core context for the school data. It applies entity configurations from its own
 * assembly and routes every save overload through two checks. Both the synchronous and
 * asynchronous saves reach the overloads that take acceptAllChangesOnSuccess. These first reject
 * the save when the optional license state reports read-only mode and a tracked change is not
 * allowed. They then stamp UpdatedAt on modified BaseEntity rows before the base save runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Madrasati.Data;

public class AppDbContext(DbContextOptions<AppDbContext> options, ILicenseAccessState? licenseAccessState = null)
    : DbContext(options)
{
    /// <summary>
    /// When this is null, no read-only restriction is applied.
    /// </summary>
    private readonly ILicenseAccessState? _licenseAccessState = licenseAccessState;
    public DbSet<User> Users => Set<User>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<SchoolClass> Classes => Set<SchoolClass>();
    public DbSet<ClassEnrollment> ClassEnrollments => Set<ClassEnrollment>();
    public DbSet<AttendanceRecord> AttendanceRecords => Set<AttendanceRecord>();
    public DbSet<MemorizationRecord> MemorizationRecords => Set<MemorizationRecord>();
    public DbSet<HifzSession> HifzSessions => Set<HifzSession>();
    public DbSet<TajweedErrorType> TajweedErrorTypes => Set<TajweedErrorType>();
    public DbSet<HifzSessionTajweedError> HifzSessionTajweedErrors => Set<HifzSessionTajweedError>();
    public DbSet<Surah> Surahs => Set<Surah>();
    public DbSet<Ayah> Ayahs => Set<Ayah>();
    public DbSet<FeeStructure> FeeStructures => Set<FeeStructure>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<StudentCharge> StudentCharges => Set<StudentCharge>();
    public DbSet<PaymentAllocation> PaymentAllocations => Set<PaymentAllocation>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Picks up every entity type configuration class in this assembly.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
        base.OnModelCreating(modelBuilder);
    }

    public override int SaveChanges()
    {
        // The parameterless overload delegates, so the license check and stamping live in one
        // place for synchronous saves.
        return SaveChanges(true);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The check runs before stamping, so a rejected save throws without touching any entity's
        // UpdatedAt.
        EnsureWritesAreAllowed();
        StampTimestamps();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(CancellationToken ct = default)
    {
        return SaveChangesAsync(true, ct);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        EnsureWritesAreAllowed();
        StampTimestamps();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
    }

    private void EnsureWritesAreAllowed()
    {
        // Both a null state and a state that is not read-only compare unequal to true, so writes
        // go through.
        if (_licenseAccessState?.IsReadOnly != true)
            return;

        // A single blocked entry fails the whole save, and nothing is written.
        var hasBlockedChange = ChangeTracker.Entries().Any(IsBlockedReadOnlyWrite);
        if (!hasBlockedChange)
            return;

        // Falls back to a fixed message when the license state gives no reason.
        throw new LicenseReadOnlyException(
            string.IsNullOrWhiteSpace(_licenseAccessState.Reason)
                ? "License has expired. Read-only mode is enabled."
                : _licenseAccessState.Reason);
    }

    private static bool IsBlockedReadOnlyWrite(EntityEntry entry)
    {
        // In read-only mode every insert and delete is blocked.
        if (entry.State is EntityState.Added or EntityState.Deleted)
            return true;

        // Unchanged and detached entries need no write.
        if (entry.State != EntityState.Modified)
            return false;

        // A user row may still save if only LastLoginAt changed, which lets logins be recorded. A
        // change to LastLoginAt alone is allowed; the same change plus a name change is blocked.
        if (entry.Entity is User)
        {
            var modifiedProperties = entry.Properties
                .Where(property => property.IsModified)
                .Select(property => property.Metadata.Name);
            return modifiedProperties.Any(property => !string.Equals(property, nameof(User.LastLoginAt), StringComparison.Ordinal));
        }

        // Any other modified entity is blocked.
        return true;
    }

    private void StampTimestamps()
    {
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
        {
            // Only modified rows are stamped, in UTC; added rows are left as they are.
            if (entry.State == EntityState.Modified)
                entry.Entity.UpdatedAt = DateTime.UtcNow;
        }
    }
}
