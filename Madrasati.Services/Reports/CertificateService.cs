/*
 * Builds a one-page landscape A4 certificate PDF for a single student and writes it to a file
 * path. GeneratePdfAsync checks export permission and license, registers fonts once, loads the
 * student within the current teacher's scope and the school settings, then assembles the page. The
 * layout nests one way: ComposePatternFrame draws a decorative SVG background under
 * ComposeCertificate, which stacks header, title, body, meta boxes and signatures. The language in
 * the settings decides text direction, the value fonts, and which school name is shown. Each
 * successful export is logged as an audit entry.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Security;
using Madrasati.Domain.Licensing;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Serilog;

namespace Madrasati.Services.Reports;

public class CertificateService : ICertificateService
{
    /// <summary>
    /// Database context, queried only for the student and the first settings row.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    /// <summary>
    /// Checked through ServiceOperationGuard before the export and again before the PDF is written.
    /// </summary>
    private readonly ILicenseAccessState _licenseAccessState;
    /// <summary>
    /// Static, so it is shared by every instance in the process; once set, RegisterFonts does
    /// nothing.
    /// </summary>
    private static bool _fontsRegistered;

    public CertificateService(AppDbContext db, ICurrentUserContext user, ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    /// <summary>
    /// Throws InvalidOperationException when the student does not exist or is outside the current
    /// teacher's classes. The PDF is written to outputPath before the audit entry is logged, so a
    /// failed write leaves no audit entry.
    /// </summary>
    public async Task GeneratePdfAsync(int studentId, CertificateKind kind, DateTime issueDate, string achievement, string teacherName, string outputPath)
    {
        ServiceOperationGuard.RequireTeachingExport(_user, "export certificates");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        // Sets QuestPDF's process-wide license setting on every call before any document is built.
        QuestPDF.Settings.License = LicenseType.Community;
        RegisterFonts();

        var teacherId = _user.TeacherId;
        var query = _db.Students.AsQueryable();
        // A null TeacherId leaves the query unfiltered, so every student can be found. Otherwise
        // only students with an active enrollment in a class taught by this teacher are visible.
        if (teacherId != null)
        {
            // Kept as an unexecuted query, so the Contains below becomes a subquery in the same
            // database call rather than a loaded list.
            var teacherStudentIds = _db.ClassEnrollments
                .Where(e => e.IsActive && e.SchoolClass!.TeacherId == teacherId)
                .Select(e => e.StudentId);

            query = query.Where(s => teacherStudentIds.Contains(s.Id));
        }

        // A student who exists but is outside the teacher's scope gets the same "not found" error
        // as a missing id.
        var student = await query.FirstOrDefaultAsync(s => s.Id == studentId)
            ?? throw new InvalidOperationException("Student was not found.");
        // When no settings row exists, a default AppSettings is used, so language and school
        // fields take that type's defaults.
        var settings = await _db.AppSettings.FirstOrDefaultAsync() ?? new AppSettings();
        var text = CertificateText.For(settings.Language, kind);
        // Permission and license are checked again after the awaited reads, so a change during
        // those reads still stops the export before any file is written.
        ServiceOperationGuard.RequireTeachingExport(_user, "export certificates");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(18);
                // The base font comes from the language-specific text set. Student and signature
                // names override it through ValueFont, and dates always use Inter.
                page.DefaultTextStyle(x => x.FontFamily(text.FontFamily).FontSize(11).FontColor("#0F172A"));

                // Two nested borders, a thick outer one and a thin inner one, with padding between
                // and inside them, frame the whole page. Direction is applied outside the pattern
                // frame, so it covers every element.
                page.Content()
                    .Border(4).BorderColor("#0F4C5C")
                    .Padding(6).Border(1).BorderColor("#C9A961")
                    .Padding(8)
                    .Element(c => Directional(c, settings.Language, inner => ComposePatternFrame(inner, student, settings, text, kind, achievement, teacherName, issueDate)));
            });
        }).GeneratePdf(outputPath);

        // Missing user details are logged as "system" and "Unknown" instead of failing.
        Log.Information("AUDIT CertificateGenerated User={User} Role={Role} StudentId={StudentId} Kind={Kind} OutputPath={OutputPath}",
            _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown", studentId, kind, outputPath);
    }

    /// <summary>
    /// Items are stacked top to bottom with 8 points between them. The thin 360-wide top border
    /// under the name acts as a rule line between the name and the body text.
    /// </summary>
    private static void ComposeCertificate(IContainer container, Student student, AppSettings settings, CertificateText text, CertificateKind kind, string achievement, string teacherName, DateTime issueDate)
    {
        container.Column(column =>
        {
            column.Spacing(8);
            column.Item().Element(c => ComposeHeader(c, settings, text));
            column.Item().Element(ComposeGoldDivider);

            column.Item().AlignCenter().Text(text.CertificateTitle).FontSize(30).SemiBold().FontColor("#0F4C5C");
            column.Item().AlignCenter().Text(text.PresentedTo).FontSize(11).FontColor(Colors.Grey.Darken1);
            column.Item().AlignCenter().Text(student.FullName).FontFamily(ValueFont(settings.Language)).FontSize(27).Bold().FontColor("#111827");
            column.Item().AlignCenter().Width(360).BorderTop(1).BorderColor("#C9A961");

            column.Item().AlignCenter().PaddingHorizontal(78).Text(text.Body(achievement)).FontSize(13).LineHeight(1.25f).AlignCenter();
            column.Item().Element(c => ComposeCertificateMeta(c, text, kind, issueDate));

            column.Item().PaddingTop(4).Element(c => ComposeSignatures(c, teacherName, settings, text));
        });
    }

    /// <summary>
    /// Arabic turns the content right-to-left; every other language uses left-to-right.
    /// </summary>
    private static void Directional(IContainer container, AppLanguage language, Action<IContainer> content)
    {
        if (language == AppLanguage.Arabic)
        {
            container.ContentFromRightToLeft().Element(content);
            return;
        }

        container.ContentFromLeftToRight().Element(content);
    }

    /// <summary>
    /// The SVG layer is drawn behind the primary layer. The primary layer, holding the certificate
    /// with 18 points of padding, decides the space the frame takes.
    /// </summary>
    private static void ComposePatternFrame(IContainer container, Student student, AppSettings settings, CertificateText text, CertificateKind kind, string achievement, string teacherName, DateTime issueDate)
    {
        container.Layers(layers =>
        {
            // Background artwork: a faint repeating star pattern, a soft radial colour wash,
            // centred arch outlines, corner brackets and dashed rules near the top and bottom
            // edges.
            layers.Layer()
                .Svg("""
                <svg width="1000" height="650" viewBox="0 0 1000 650" xmlns="http://www.w3.org/2000/svg">
                  <defs>
                    <pattern id="stars" width="48" height="48" patternUnits="userSpaceOnUse">
                      <path d="M24 3l6 15 15 6-15 6-6 15-6-15-15-6 15-6z"
                            fill="none" stroke="#C9A961" stroke-width="0.9" opacity="0.24"/>
                      <path d="M24 12l12 12-12 12-12-12z"
                            fill="none" stroke="#0F4C5C" stroke-width="0.7" opacity="0.13"/>
                      <circle cx="24" cy="24" r="3" fill="#C9A961" opacity="0.12"/>
                    </pattern>
                    <radialGradient id="wash" cx="50%" cy="50%" r="55%">
                      <stop offset="0%" stop-color="#0F4C5C" stop-opacity="0.08"/>
                      <stop offset="55%" stop-color="#C9A961" stop-opacity="0.04"/>
                      <stop offset="100%" stop-color="#FFFFFF" stop-opacity="0"/>
                    </radialGradient>
                  </defs>
                  <rect x="0" y="0" width="1000" height="650" fill="#FFFFFF"/>
                  <rect x="0" y="0" width="1000" height="650" fill="url(#stars)" opacity="0.52"/>
                  <rect x="0" y="0" width="1000" height="650" fill="url(#wash)"/>
                  <path d="M500 108c74 0 134 60 134 134v226H366V242c0-74 60-134 134-134z"
                        fill="none" stroke="#0F4C5C" stroke-width="2" opacity="0.055"/>
                  <path d="M500 154c48 0 88 40 88 88v180H412V242c0-48 40-88 88-88z"
                        fill="none" stroke="#C9A961" stroke-width="2" opacity="0.08"/>
                  <path d="M500 202l42 42-42 42-42-42z"
                        fill="none" stroke="#C9A961" stroke-width="2" opacity="0.08"/>
                  <path d="M22 22h120v16H38v104H22z" fill="#0F4C5C" opacity="0.16"/>
                  <path d="M978 22H858v16h104v104h16z" fill="#0F4C5C" opacity="0.16"/>
                  <path d="M22 628h120v-16H38V508H22z" fill="#0F4C5C" opacity="0.16"/>
                  <path d="M978 628H858v-16h104V508h16z" fill="#0F4C5C" opacity="0.16"/>
                  <path d="M48 48h86v8H56v78h-8zM952 48h-86v8h78v78h8zM48 602h86v-8H56v-78h-8zM952 602h-86v-8h78v-78h8z"
                        fill="#C9A961" opacity="0.45"/>
                  <path d="M190 65h620M190 585h620" stroke="#C9A961" stroke-width="1.2" stroke-dasharray="8 10" opacity="0.24"/>
                </svg>
                """);

            layers.PrimaryLayer()
                .Padding(18)
                .Element(c => ComposeCertificate(c, student, settings, text, kind, achievement, teacherName, issueDate));
        });
    }

    /// <summary>
    /// The school block takes the flexible width, and a fixed 150-point column holds the app name
    /// and a date.
    /// </summary>
    private static void ComposeHeader(IContainer container, AppSettings settings, CertificateText text)
    {
        container.Row(row =>
        {
            row.RelativeItem()
                .PaddingLeft(14)
                .Column(column =>
                {
                    column.Item().Text(SchoolName(settings)).Bold().FontSize(16).FontColor("#0F172A");
                    column.Item().Text(text.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                    column.Item().Text(SchoolContact(settings)).FontSize(8).FontColor(Colors.Grey.Darken1);
                });

            row.ConstantItem(150).AlignRight().Column(column =>
            {
                column.Item().Text("Madrasati").FontFamily("Inter").FontSize(10).FontColor(Colors.Grey.Darken1);
                // This is the day the PDF is generated, not issueDate, which appears in the meta
                // boxes.
                column.Item().Text(DateTime.Today.ToString("yyyy-MM-dd")).FontFamily("Inter").FontSize(9).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    /// <summary>
    /// Two flexible lines of equal width flank a 62-point diamond ornament, so the ornament stays
    /// centred at any page width.
    /// </summary>
    private static void ComposeGoldDivider(IContainer container)
    {
        container.Row(row =>
        {
            row.RelativeItem().PaddingTop(5).BorderTop(1).BorderColor("#C9A961");
            row.ConstantItem(62).AlignCenter()
                .Svg("""
                <svg width="68" height="12" viewBox="0 0 68 12" xmlns="http://www.w3.org/2000/svg">
                  <path d="M2 6h22" stroke="#C9A961" stroke-width="1.6" stroke-linecap="round"/>
                  <path d="M44 6h22" stroke="#C9A961" stroke-width="1.6" stroke-linecap="round"/>
                  <path d="M34 1l5 5-5 5-5-5z" fill="#C9A961"/>
                </svg>
                """);
            row.RelativeItem().PaddingTop(5).BorderTop(1).BorderColor("#C9A961");
        });
    }

    /// <summary>
    /// The empty flexible items on both sides absorb the spare width, centring the two 170-point
    /// boxes and their 18-point gap, 358 points in all.
    /// </summary>
    private static void ComposeCertificateMeta(IContainer container, CertificateText text, CertificateKind kind, DateTime issueDate)
    {
        container.PaddingTop(4).Row(row =>
        {
            row.RelativeItem();
            // The kind label uses the language font. The date below is formatted yyyy-MM-dd and
            // always set in Inter.
            row.ConstantItem(170).Element(c => MetaField(c, text.CertificateType, text.KindLabel(kind), text.FontFamily));
            row.ConstantItem(18);
            row.ConstantItem(170).Element(c => MetaField(c, text.IssueDate, issueDate.ToString("yyyy-MM-dd"), "Inter"));
            row.RelativeItem();
        });
    }

    private static void MetaField(IContainer container, string label, string value, string valueFont)
    {
        container.Border(1).BorderColor("#E5E7EB").Background("#FAFAFA").Padding(5).Column(column =>
        {
            column.Item().AlignCenter().Text(label).FontSize(7).FontColor(Colors.Grey.Darken1);
            column.Item().AlignCenter().Text(value).FontFamily(valueFont).FontSize(9).SemiBold();
        });
    }

    /// <summary>
    /// The teacher and principal signatures share the width left after the fixed 130-point stamp
    /// box.
    /// </summary>
    private static void ComposeSignatures(IContainer container, string teacherName, AppSettings settings, CertificateText text)
    {
        container.BorderTop(1).BorderColor("#E5E7EB").PaddingTop(10).Row(row =>
        {
            Signature(row, text.TeacherSignature, teacherName, settings.Language);
            Signature(row, text.PrincipalSignature, PrincipalName(settings), settings.Language);
            row.ConstantItem(130).Border(1).BorderColor("#C9A961").Height(54).AlignCenter().AlignMiddle()
                .Text(text.SchoolStamp).FontSize(10).SemiBold().FontColor("#0F4C5C");
        });
    }

    /// <summary>
    /// The empty 26-point item leaves room above the line for a handwritten signature. A blank name
    /// prints "-".
    /// </summary>
    private static void Signature(RowDescriptor row, string label, string name, AppLanguage language)
    {
        row.RelativeItem().PaddingRight(26).Column(column =>
        {
            column.Item().Height(26);
            column.Item().PaddingTop(4).BorderTop(1).BorderColor("#CBD5E1").Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
            column.Item().Text(string.IsNullOrWhiteSpace(name) ? "-" : name).FontFamily(ValueFont(language)).FontSize(9).SemiBold();
        });
    }

    /// <summary>
    /// Registration reads Cairo and Inter from Assets/Fonts under the application base directory. A
    /// missing file is skipped, and the flag is still set, so it is not looked for again in this
    /// process.
    /// </summary>
    private static void RegisterFonts()
    {
        if (_fontsRegistered) return;

        var fontsFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        var cairoPath = Path.Combine(fontsFolder, "Cairo-Variable.ttf");
        var interPath = Path.Combine(fontsFolder, "Inter-Variable.ttf");

        if (File.Exists(cairoPath)) using (var font = File.OpenRead(cairoPath)) FontManager.RegisterFont(font);
        if (File.Exists(interPath)) using (var font = File.OpenRead(interPath)) FontManager.RegisterFont(font);
        _fontsRegistered = true;
    }

    /// <summary>
    /// For example, with Arabic selected, a blank SchoolNameAr and SchoolName "Al Noor", the result
    /// is "Al Noor". If both names are blank, the result is "Madrasati".
    /// </summary>
    private static string SchoolName(AppSettings settings)
    {
        if (settings.Language == AppLanguage.Arabic && !string.IsNullOrWhiteSpace(settings.SchoolNameAr)) return settings.SchoolNameAr;
        return string.IsNullOrWhiteSpace(settings.SchoolName) ? "Madrasati" : settings.SchoolName;
    }

    /// <summary>
    /// Falls back to the school name chosen by SchoolName when no principal is set.
    /// </summary>
    private static string PrincipalName(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.PrincipalName) ? SchoolName(settings) : settings.PrincipalName;

    /// <summary>
    /// Blank fields are dropped and the rest are joined with " | ". For example, a blank address,
    /// phone "0123" and a blank email give only the marked phone text.
    /// </summary>
    private static string SchoolContact(AppSettings settings)
    {
        var parts = new[] { settings.SchoolAddress, Ltr(settings.SchoolPhone), Ltr(settings.SchoolEmail) }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        return parts.Count == 0 ? string.Empty : string.Join(" | ", parts);
    }

    /// <summary>
    /// Wraps non-blank values in left-to-right marks (U+200E), keeping phone numbers and email
    /// addresses in reading order inside right-to-left text. Blank values become empty and are then
    /// filtered out.
    /// </summary>
    private static string Ltr(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : $"\u200E{value}\u200E";

    /// <summary>
    /// Font used for student and signatory names: Cairo for Arabic, Inter for other languages.
    /// </summary>
    private static string ValueFont(AppLanguage language) => language == AppLanguage.Arabic ? "Cairo" : "Inter";
}
