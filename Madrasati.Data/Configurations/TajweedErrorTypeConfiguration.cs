/*
 * Maps tajweed error types for EF Core and seeds ten rows, each with a unique code and Arabic,
 * English and French names built by a small factory method.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class TajweedErrorTypeConfiguration : IEntityTypeConfiguration<TajweedErrorType>
{
    public void Configure(EntityTypeBuilder<TajweedErrorType> builder)
    {
        // Seed rows need explicit keys, so the database never generates Ids and any new row must
        // set its own.
        builder.Property(t => t.Id).ValueGeneratedNever();
        builder.Property(t => t.Code).HasMaxLength(50).IsRequired();
        builder.Property(t => t.NameArabic).HasMaxLength(100).IsRequired();
        builder.Property(t => t.NameEnglish).HasMaxLength(100).IsRequired();
        builder.Property(t => t.NameFrench).HasMaxLength(100).IsRequired();
        // Two types with the same code are rejected, including a later row that clashes with a
        // seeded code.
        builder.HasIndex(t => t.Code).IsUnique();

        // HasData rows go into migrations, so changing an Id or value here yields a migration that
        // updates or removes the seeded row.
        builder.HasData(
            T(1, "Madd", "المد", "Madd", "Madd"),
            T(2, "Ghunnah", "الغنة", "Ghunnah", "Ghunnah"),
            T(3, "Qalqalah", "القلقلة", "Qalqalah", "Qalqalah"),
            T(4, "Idgham", "الإدغام", "Idgham", "Idgham"),
            T(5, "Ikhfa", "الإخفاء", "Ikhfa", "Ikhfa"),
            T(6, "Iqlab", "الإقلاب", "Iqlab", "Iqlab"),
            T(7, "Izhar", "الإظهار", "Izhar", "Izhar"),
            T(8, "Makharij", "المخارج", "Articulation points", "Points d'articulation"),
            T(9, "Sifat", "الصفات", "Letter characteristics", "Caractéristiques des lettres"),
            T(10, "WaqfIbtida", "الوقف والابتداء", "Stopping and starting", "Arrêt et reprise"));
    }

    /// <summary>
    /// Every seeded type starts active.
    /// </summary>
    private static TajweedErrorType T(int id, string code, string ar, string en, string fr) => new()
    {
        Id = id,
        Code = code,
        NameArabic = ar,
        NameEnglish = en,
        NameFrench = fr,
        IsActive = true,
    };
}
