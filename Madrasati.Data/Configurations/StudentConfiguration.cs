/*
 * Maps the Student entity for EF Core: it caps text column lengths, requires both name parts,
 * keeps FullName out of the table and indexes the name, status and date columns.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class StudentConfiguration : IEntityTypeConfiguration<Student>
{
    public void Configure(EntityTypeBuilder<Student> builder)
    {
        builder.Property(s => s.FirstName).HasMaxLength(100).IsRequired();
        builder.Property(s => s.LastName).HasMaxLength(100).IsRequired();
        builder.Property(s => s.ParentName).HasMaxLength(200);
        builder.Property(s => s.ParentPhone).HasMaxLength(30);
        builder.Property(s => s.Notes).HasMaxLength(2000);

        // FullName gets no column, so queries EF translates to SQL cannot filter or sort on it;
        // use FirstName and LastName.
        builder.Ignore(s => s.FullName);

        // Indexes for searching and sorting students by name, status and dates.
        builder.HasIndex(s => new { s.FirstName, s.LastName });
        builder.HasIndex(s => s.IsActive);
        builder.HasIndex(s => s.CreatedAt);
        builder.HasIndex(s => s.EnrollmentDate);

        // Active students ordered by name.
        builder.HasIndex(s => new { s.IsActive, s.LastName, s.FirstName });
    }
}
