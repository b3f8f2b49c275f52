/*
 * Adds secondary indexes to the student, payment, memorization, session, class, enrollment and
 * attendance tables by running raw SQL statements, and removes them again on rollback. Up creates
 * each index with IF NOT EXISTS, so an index that already exists is skipped instead of failing the
 * migration. Down drops the same indexes in reverse order with IF EXISTS.
 */
using Madrasati.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Madrasati.Data.Migrations;

/// <summary>
/// The migration id in the attribute places this migration among the others; EF Core records it in
/// the history table after Up succeeds.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260529211400_AddOperationalPerformanceIndexes")]
public class AddOperationalPerformanceIndexes : Migration
{
    /// <summary>
    /// The index definitions are plain SQL strings, so they run as written on the database and are
    /// not translated by EF Core.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Students_IsActive ON Students (IsActive)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Students_CreatedAt ON Students (CreatedAt)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Students_EnrollmentDate ON Students (EnrollmentDate)");
        // Columns are compared left to right: a query filtering on IsActive and sorting by
        // LastName then FirstName can use this index, but a query on LastName alone cannot seek
        // into it.
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Students_IsActive_LastName_FirstName ON Students (IsActive, LastName, FirstName)");

        // These two indexes share columns in opposite order: StudentId first serves one student's
        // payments by date, while PaidAt first serves a date range across all students.
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Payments_StudentId_PaidAt ON Payments (StudentId, PaidAt)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Payments_PaidAt_StudentId ON Payments (PaidAt, StudentId)");

        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_MemorizationRecords_StudentId_MemorizedOn ON MemorizationRecords (StudentId, MemorizedOn)");

        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_HifzSessions_StudentId_SessionDate ON HifzSessions (StudentId, SessionDate)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_HifzSessions_TeacherId_SessionDate ON HifzSessions (TeacherId, SessionDate)");

        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Classes_IsActive ON Classes (IsActive)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_Classes_TeacherId_IsActive ON Classes (TeacherId, IsActive)");

        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_ClassEnrollments_SchoolClassId_IsActive ON ClassEnrollments (SchoolClassId, IsActive)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_ClassEnrollments_StudentId_IsActive ON ClassEnrollments (StudentId, IsActive)");

        // With Date leading, a query for one day's records with a given Status can seek on both
        // columns.
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_AttendanceRecords_Date_Status ON AttendanceRecords (Date, Status)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_AttendanceRecords_SchoolClassId_Date ON AttendanceRecords (SchoolClassId, Date)");
        migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_AttendanceRecords_StudentId_Date ON AttendanceRecords (StudentId, Date)");
    }

    /// <summary>
    /// IF EXISTS lets the rollback finish even when one of these indexes is already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_AttendanceRecords_StudentId_Date");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_AttendanceRecords_SchoolClassId_Date");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_AttendanceRecords_Date_Status");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ClassEnrollments_StudentId_IsActive");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ClassEnrollments_SchoolClassId_IsActive");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Classes_TeacherId_IsActive");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Classes_IsActive");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_HifzSessions_TeacherId_SessionDate");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_HifzSessions_StudentId_SessionDate");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_MemorizationRecords_StudentId_MemorizedOn");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Payments_PaidAt_StudentId");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Payments_StudentId_PaidAt");

        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Students_IsActive_LastName_FirstName");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Students_EnrollmentDate");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Students_CreatedAt");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Students_IsActive");
    }
}
