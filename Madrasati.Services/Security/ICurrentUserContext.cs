/*
 * Holds the signed-in User, settable and nullable, with read-only role flags and a nullable
 * TeacherId.
 */
using Madrasati.Domain.Entities;

namespace Madrasati.Services.Security;

public interface ICurrentUserContext
{
    User? User { get; set; }
    bool IsSuperAdmin { get; }
    bool IsAdmin { get; }
    bool IsTeacher { get; }
    int? TeacherId { get; }
}
