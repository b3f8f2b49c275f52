/*
 * Builds a per-student progress report. GetDataAsync loads one student, limited to the current
 * teacher's active classes when the user is a teacher, together with that student's memorization
 * records, latest hifz sessions, tajweed error totals and absence events for a date range.
 * GeneratePdfAsync checks permissions, registers fonts once per process and calls GetDataAsync. It
 * then lays out an A4 QuestPDF document whose sections are drawn by the static Compose helpers in
 * a fixed order. Labels come from ReportText for the saved application language, Arabic switches
 * layout to right-to-left, and each generated file is written to the audit log.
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

namespace Madrasati.Services.Reports;

/// <summary>
/// Each instance holds a database context, the caller's identity and the license state. The only
/// state shared between instances is the static font-registration flag.
/// </summary>
public class StudentProgressReportService : IStudentProgressReportService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;
    /// <summary>
    /// Static, so it is shared by every instance in the process. Once it is set, RegisterFonts does
    /// nothing on later calls.
    /// </summary>
    private static bool _fontsRegistered;

    public StudentProgressReportService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    public async Task<StudentProgressReportData> GetDataAsync(int studentId, DateTime from, DateTime to)
    {
        // The permission check runs before any query, so a caller without export rights learns
        // nothing about whether the student exists.
        ServiceOperationGuard.RequireTeachingExport(_user, "view student progress reports");
        // Both bounds are cut to midnight and compared against the .Date of each stored timestamp,
        // so the whole end day is included. For example, from 2024-03-01 15:00 and to 2024-03-10
        // 09:00 still match a record at 2024-03-10 18:30.
        from = from.Date;
        to = to.Date;
        var studentsQuery = _db.Students.AsQueryable();
        // Teachers only see students who have an active enrollment in a class they teach. Users
        // without a TeacherId see all students.
        if (_user.TeacherId is { } teacherId)
        {
            // This stays an IQueryable, so EF Core folds it into the student query as a subquery
            // instead of loading the IDs first.
            var teacherStudentIds = _db.ClassEnrollments
                .Where(e => e.IsActive && e.SchoolClass.TeacherId == teacherId)
                .Select(e => e.StudentId);
            studentsQuery = studentsQuery.Where(s => teacherStudentIds.Contains(s.Id));
        }

        // The lookup goes through the possibly filtered query. A student outside the teacher's
        // classes therefore gives the same null result as a missing ID.
        var student = await studentsQuery.FirstOrDefaultAsync(s => s.Id == studentId);
        if (student is null)
        {
            // Null means "not found or not visible". GeneratePdfAsync turns this into an
            // InvalidOperationException, and other callers must check for it.
            return null!;
        }

        // If no settings row exists, a default AppSettings is used, so language and school fields
        // fall back to their defaults.
        var settings = await _db.AppSettings.FirstOrDefaultAsync() ?? new AppSettings();
        // All memorization records in the range are loaded, newest first, with records from the
        // same moment ordered by surah number. The PDF shows only the first 14, but the summary
        // cards count all of them.
        var records = await _db.MemorizationRecords
            .Where(m => m.StudentId == studentId && m.MemorizedOn.Date >= from && m.MemorizedOn.Date <= to)
            .OrderByDescending(m => m.MemorizedOn)
            .ThenBy(m => m.SurahNumber)
            .ToListAsync();
        // Only the 12 most recent sessions are kept, and Id breaks ties between equal dates.
        // Teacher and tajweed errors are eager-loaded because the summary, student info and
        // signature sections read them after the context query ends.
        var sessions = await _db.HifzSessions
            .Where(s => s.StudentId == studentId && s.SessionDate.Date >= from && s.SessionDate.Date <= to)
            .Include(s => s.Teacher)
            .Include(s => s.TajweedErrors)
            .ThenInclude(e => e.TajweedErrorType)
            .OrderByDescending(s => s.SessionDate)
            .ThenByDescending(s => s.Id)
            .Take(12)
            .ToListAsync();
        // Error totals are grouped in the database over every session in the range, not just the
        // 12 loaded above. Rows are grouped by the three names of the error type and sorted by
        // count, highest first.
        var tajweedRows = await _db.HifzSessionTajweedErrors
            .Where(e => e.HifzSession.StudentId == studentId
                        && e.HifzSession.SessionDate.Date >= from
                        && e.HifzSession.SessionDate.Date <= to
                        && e.TajweedErrorType != null)
            .GroupBy(e => new { e.TajweedErrorType!.NameArabic, e.TajweedErrorType.NameEnglish, e.TajweedErrorType.NameFrench })
            .Select(g => new
            {
                g.Key.NameArabic,
                g.Key.NameEnglish,
                g.Key.NameFrench,
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .ToListAsync();
        var totalErrors = tajweedRows.Sum(x => x.Count);
        // Each share is its count divided by the total. For counts 6, 3 and 1 the total is 10, so
        // the shares are 0.6, 0.3 and 0.1. If there are no errors the list is empty, which also
        // avoids dividing by zero.
        IReadOnlyList<StudentTajweedPattern> patterns = totalErrors == 0
            ? Array.Empty<StudentTajweedPattern>()
            : tajweedRows.Select(x => new StudentTajweedPattern(x.NameArabic, x.NameEnglish, x.NameFrench, x.Count, (double)x.Count / totalErrors)).ToList();
        // Only Absent and Excused entries are listed, up to the 20 most recent. Present days are
        // not shown.
        var attendance = await _db.AttendanceRecords
            .Where(a => a.StudentId == studentId
                        && a.Date.Date >= from
                        && a.Date.Date <= to
                        && (a.Status == AttendanceStatus.Absent || a.Status == AttendanceStatus.Excused))
            .Include(a => a.SchoolClass)
            .OrderByDescending(a => a.Date)
            .Take(20)
            .ToListAsync();

        return new StudentProgressReportData(settings, student, from, to, records, sessions, patterns, attendance);
    }

    /// <summary>
    /// The same guards are checked as for viewing, plus a licensed-write check, because exporting
    /// writes a file to outputPath.
    /// </summary>
    public async Task GeneratePdfAsync(int studentId, DateTime from, DateTime to, string outputPath)
    {
        ServiceOperationGuard.RequireTeachingExport(_user, "export student progress reports");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);
        // QuestPDF needs a license type set before it generates any document, so this comes before
        // Document.Create.
        QuestPDF.Settings.License = LicenseType.Community;
        RegisterFonts();
        // A missing or hidden student stops the export here, before any file is created.
        var data = await GetDataAsync(studentId, from, to) ?? throw new InvalidOperationException("Student was not found.");
        ServiceOperationGuard.RequireTeachingExport(_user, "export student progress reports");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // The language is read from the stored settings, not from the current user, so
                // every report follows the application-wide language.
                var text = ReportText.For(data.Settings.Language);
                page.Size(PageSizes.A4);
                page.Margin(30);
                // Sets the default text style for the page. Cells written with the one-argument
                // Cell overload use this font family from ReportText.
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily(text.FontFamily).FontColor("#0F172A"));
                page.Background().Element(ComposePageBackground);
                page.Header().Element(c => Directional(c, text.Language, inner => ComposeHeader(inner, data, text)));
                // Sections are stacked in this order with 10 points of space between them.
                // Reordering the column items changes the order on the page.
                page.Content().PaddingVertical(18).Element(c => Directional(c, text.Language, inner => inner.Column(column =>
                {
                    column.Spacing(10);
                    column.Item().Element(c => ComposeSummary(c, data, text));
                    column.Item().Element(c => ComposeStudentInfo(c, data, text));
                    column.Item().Element(c => ComposeMemorization(c, data.MemorizationRecords, text));
                    column.Item().Element(c => ComposeSessions(c, data.RecentSessions, text));
                    column.Item().Element(c => ComposeTajweed(c, data.TajweedPatterns, text));
                    column.Item().Element(c => ComposeAttendance(c, data.AttendanceRecords, text));
                    column.Item().Element(c => ComposeParentNotes(c, text));
                    column.Item().Element(c => ComposeSignatures(c, data, text));
                })));
                // Inside this lambda, text is the QuestPDF text descriptor and hides the outer
                // ReportText, so the localized strings are fetched again as localized.
                page.Footer().AlignCenter().Text(text =>
                {
                    var localized = ReportText.For(data.Settings.Language);
                    text.Span(localized.GeneratedBy);
                    text.Span(" - ");
                    // The footer date is the date of generation, not the end of the report period.
                    text.Span(DateTime.Today.ToString("yyyy-MM-dd"));
                    text.Span(" - " + localized.Page + " ");
                    text.CurrentPageNumber();
                    text.Span("/");
                    text.TotalPages();
                });
            });
        }).GeneratePdf(outputPath);

        // The audit entry records who exported which student and for what period. With no
        // signed-in user it logs "system" and "Unknown".
        Log.Information(
            "AUDIT StudentProgressReportGenerated User={User} Role={Role} StudentId={StudentId} From={From} To={To} OutputPath={OutputPath}",
            _user.User?.Username ?? "system",
            _user.User?.Role.ToString() ?? "Unknown",
            studentId,
            from.Date.ToString("yyyy-MM-dd"),
            to.Date.ToString("yyyy-MM-dd"),
            outputPath);
    }

    /// <summary>
    /// Drawn on the background layer, so a 2-point frame appears around every page no matter how
    /// far the content runs.
    /// </summary>
    private static void ComposePageBackground(IContainer container)
    {
        container.Border(2).BorderColor("#0F4C5C");
    }

    /// <summary>
    /// Arabic content is laid out right-to-left; all other languages are laid out left-to-right.
    /// </summary>
    private static void Directional(IContainer container, AppLanguage language, Action<IContainer> content)
    {
        if (language == AppLanguage.Arabic)
        {
            container.ContentFromRightToLeft().Element(content);
        }
        else
        {
            container.ContentFromLeftToRight().Element(content);
        }
    }

    private static void ComposeHeader(IContainer container, StudentProgressReportData data, ReportText text)
    {
        // The school name is worked out once and used for the header title line.
        var schoolName = SchoolName(data.Settings);
        container.BorderBottom(2).BorderColor("#0F4C5C").PaddingBottom(14).Row(row =>
        {
            // The logo slot is 58 points wide and the logo inside it is drawn at 54, which leaves
            // a small gap before the title column.
            row.ConstantItem(58).Element(c => ComposeLogo(c, data.Settings));
            row.RelativeItem().PaddingLeft(14).Column(column =>
            {
                column.Item().Text(schoolName).FontSize(15).Bold().FontColor("#0F172A");
                column.Item().Text(text.Title).FontSize(19).SemiBold().FontColor("#0F4C5C");
                column.Item().Text(text.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                column.Item().Text(SchoolContact(data.Settings)).FontSize(8).FontColor(Colors.Grey.Darken1);
            });
            // A fixed 190-point block for the student's name and the key facts. It is aligned
            // right whatever the text direction.
            row.ConstantItem(190).AlignRight().Column(column =>
            {
                // The student name uses Cairo for Arabic reports and Inter for the rest.
                column.Item().Text(data.Student.FullName).FontSize(14).Bold().FontFamily(ValueFont(text.Language));
                column.Item().Element(c => HeaderInfoLine(c, text.Guardian, ValueOrDash(data.Student.ParentName), text));
                // The phone number is made a dash when blank, then wrapped in left-to-right marks
                // and forced to LTR layout. This keeps digits and symbols in order inside an
                // Arabic header.
                column.Item().Element(c => HeaderInfoLine(c, text.Phone, Ltr(ValueOrDash(data.Student.ParentPhone)), text, forceLtrValue: true));
                column.Item().Element(c => HeaderInfoLine(c, text.ReportDate, DateTime.Today.ToString("yyyy-MM-dd"), text));
                column.Item().Element(c => HeaderInfoLine(c, text.ReportPeriod, $"{text.From} {data.From:yyyy-MM-dd} / {text.To} {data.To:yyyy-MM-dd}", text));
            });
        });
    }

    /// <summary>
    /// Draws a small label above a value, both aligned right. forceLtrValue switches the value to
    /// LTR layout with the Inter font, for text such as phone numbers.
    /// </summary>
    private static void HeaderInfoLine(IContainer container, string label, string value, ReportText text, bool forceLtrValue = false)
    {
        container.PaddingTop(3).Column(column =>
        {
            column.Item().AlignRight().Text(label).FontSize(8).SemiBold().FontColor(Colors.Grey.Darken1);
            if (forceLtrValue)
            {
                column.Item().AlignRight().ContentFromLeftToRight().Text(value).FontSize(9).FontFamily("Inter");
            }
            else
            {
                column.Item().AlignRight().Text(value).FontSize(9).FontFamily(ValueFont(text.Language));
            }
        });
    }

    private static void ComposeLogo(IContainer container, AppSettings settings)
    {
        DocumentLogo.Compose(container, settings, 54);
    }

    private static void ComposeSummary(IContainer container, StudentProgressReportData data, ReportText text)
    {
        // All three counts use every memorization record in the range, not only the 14 rows shown
        // in the table.
        var mastered = data.MemorizationRecords.Count(r => r.Status == MemorizationStatus.Mastered);
        var memorized = data.MemorizationRecords.Count(r => r.Status == MemorizationStatus.Memorized);
        var reviewing = data.MemorizationRecords.Count(r => r.Status == MemorizationStatus.Reviewing);
        container.Row(row =>
        {
            SummaryCard(row, text.ProgressRecords, data.MemorizationRecords.Count.ToString());
            SummaryCard(row, text.RecentSessions, data.RecentSessions.Count.ToString());
            // Memorized and Mastered are shown together on one card. For example, 4 Memorized and
            // 2 Mastered records display as 6.
            SummaryCard(row, text.MemorizedMastered, (memorized + mastered).ToString());
            SummaryCard(row, text.Reviewing, reviewing.ToString());
        });
    }

    private static void SummaryCard(RowDescriptor row, string label, string value)
    {
        row.RelativeItem().PaddingRight(8).Border(1).BorderColor("#E5E7EB").Padding(8).Column(column =>
        {
            column.Item().Text(value).FontSize(16).Bold().FontColor("#0F172A");
            column.Item().Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
        });
    }

    private static void ComposeStudentInfo(IContainer container, StudentProgressReportData data, ReportText text)
    {
        // Sessions come sorted newest first, so the first one is the latest session in the range.
        var lastSession = data.RecentSessions.FirstOrDefault();
        // The main teacher is the one who appears most often among the up to 12 loaded sessions.
        // LINQ sorting is stable and groups keep the order of their first appearance, so on a tie
        // the teacher of the more recent session wins.
        var mainTeacher = data.RecentSessions
            .Where(s => s.Teacher != null)
            .GroupBy(s => s.Teacher!.FullName)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
        container.Border(1).BorderColor("#E5E7EB").Background("#FAFAFA").Padding(9).Column(column =>
        {
            column.Item().Text(text.StudentInformation).FontSize(12).SemiBold().FontColor("#0F4C5C");
            column.Item().PaddingTop(6).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                });
                // Four label/value cells fill the four equal columns in a single row.
                InfoCell(table, text.DateOfBirth, data.Student.DateOfBirth.ToString("yyyy-MM-dd"), text.Language);
                InfoCell(table, text.EnrollmentDate, data.Student.EnrollmentDate.ToString("yyyy-MM-dd"), text.Language);
                InfoCell(table, text.LastSession, lastSession?.SessionDate.ToString("yyyy-MM-dd") ?? "-", text.Language);
                InfoCell(table, text.MainTeacher, mainTeacher ?? "-", text.Language);
            });
        });
    }

    private static void InfoCell(TableDescriptor table, string label, string value, AppLanguage language)
    {
        table.Cell().PaddingRight(8).Column(column =>
        {
            column.Item().Text(label).FontSize(8).FontColor(Colors.Grey.Darken1);
            column.Item().Text(value).FontSize(10).SemiBold().FontFamily(ValueFont(language));
        });
    }

    private static void ComposeAttendance(IContainer container, IReadOnlyList<AttendanceRecord> records, ReportText text)
    {
        // Columns are weighted 1:1:2:2, so the class and notes columns get twice the width of date
        // and status.
        Section(container, text.AttendanceSummary, text.NoAttendanceEvents, records.Count == 0, table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(1);
                columns.RelativeColumn(1);
                columns.RelativeColumn(2);
                columns.RelativeColumn(2);
            });
            // Tables fill cells left to right, so every row must add exactly one cell per defined
            // column. Otherwise later cells shift into the wrong columns.
            TableHeader(table, text.Date, text.Status, text.Class, text.Notes);

            foreach (var record in records)
            {
                Cell(table, record.Date.ToString("yyyy-MM-dd"), text.Language);
                // Status and notes use the one-argument Cell, so they keep the page default font
                // rather than the language-specific value font.
                Cell(table, AttendanceStatusText(record.Status, text.Language));
                Cell(table, record.SchoolClass?.Name ?? "-", text.Language);
                Cell(table, ValueOrDash(record.Notes));
            }
        });
    }

    private static void ComposeMemorization(IContainer container, IReadOnlyList<MemorizationRecord> records, ReportText text)
    {
        Section(container, text.MemorizationProgress, text.NoData, records.Count == 0, table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(2);
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn(2);
            });
            TableHeader(table, text.SurahAyahs, text.Status, text.Date, text.Notes);

            // At most 14 memorization rows are printed, to keep the report compact. The records
            // are already sorted newest first.
            foreach (var record in records.Take(14))
            {
                Cell(table, Madrasati.Domain.Quran.SurahNameCatalog.FormatRange(record.SurahNumber, record.FromAyah, record.ToAyah, text.Language, record.SurahName), text.Language);
                Cell(table, StatusText(record.Status, text.Language));
                Cell(table, record.MemorizedOn.ToString("yyyy-MM-dd"), text.Language);
                Cell(table, ValueOrDash(record.Notes));
            }
        });
    }

    private static void ComposeSessions(IContainer container, IReadOnlyList<HifzSession> sessions, ReportText text)
    {
        Section(container, text.RecentHifzSessions, text.NoData, sessions.Count == 0, table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn();
                columns.RelativeColumn(2);
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn(2);
            });
            TableHeader(table, text.Date, text.SurahAyahs, text.Grade, text.Teacher, text.Tajweed);

            foreach (var session in sessions)
            {
                Cell(table, session.SessionDate.ToString("yyyy-MM-dd"), text.Language);
                Cell(table, Madrasati.Domain.Quran.SurahNameCatalog.FormatRange(session.SurahNumber, session.FromAyah, session.ToAyah, text.Language, session.SurahName), text.Language);
                Cell(table, GradeText(session.Grade, text.Language));
                Cell(table, session.Teacher?.FullName ?? "-", text.Language);
                // Tajweed errors appear as the session's own text property, or a dash when blank.
                // The loaded error entities are not formatted here.
                Cell(table, ValueOrDash(session.TajweedErrorsText));
            }
        });
    }

    private static void ComposeTajweed(IContainer container, IReadOnlyList<StudentTajweedPattern> patterns, ReportText text)
    {
        Section(container, text.TajweedPatterns, text.NoData, patterns.Count == 0, table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(2);
                columns.RelativeColumn();
                columns.RelativeColumn();
            });
            TableHeader(table, text.Pattern, text.Count, text.Share);

            // Only the top 10 patterns are shown. Shares are still based on the total of all
            // patterns, so the shown percentages can add up to less than 100%.
            foreach (var pattern in patterns.Take(10))
            {
                Cell(table, PatternName(pattern, text.Language));
                Cell(table, pattern.Count.ToString(), text.Language);
                // P0 formats the fraction as a whole percentage in the current culture, so 0.6
                // appears as 60 percent.
                Cell(table, pattern.Percentage.ToString("P0"), text.Language);
            }
        });
    }

    private static void ComposeSignatures(IContainer container, StudentProgressReportData data, ReportText text)
    {
        // Takes the teacher of the most recent session that has one. Sessions without a teacher
        // are skipped.
        var latestTeacher = data.RecentSessions.FirstOrDefault(s => s.Teacher != null)?.Teacher?.FullName;
        container.PaddingTop(8).Row(row =>
        {
            // With no known teacher, the signature line shows the localized "Teacher" label
            // instead of a name.
            SignatureBox(row, text.TeacherSignature, latestTeacher ?? text.Teacher);
            // The principal line shows the principal's name or, when it is blank, the school name.
            SignatureBox(row, text.PrincipalSignature, PrincipalName(data.Settings));
            StampBox(row, text.SchoolStamp);
        });
    }

    private static void SignatureBox(RowDescriptor row, string label, string name)
    {
        row.RelativeItem().PaddingRight(12).Column(column =>
        {
            // An empty 34-point spacer above the line leaves room for a handwritten signature.
            column.Item().Height(34);
            column.Item().BorderTop(1).BorderColor("#CBD5E1").PaddingTop(6).Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
            column.Item().Text(name).FontSize(9).SemiBold();
        });
    }

    private static void StampBox(RowDescriptor row, string label)
    {
        // A fixed 120-by-64-point bordered box, left blank for a physical school stamp, with its
        // label centered.
        row.ConstantItem(120).Border(1).BorderColor("#CBD5E1").Padding(8).Height(64).AlignCenter().AlignMiddle().Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
    }

    private static void ComposeParentNotes(IContainer container, ReportText text)
    {
        container.Column(column =>
        {
            column.Item().Text(text.ParentNotes).FontSize(13).Bold().FontColor("#0F4C5C");
            // An empty bordered box 42 points high, left for parents to write in by hand.
            column.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB").Height(42);
        });
    }

    /// <summary>
    /// Shared layout for titled sections. When isEmpty is true it shows noDataText in a bordered
    /// box and returns before composeTable is ever called.
    /// </summary>
    private static void Section(IContainer container, string title, string noDataText, bool isEmpty, Action<TableDescriptor> composeTable)
    {
        container.Column(column =>
        {
            column.Item().Text(title).FontSize(13).Bold().FontColor("#0F4C5C");
            // An empty item used only as vertical spacing under the title.
            column.Item().PaddingTop(4);
            if (isEmpty)
            {
                column.Item().Border(1).BorderColor("#E5E7EB").Padding(8).Text(noDataText).FontColor(Colors.Grey.Darken1);
                return;
            }

            column.Item().Table(composeTable);
        });
    }

    /// <summary>
    /// Adds one shaded bold cell per header, in the order given. The caller must pass as many
    /// headers as the table has columns.
    /// </summary>
    private static void TableHeader(TableDescriptor table, params string[] headers)
    {
        foreach (var header in headers)
        {
            table.Cell().Background("#F1F5F9").BorderBottom(1).BorderColor("#E5E7EB").Padding(6).Text(header).Bold();
        }
    }

    /// <summary>
    /// Uses the page default font, for localized labels and free text such as notes.
    /// </summary>
    private static void Cell(TableDescriptor table, string value)
    {
        table.Cell().BorderBottom(1).BorderColor("#E5E7EB").Padding(4).Text(value);
    }

    /// <summary>
    /// Uses the value font for the language (Cairo for Arabic, Inter otherwise), for names, dates
    /// and numbers.
    /// </summary>
    private static void Cell(TableDescriptor table, string value, AppLanguage language)
    {
        table.Cell().BorderBottom(1).BorderColor("#E5E7EB").Padding(4).Text(value).FontFamily(ValueFont(language));
    }

    /// <summary>
    /// The two family names must match fonts that RegisterFonts loads from the Fonts asset folder.
    /// </summary>
    private static string ValueFont(AppLanguage language) => language == AppLanguage.Arabic ? "Cairo" : "Inter";

    /// <summary>
    /// Loads the Cairo and Inter font files from the Fonts folder under the application directory.
    /// A missing file is skipped without error.
    /// </summary>
    private static void RegisterFonts()
    {
        if (_fontsRegistered)
        {
            return;
        }

        var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        var cairo = Path.Combine(root, "Cairo-Variable.ttf");
        var inter = Path.Combine(root, "Inter-Variable.ttf");

        // Each font is opened only for the duration of its RegisterFont call and then disposed.
        if (File.Exists(cairo))
        {
            using var font = File.OpenRead(cairo);
            FontManager.RegisterFont(font);
        }

        if (File.Exists(inter))
        {
            using var font = File.OpenRead(inter);
            FontManager.RegisterFont(font);
        }

        // The flag is set even if one or both files were missing, so a file added later is not
        // picked up until the process restarts.
        _fontsRegistered = true;
    }

    /// <summary>
    /// Maps memorization status to a label in the report language. Any language other than Arabic
    /// or French gets English, and an unknown status falls back to its enum name.
    /// </summary>
    private static string StatusText(MemorizationStatus status, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => status switch
        {
            MemorizationStatus.New => "جديد",
            MemorizationStatus.Learning => "قيد التعلم",
            MemorizationStatus.Memorized => "محفوظ",
            MemorizationStatus.Reviewing => "قيد المراجعة",
            MemorizationStatus.Mastered => "متقن",
            MemorizationStatus.Forgotten => "منسي",
            _ => status.ToString()
        },
        AppLanguage.French => status switch
        {
            MemorizationStatus.New => "Nouveau",
            MemorizationStatus.Learning => "En apprentissage",
            MemorizationStatus.Memorized => "Mémorisé",
            MemorizationStatus.Reviewing => "En révision",
            MemorizationStatus.Mastered => "Maîtrisé",
            MemorizationStatus.Forgotten => "Oublié",
            _ => status.ToString()
        },
        _ => status switch
        {
            MemorizationStatus.New => "New",
            MemorizationStatus.Learning => "Learning",
            MemorizationStatus.Memorized => "Memorized",
            MemorizationStatus.Reviewing => "Reviewing",
            MemorizationStatus.Mastered => "Mastered",
            MemorizationStatus.Forgotten => "Forgotten",
            _ => status.ToString()
        }
    };

    /// <summary>
    /// Same pattern as StatusText for session grades: Arabic, French, or English by default, with
    /// the enum name for any unlisted grade.
    /// </summary>
    private static string GradeText(HifzSessionGrade grade, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => grade switch
        {
            HifzSessionGrade.Excellent => "ممتاز",
            HifzSessionGrade.Good => "جيد",
            HifzSessionGrade.NeedsWork => "يحتاج عملاً",
            _ => grade.ToString()
        },
        AppLanguage.French => grade switch
        {
            HifzSessionGrade.Excellent => "Excellent",
            HifzSessionGrade.Good => "Bien",
            HifzSessionGrade.NeedsWork => "À travailler",
            _ => grade.ToString()
        },
        _ => grade switch
        {
            HifzSessionGrade.Excellent => "Excellent",
            HifzSessionGrade.Good => "Good",
            HifzSessionGrade.NeedsWork => "Needs work",
            _ => grade.ToString()
        }
    };

    /// <summary>
    /// Only Absent and Excused have labels, which match the filter in GetDataAsync. Any other
    /// status would show its enum name.
    /// </summary>
    private static string AttendanceStatusText(AttendanceStatus status, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => status switch
        {
            AttendanceStatus.Absent => "غائب",
            AttendanceStatus.Excused => "معذور",
            _ => status.ToString()
        },
        AppLanguage.French => status switch
        {
            AttendanceStatus.Absent => "Absent",
            AttendanceStatus.Excused => "Excusé",
            _ => status.ToString()
        },
        _ => status switch
        {
            AttendanceStatus.Absent => "Absent",
            AttendanceStatus.Excused => "Excused",
            _ => status.ToString()
        }
    };

    /// <summary>
    /// Picks the pattern name column that matches the report language, with English as the default.
    /// </summary>
    private static string PatternName(StudentTajweedPattern pattern, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => pattern.NameArabic,
        AppLanguage.French => pattern.NameFrench,
        _ => pattern.NameEnglish
    };

    /// <summary>
    /// The Arabic school name is used only for Arabic reports and only when it is filled in.
    /// Otherwise the general school name is used, and if that is blank too, a fixed name for the
    /// language.
    /// </summary>
    private static string SchoolName(AppSettings settings)
    {
        if (settings.Language == AppLanguage.Arabic && !string.IsNullOrWhiteSpace(settings.SchoolNameAr))
        {
            return settings.SchoolNameAr;
        }

        if (!string.IsNullOrWhiteSpace(settings.SchoolName))
        {
            return settings.SchoolName;
        }

        return settings.Language == AppLanguage.Arabic ? "مدرستي" : "Madrasati";
    }

    /// <summary>
    /// Falls back to the school name, so the principal signature line is never empty.
    /// </summary>
    private static string PrincipalName(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.PrincipalName))
        {
            return settings.PrincipalName;
        }

        return SchoolName(settings);
    }

    /// <summary>
    /// Blank phone or email values come back from Ltr as empty strings, so the filter drops them
    /// together with a blank address. For example, an address and an email with no phone become
    /// "address | email".
    /// </summary>
    private static string SchoolContact(AppSettings settings)
    {
        var parts = new[] { settings.SchoolAddress, Ltr(settings.SchoolPhone), Ltr(settings.SchoolEmail) }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        return parts.Count == 0 ? string.Empty : string.Join(" | ", parts);
    }

    /// <summary>
    /// Blank or whitespace-only values print as a single dash, so table cells never collapse to
    /// nothing.
    /// </summary>
    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// Wraps a non-blank value in U+200E left-to-right marks so it keeps its order inside
    /// right-to-left text. A blank value returns an empty string rather than bare marks.
    /// </summary>
    private static string Ltr(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : $"\u200E{value}\u200E";
}
