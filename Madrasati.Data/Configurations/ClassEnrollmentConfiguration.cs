using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class ClassEnrollmentConfiguration : IEntityTypeConfiguration<ClassEnrollment>
{
    public void Configure(EntityTypeBuilder<ClassEnrollment> builder)
    {
        // A student has one enrolment row per class, active or not.
        builder.HasIndex(e => new { e.SchoolClassId, e.StudentId }).IsUnique();
    }
}
