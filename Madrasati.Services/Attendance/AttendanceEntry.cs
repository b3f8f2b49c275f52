/*
 * Immutable records that pair a student with an attendance status and optional notes, plus counts
 * per status.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Attendance;

public record AttendanceEntry(Student Student, AttendanceStatus Status, string? Notes = null);

public record AttendanceSummary(int Present, int Absent, int Late, int Excused, int NotMarked, int Total);
