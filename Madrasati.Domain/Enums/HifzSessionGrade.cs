/*
 * Three grades for a memorisation session, best first.
 */
namespace Madrasati.Domain.Enums;

public enum HifzSessionGrade
{
    Excellent,
    Good,
    NeedsWork
}
