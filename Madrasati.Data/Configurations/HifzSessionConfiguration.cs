/*
 * Configures hifz session storage: length caps on notes and surah name, an index on the session
 * date, and an optional teacher link.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class HifzSessionConfiguration : IEntityTypeConfiguration<HifzSession>
{
    public void Configure(EntityTypeBuilder<HifzSession> builder)
    {
        builder.Property(s => s.Notes).HasMaxLength(1000);
        builder.Property(s => s.SurahName).HasMaxLength(120);

        // Indexing SessionDate lets filters and sorts on the session date use the index instead of
        // scanning every row.
        builder.HasIndex(s => s.SessionDate);

        // Deleting a teacher keeps the session and clears its TeacherId.
        builder.HasOne(s => s.Teacher)
            .WithMany()
            .HasForeignKey(s => s.TeacherId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
