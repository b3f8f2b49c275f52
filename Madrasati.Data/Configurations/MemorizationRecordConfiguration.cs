/*
 * Configures memorization record storage: caps on notes and surah name, plus indexes for lookups
 * by date, by student, and by a student's ayah range.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class MemorizationRecordConfiguration : IEntityTypeConfiguration<MemorizationRecord>
{
    public void Configure(EntityTypeBuilder<MemorizationRecord> builder)
    {
        builder.Property(r => r.Notes).HasMaxLength(1000);
        builder.Property(r => r.SurahName).HasMaxLength(120);

        builder.HasIndex(r => r.MemorizedOn);
        builder.HasIndex(r => r.StudentId);
        // Column order matters: a query must filter on StudentId, then SurahNumber, to use this
        // index for ayah range checks.
        builder.HasIndex(r => new { r.StudentId, r.SurahNumber, r.FromAyah, r.ToAyah });
    }
}
