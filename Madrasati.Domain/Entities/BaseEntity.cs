namespace Madrasati.Domain.Entities;

/// <summary>
/// Generated key and timestamps shared by the school's own records. CreatedAt is set when the
/// object is built; the context stamps UpdatedAt on every modified save.
/// </summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
