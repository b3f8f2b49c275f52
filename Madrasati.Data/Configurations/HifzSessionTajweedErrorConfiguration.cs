using Madrasati.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Madrasati.Data.Configurations;

public class HifzSessionTajweedErrorConfiguration : IEntityTypeConfiguration<HifzSessionTajweedError>
{
    public void Configure(EntityTypeBuilder<HifzSessionTajweedError> builder)
    {
        // A session records each error type at most once; the pair is the key.
        builder.HasKey(e => new { e.HifzSessionId, e.TajweedErrorTypeId });
    }
}
