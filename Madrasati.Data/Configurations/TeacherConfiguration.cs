/*
 * Maps the Teacher entity for EF Core: it bounds the text columns, requires both name parts,
 * leaves FullName unmapped and indexes the two names together.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class TeacherConfiguration : IEntityTypeConfiguration<Teacher>
{
    public void Configure(EntityTypeBuilder<Teacher> builder)
    {
        builder.Property(t => t.FirstName).HasMaxLength(100).IsRequired();
        builder.Property(t => t.LastName).HasMaxLength(100).IsRequired();
        builder.Property(t => t.Phone).HasMaxLength(30);
        builder.Property(t => t.Email).HasMaxLength(200);
        builder.Property(t => t.Specialization).HasMaxLength(200);
        builder.Property(t => t.Notes).HasMaxLength(2000);

        builder.Ignore(t => t.FullName);
        // The index leads with FirstName, so it serves lookups on FirstName alone or with
        // LastName.
        builder.HasIndex(t => new { t.FirstName, t.LastName });
    }
}
