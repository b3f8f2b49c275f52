namespace Madrasati.Domain.Enums;

/// <summary>
/// None, the default, means not marked: such a record counts as unrecorded.
/// </summary>
public enum AttendanceStatus
{
    None,
    Present,
    Absent,
    Late,
    Excused
}
