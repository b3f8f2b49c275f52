using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;

namespace Madrasati.Data;

/// <summary>
/// مُصنع زمن التصميم لـ <c>dotnet ef migrations add/update</c>.
/// </summary>
public sealed class DesignTimeAppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        // مزوّد النموذج الأولي للتصميم فقط — لا يظهر في الإنتاج.
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=madrasati-design-time.db")
            .Options;
        // This context is built only for design-time tooling and has no other dependencies passed
        // in.
        return new AppDbContext(options, null);
    }
}
