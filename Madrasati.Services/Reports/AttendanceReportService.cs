/*
 * Builds a printable attendance report as a QuestPDF document for an inclusive date range,
 * optionally narrowed to one class and always narrowed to the current teacher's classes when a
 * teacher is signed in. GeneratePdfAsync checks export permission and licensed write access,
 * registers fonts, loads figures through GetDataAsync and passes them to the static Compose
 * helpers. Those helpers lay out a header, status summary cards, per-day detail tables and
 * signature boxes. Header and content are wrapped right-to-left or left-to-right by language. Each
 * successful export is written to the audit log.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Documents;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Serilog;
using System.Linq.Expressions;

namespace Madrasati.Services.Reports;

/// <summary>
/// Holds no per-report state; every report's data travels as an AttendanceReportData value passed
/// down to the static layout helpers.
/// </summary>
public class AttendanceReportService : IAttendanceReportService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;
    /// <summary>
    /// Shared by all instances. It is set after the first registration pass even when a font file
    /// was missing, so later reports never retry the font files.
    /// </summary>
    private static bool _fontsRegistered;

    public AttendanceReportService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    /// <summary>
    /// Writes the finished PDF to outputPath, then logs an audit entry with the record count and
    /// the filters used.
    /// </summary>
    public async Task GeneratePdfAsync(int? classId, DateTime from, DateTime to, string outputPath)
    {
        ServiceOperationGuard.RequireTeachingExport(_user, "export attendance reports");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // Sets QuestPDF's process-wide license setting, which must be set before the document is
        // generated.
        QuestPDF.Settings.License = LicenseType.Community;
        RegisterFonts();
        var data = await GetDataAsync(classId, from, to);
        var text = AttendanceReportText.For(data.Settings.Language);
        // Repeats the permission and license checks after the awaited data load, so both are
        // checked again right before the file is written.
        ServiceOperationGuard.RequireTeachingExport(_user, "export attendance reports");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        // GeneratePdf at the end of this chain renders the whole document and writes it to
        // outputPath in one step.
        Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(30);
            page.DefaultTextStyle(x => x.FontFamily(text.FontFamily).FontSize(9).FontColor("#0F172A"));
            page.Background().Border(2).BorderColor("#0F4C5C");

            page.Header().Element(c => Directional(c, text, inner => ComposeHeader(inner, data, text)));
            page.Content().PaddingVertical(18).Element(c => Directional(c, text, inner =>
            {
                inner.Column(column =>
                {
                    column.Spacing(12);
                    column.Item().Element(c => ComposeSummary(c, data, text));
                    column.Item().Element(c => ComposeRecords(c, data, text));
                    column.Item().Element(c => ComposeSignatures(c, data, text));
                });
            }));
            // The footer is not passed through Directional. It reads label, today's date, the page
            // label, then "current/total", for example "... - Page 2/5".
            page.Footer().AlignCenter().Text(t =>
            {
                t.Span(text.GeneratedBy);
                t.Span(" - ");
                t.Span(DateTime.Today.ToString("yyyy-MM-dd"));
                t.Span($" - {text.Page} ");
                t.CurrentPageNumber();
                t.Span("/");
                t.TotalPages();
            });
        })).GeneratePdf(outputPath);

        // A null user is logged as "system" with role "Unknown", and a null classId as "All".
        Log.Information(
            "AUDIT AttendanceReportGenerated User={User} Role={Role} ClassId={ClassId} From={From} To={To} Records={Records} OutputPath={OutputPath}",
            _user.User?.Username ?? "system",
            _user.User?.Role.ToString() ?? "Unknown",
            classId?.ToString() ?? "All",
            from.Date.ToString("yyyy-MM-dd"),
            to.Date.ToString("yyyy-MM-dd"),
            data.Records.Count,
            outputPath);
    }

    /// <summary>
    /// Chooses reading direction from the text bundle's language: Arabic gets right-to-left, and
    /// every other language gets left-to-right.
    /// </summary>
    private static void Directional(IContainer container, AttendanceReportText text, Action<IContainer> content)
    {
        if (text.Language == AppLanguage.Arabic)
            container.ContentFromRightToLeft().Element(content);
        else
            container.ContentFromLeftToRight().Element(content);
    }

    /// <summary>
    /// Returns the totals for all four statuses, but detail records only for absent, excused and
    /// late entries. Both come from the same filtered query, which runs as two database round
    /// trips.
    /// </summary>
    public async Task<AttendanceReportData> GetDataAsync(int? classId, DateTime from, DateTime to)
    {
        ServiceOperationGuard.RequireTeachingExport(_user, "view attendance reports");

        // Dropping the time makes the range whole days on both ends. For example, a `to` of 17:45
        // on a day still includes records from that whole day, because the filter compares
        // a.Date.Date.
        from = from.Date;
        to = to.Date;
        // With no settings row, a default AppSettings is used, so names and language fall back to
        // its defaults.
        var settings = await _db.AppSettings.FirstOrDefaultAsync() ?? new AppSettings();
        var classesQuery = _db.Classes.Include(c => c.Teacher).AsQueryable();
        // A teacher only sees their own classes. A classId belonging to another teacher therefore
        // yields a null schoolClass here, and the record filter below returns nothing for it.
        if (_user.TeacherId is int teacherId) classesQuery = classesQuery.Where(c => c.TeacherId == teacherId);
        // A null classId means all classes, and the header then shows the AllClasses label.
        var schoolClass = classId is null ? null : await classesQuery.FirstOrDefaultAsync(c => c.Id == classId.Value);
        var q = _db.AttendanceRecords.Include(a => a.Student).Include(a => a.SchoolClass)
            .Where(a => a.Date.Date >= from && a.Date.Date <= to);
        if (_user.TeacherId is int scopedTeacherId)
            q = q.Where(a => a.SchoolClass.TeacherId == scopedTeacherId);
        if (classId is int selectedClassId) q = q.Where(a => a.SchoolClassId == selectedClassId);
        // Grouping happens in the database, so only one row per status that actually occurs comes
        // back.
        var counts = await q.GroupBy(a => a.Status).Select(g => new { Status = g.Key, Count = g.Count() }).ToListAsync();
        // A status with no rows in the range counts as 0 rather than failing.
        int Count(AttendanceStatus status) => counts.FirstOrDefault(c => c.Status == status)?.Count ?? 0;
        // Sorted newest day first, then by class name, then by student last and first name.
        var records = await q.Where(a => a.Status == AttendanceStatus.Absent || a.Status == AttendanceStatus.Excused || a.Status == AttendanceStatus.Late)
            .OrderByDescending(a => a.Date).ThenBy(a => a.SchoolClass.Name).ThenBy(a => a.Student.LastName).ThenBy(a => a.Student.FirstName).ToListAsync();
        return new AttendanceReportData(settings, schoolClass, from, to, Count(AttendanceStatus.Present), Count(AttendanceStatus.Absent), Count(AttendanceStatus.Late), Count(AttendanceStatus.Excused), records);
    }

    /// <summary>
    /// Lays out three columns: a 58-point logo, school name with title and contact in the flexible
    /// middle, and a 190-point right column with report date, period and class. Dates use the Inter
    /// font so digits render consistently in any language.
    /// </summary>
    private static void ComposeHeader(IContainer container, AttendanceReportData data, AttendanceReportText text)
    {
        container.BorderBottom(2).BorderColor("#0F4C5C").PaddingBottom(14).Row(row =>
        {
            row.ConstantItem(58).Element(c => ComposeLogo(c, data.Settings));
            row.RelativeItem(1).PaddingLeft(14).Column(column =>
            {
                column.Item().Text(SchoolName(data.Settings)).FontSize(15).Bold();
                column.Item().Text(text.Title).FontSize(19).SemiBold().FontColor("#0F4C5C");
                column.Item().Text(text.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                column.Item().Text(SchoolContact(data.Settings)).FontSize(8).FontColor(Colors.Grey.Darken1);
            });
            row.ConstantItem(190).AlignRight().Column(column =>
            {
                column.Item().Text(text.ReportDate).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken1);
                column.Item().Text(DateTime.Today.ToString("yyyy-MM-dd")).FontSize(9).FontFamily("Inter");
                column.Item().PaddingTop(5).Text(text.ReportPeriod).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken1);
                column.Item().Text($"{text.From} {data.From:yyyy-MM-dd} / {text.To} {data.To:yyyy-MM-dd}").FontSize(9).FontFamily("Inter");
                column.Item().PaddingTop(5).Text(text.Class).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken1);
                column.Item().Text(data.SchoolClass?.Name ?? text.AllClasses).FontSize(9).FontFamily(ValueFont(text.Language));
            });
        });
    }

    private static void ComposeLogo(IContainer container, AppSettings settings) =>
        DocumentLogo.Compose(container, settings, 54);

    /// <summary>
    /// Four equal-width cards show present, absent, late and excused totals, each in its own
    /// colour.
    /// </summary>
    private static void ComposeSummary(IContainer container, AttendanceReportData data, AttendanceReportText text)
    {
        container.Row(row =>
        {
            SummaryCard(row, text.Present, data.Present.ToString(), "#15803D");
            SummaryCard(row, text.Absent, data.Absent.ToString(), "#9D2E2E");
            SummaryCard(row, text.Late, data.Late.ToString(), "#B45309");
            SummaryCard(row, text.Excused, data.Excused.ToString(), "#2563EB");
        });
    }

    private static void SummaryCard(RowDescriptor row, string label, string value, string color)
    {
        row.RelativeItem().PaddingRight(8).Border(1).BorderColor("#E5E7EB").Padding(10).Column(column =>
        {
            column.Item().Text(value).FontSize(18).Bold().FontColor(color);
            column.Item().Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// Shows a single "no events" box when no detail records exist. Otherwise it regroups the
    /// records by calendar day, newest first, and gives each day a date band and its own
    /// four-column table. The table columns use relative widths 2 : 1.4 : 1 : 2, and the header row
    /// repeats per day.
    /// </summary>
    private static void ComposeRecords(IContainer container, AttendanceReportData data, AttendanceReportText text)
    {
        container.Column(column =>
        {
            column.Item().Text(text.Details).FontSize(13).Bold().FontColor("#0F4C5C");
            // An empty item with top padding works only as vertical spacing before the content.
            column.Item().PaddingTop(6);
            if (data.Records.Count == 0)
            {
                column.Item().Border(1).BorderColor("#E5E7EB").Padding(10).Text(text.NoEvents).FontColor(Colors.Grey.Darken1);
                return;
            }

            foreach (var group in data.Records.GroupBy(r => r.Date.Date).OrderByDescending(g => g.Key))
            {
                column.Item().PaddingTop(8).Background("#E6F7F4").Border(1).BorderColor("#D1FAE5").Padding(7)
                    .Text(group.Key.ToString("yyyy-MM-dd")).FontSize(10).Bold().FontColor("#0F4C5C");

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(2);
                        c.RelativeColumn(1.4f);
                        c.RelativeColumn(1);
                        c.RelativeColumn(2);
                    });
                    Header(table, text.Student, text.Class, text.Status, text.Notes);
                    // Within one day, rows are ordered by student last name, then first name.
                    foreach (var r in group.OrderBy(r => r.Student.LastName).ThenBy(r => r.Student.FirstName))
                    {
                        // Cells are filled row by row, so each record must add exactly four cells
                        // to match the four columns.
                        Cell(table, r.Student?.FullName ?? "-", text.Language);
                        Cell(table, r.SchoolClass?.Name ?? "-", text.Language);
                        Cell(table, StatusText(r.Status, text.Language), text.Language);
                        Cell(table, ValueOrDash(r.Notes), text.Language);
                    }
                });
            }
        });
    }

    /// <summary>
    /// The teacher name comes from the selected class's teacher. With no class selected or no
    /// teacher loaded, the generic Teacher label is shown instead.
    /// </summary>
    private static void ComposeSignatures(IContainer container, AttendanceReportData data, AttendanceReportText text)
    {
        container.PaddingTop(18).Row(row =>
        {
            SignatureBox(row, text.TeacherSignature, data.SchoolClass?.Teacher?.FullName ?? text.Teacher);
            SignatureBox(row, text.AdminSignature, PrincipalName(data.Settings));
            // Fixed 120 by 64 point box left empty for a stamp, apart from its caption.
            row.ConstantItem(120).Border(1).BorderColor("#CBD5E1").Padding(8).Height(64).AlignCenter().AlignMiddle().Text(text.SchoolStamp).FontSize(9).FontColor(Colors.Grey.Darken1);
        });
    }

    private static void SignatureBox(RowDescriptor row, string label, string name) =>
        row.RelativeItem().PaddingRight(12).Column(column =>
        {
            // Blank 34-point space above the line, left for a handwritten signature.
            column.Item().Height(34);
            column.Item().BorderTop(1).BorderColor("#CBD5E1").PaddingTop(6).Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
            column.Item().Text(name).FontSize(9).SemiBold();
        });

    /// <summary>
    /// Adds one bold cell per label. With four labels this fills exactly one row of the four-column
    /// table.
    /// </summary>
    private static void Header(TableDescriptor table, params string[] headers)
    {
        foreach (var h in headers)
            table.Cell().Background("#F1F5F9").BorderBottom(1).BorderColor("#E5E7EB").Padding(6).Text(h).Bold();
    }

    private static void Cell(TableDescriptor table, string value, AppLanguage language) =>
        table.Cell().BorderBottom(1).BorderColor("#E5E7EB").Padding(4).Text(value).FontFamily(ValueFont(language));

    /// <summary>
    /// Loads fonts from Assets/Fonts under the application directory and silently skips any file
    /// that is absent. The family names "Cairo" and "Inter" used in the layout rely on these files.
    /// </summary>
    private static void RegisterFonts()
    {
        if (_fontsRegistered)
            return;

        string fontDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        string arabicFont = Path.Combine(fontDirectory, "Cairo-Variable.ttf");
        string latinFont = Path.Combine(fontDirectory, "Inter-Variable.ttf");
        if (File.Exists(arabicFont))
            using (var font = File.OpenRead(arabicFont)) FontManager.RegisterFont(font);
        if (File.Exists(latinFont))
            using (var font = File.OpenRead(latinFont)) FontManager.RegisterFont(font);
        _fontsRegistered = true;
    }

    /// <summary>
    /// Arabic and French get their own labels, and any other language falls back to English. Any
    /// status outside the four known values shows "-".
    /// </summary>
    private static string StatusText(AttendanceStatus status, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => status switch
        {
            AttendanceStatus.Present => "حاضر",
            AttendanceStatus.Absent => "غائب",
            AttendanceStatus.Late => "متأخر",
            AttendanceStatus.Excused => "معذور",
            _ => "-"
        },
        AppLanguage.French => status switch
        {
            AttendanceStatus.Present => "Présent",
            AttendanceStatus.Absent => "Absent",
            AttendanceStatus.Late => "Retard",
            AttendanceStatus.Excused => "Excusé",
            _ => "-"
        },
        _ => status switch
        {
            AttendanceStatus.Present => "Present",
            AttendanceStatus.Absent => "Absent",
            AttendanceStatus.Late => "Late",
            AttendanceStatus.Excused => "Excused",
            _ => "-"
        }
    };

    /// <summary>
    /// The Arabic name is used only when the settings language is Arabic and that name is not
    /// blank. Otherwise SchoolName is used, and if that is blank too, the literal "Madrasati".
    /// </summary>
    private static string SchoolName(AppSettings settings) =>
        settings.Language == AppLanguage.Arabic && !string.IsNullOrWhiteSpace(settings.SchoolNameAr)
            ? settings.SchoolNameAr
            : string.IsNullOrWhiteSpace(settings.SchoolName) ? "Madrasati" : settings.SchoolName;

    /// <summary>
    /// A blank principal name falls back to the school name, so the admin signature box is never
    /// empty.
    /// </summary>
    private static string PrincipalName(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.PrincipalName) ? SchoolName(settings) : settings.PrincipalName;

    /// <summary>
    /// Blank entries are dropped before joining. For example, an address plus an email with no
    /// phone gives "address | email", and with nothing set the result is an empty string.
    /// </summary>
    private static string SchoolContact(AppSettings settings)
    {
        var parts = new[] { settings.SchoolAddress, Ltr(settings.SchoolPhone), Ltr(settings.SchoolEmail) }
            .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        return parts.Count == 0 ? string.Empty : string.Join(" | ", parts);
    }

    private static string ValueFont(AppLanguage language) => language == AppLanguage.Arabic ? "Cairo" : "Inter";

    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// Wraps the value in Unicode left-to-right marks, so phone numbers and emails keep their
    /// character order inside right-to-left text. Blank input stays empty, so SchoolContact drops
    /// it.
    /// </summary>
    private static string Ltr(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : "\u200E" + value + "\u200E";
}
