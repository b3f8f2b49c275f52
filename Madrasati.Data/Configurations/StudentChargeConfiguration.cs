using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

/// <summary>
/// EF Fluent-API mapping for <see cref="StudentCharge"/>. Follows the same standards as
/// <see cref="StudentConfiguration"/>: explicit column sizes/precision, cascade-delete on
/// the Student FK, SetNull on the SchoolClass FK, Restrict on the FeeStructure FK, and the
/// indexes that support the common list/filter/sort queries.
/// </summary>
public sealed class StudentChargeConfiguration : IEntityTypeConfiguration<StudentCharge>
{
    public void Configure(EntityTypeBuilder<StudentCharge> builder)
    {
        builder.Property(c => c.AcademicYear).HasMaxLength(40);
        builder.Property(c => c.PeriodKey).HasMaxLength(80).IsRequired();
        // Precision 12 with scale 2 allows values up to 9,999,999,999.99, with cents kept exactly.
        builder.Property(c => c.Amount).HasPrecision(12, 2);
        // Enums are stored as their int values, so reordering or renumbering enum members changes
        // the meaning of rows already saved.
        builder.Property(c => c.Currency).HasConversion<int>();
        builder.Property(c => c.Purpose).HasConversion<int>();
        builder.Property(c => c.Description).HasMaxLength(240);

        builder.HasOne(c => c.Student)
            .WithMany()
            .HasForeignKey(c => c.StudentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(c => c.SchoolClass)
            .WithMany()
            .HasForeignKey(c => c.SchoolClassId)
            .OnDelete(DeleteBehavior.SetNull);

        // Restrict blocks deleting a fee structure while any charge still points at it.
        builder.HasOne(c => c.FeeStructure)
            .WithMany()
            .HasForeignKey(c => c.FeeStructureId)
            .OnDelete(DeleteBehavior.Restrict);

        // At most one charge per student/fee-structure/period.
        builder.HasIndex(c => new { c.StudentId, c.FeeStructureId, c.PeriodKey }).IsUnique();
        // Supports due-date range queries that filter on the voided flag.
        builder.HasIndex(c => new { c.DueDate, c.IsVoided });
        builder.HasIndex(c => new { c.StudentId, c.DueDate });
    }
}
