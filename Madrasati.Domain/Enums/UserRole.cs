namespace Madrasati.Domain.Enums;

/// <summary>
/// Stored as its number: reordering changes which role each user has. The names are written to
/// the audit log.
/// </summary>
public enum UserRole
{
    SuperAdmin,
    Admin,
    Teacher,
    Receptionist,
    Accountant,
    Viewer
}
