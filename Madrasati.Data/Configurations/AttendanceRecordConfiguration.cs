/*
 * Maps attendance records for Entity Framework Core: notes are capped at 500 characters and the
 * date gets its own index.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class AttendanceRecordConfiguration : IEntityTypeConfiguration<AttendanceRecord>
{
    public void Configure(EntityTypeBuilder<AttendanceRecord> builder)
    {
        builder.Property(a => a.Notes).HasMaxLength(500);

        // The unique index leads with the class, so date-only filters need this separate index.
        builder.HasIndex(a => a.Date);
        // One record per class, student and day.
        builder.HasIndex(a => new { a.SchoolClassId, a.StudentId, a.Date }).IsUnique();
    }
}
