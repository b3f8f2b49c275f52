/*
 * A sign-in account with a password hash, display name, role, active flag and last sign-in time,
 * optionally linked to a teacher profile.
 */
using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

public class User : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// The teacher profile of a Teacher account.
    /// </summary>
    public int? TeacherId { get; set; }
    public Teacher? Teacher { get; set; }
}
