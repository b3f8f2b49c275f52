/*
 * Holds the signed-in user and derives role flags from it; while User is null, every flag is false
 * and TeacherId is null.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Security;

public class CurrentUserContext : ICurrentUserContext
{
    public User? User { get; set; }
    public bool IsSuperAdmin => User?.Role == UserRole.SuperAdmin;
    public bool IsAdmin => IsSuperAdmin || User?.Role == UserRole.Admin;
    public bool IsTeacher => User?.Role == UserRole.Teacher;
    /// <summary>
    /// Only a user with the Teacher role yields a TeacherId; any other role gives null.
    /// </summary>
    public int? TeacherId => User?.Role == UserRole.Teacher ? User.TeacherId : null;
}
