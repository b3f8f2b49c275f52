using Microsoft.EntityFrameworkCore;

namespace Madrasati.Data;

/// <summary>
/// يوفّر تحقّقاً سلامةً إضافيةً في الخلفيّة إن كان المزوّد SQLite و إصدار الأداة ≥ 3.42 (ميزة strict).
/// ترتيب الحذف في الـ Data Layer يتكفّل بالضمان الأساسي؛ هذا طبقة احتياطيّة.
/// </summary>
public static class DataExtensions
{
    public static async Task EnsureStrictTablesIfSupportedAsync(this AppDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sqlite_version();";
        var v = (string)(await cmd.ExecuteScalarAsync())!;

        var parts = v.Split('.');
        var major = int.Parse(parts[0]);
        var minor = int.Parse(parts[1]);
        // Only major and minor are compared, so "3.45.1" gives 3 and 45 and passes, while "3.41.2"
        // fails; a version string without a dot throws.
        var hasStrict = major > 3 || (major == 3 && minor >= 42);

        // On older engines the method returns without changing anything.
        if (!hasStrict) return;

        var strictCmd = conn.CreateCommand();
        strictCmd.CommandText = "PRAGMA strict_tables=ON;";
        strictCmd.ExecuteNonQuery();
    }
}
