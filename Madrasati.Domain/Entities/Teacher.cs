/*
 * A teacher's record: contact details, specialisation, join date, notes and an active flag that
 * starts true. FullName joins first and last name with a space and trims, so an empty part leaves
 * none behind.
 */
using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

public class Teacher : BaseEntity
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public Gender Gender { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Specialization { get; set; } = string.Empty;
    public DateTime JoinDate { get; set; }
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;

    public string FullName => $"{FirstName} {LastName}".Trim();
}
