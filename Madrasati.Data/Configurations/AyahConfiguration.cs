/*
 * Sets up Ayah storage for Entity Framework Core. Inserting a repeated surah, ayah and reading
 * triple fails on the unique index.
 */
using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class AyahConfiguration : IEntityTypeConfiguration<Ayah>
{
    public void Configure(EntityTypeBuilder<Ayah> builder)
    {
        // One text for each ayah in each reading.
        builder.HasIndex(a => new { a.SurahNumber, a.AyahNumber, a.QiraAh }).IsUnique();
    }
}
