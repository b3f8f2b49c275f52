/*
 * The two genders recorded for students and teachers.
 */
namespace Madrasati.Domain.Enums;

public enum Gender
{
    Male,
    Female
}
