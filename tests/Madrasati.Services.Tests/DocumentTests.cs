/*
 * Generates the school's PDFs (progress report, certificates, attendance report and payment
 * receipt) through the services. It reads them back with PdfPig and checks pages, size, images and
 * text. SeedAsync builds one school: settings with a logo, three students in two classes, 30 days
 * of attendance, hifz and memorisation rows for Omar, and one fee payment. Every test starts from
 * that seed and disposes the host it returns. A temporary folder per test instance holds the logo
 * and the numbered PDFs and is deleted by Dispose.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Finance;
using Madrasati.Services.Reports;
using Madrasati.Services.Settings;
using Madrasati.Services.Teachers;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;

namespace Madrasati.Services.Tests;

/// <summary>
/// The school's documents, generated through the services from seeded rows and read back with PdfPig.
/// </summary>
public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// 29 days back, so From to Today inclusive spans the 30 seeded days.
    /// </summary>
    private static readonly DateTime From = DateTime.Today.AddDays(-29);
    private readonly string _folder = Directory.CreateTempSubdirectory("madrasati-documents-").FullName;
    /// <summary>
    /// Makes each TempPdf name unique within a test.
    /// </summary>
    private int _files;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A school in the given language, with its logo: Omar and Amina in Bilal's class, Yusuf in
    /// another, and for Omar 30 days of absences, hifz sessions with tajweed errors and memorisation,
    /// and a payment of the class fee.
    /// </summary>
    private async Task<(ServiceHost Host, Student Omar, Student Amina, Student Yusuf, SchoolClass Own, Teacher Bilal, Payment Payment)> SeedAsync(AppLanguage language)
    {
        // Not disposed here; each caller takes the host and disposes it with await using.
        var host = await ServiceHost.StartAsync();
        host.SignIn(UserRole.Admin);
        var settings = await host.Get<ISettingsService>().GetAsync();
        settings.LogoPath = Path.Combine(_folder, "logo.png");
        // Writes the logo file; each PDF that prints it is checked for exactly one image.
        File.WriteAllBytes(settings.LogoPath, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        (settings.SchoolName, settings.PrincipalName, settings.SchoolPhone, settings.Language) = ("Dar Al-Huda", "Karim Mansour", "0550123456", language);
        await host.Get<ISettingsService>().SaveAsync(settings);
        var bilal = await host.Get<ITeacherService>().AddAsync(new Teacher { FirstName = "Bilal", LastName = "Saleh" });
        var omar = await host.AddStudentAsync("Omar", "Haddad");
        var amina = await host.AddStudentAsync("Amina", "Bakri", Gender.Female);
        var yusuf = await host.AddStudentAsync("Yusuf", "Zidane");
        var own = await host.AddClassAsync("Al-Fatiha", bilal.Id, omar, amina);
        var other = await host.AddClassAsync("Al-Mulk", null, yusuf);

        var db = host.Get<AppDbContext>();
        // Up to three ids of the tajweed error types already in the database.
        var errorTypes = await db.TajweedErrorTypes.Select(t => t.Id).Take(3).ToListAsync();
        // Omar: days with day % 3 == 0 are Excused (10), the rest Absent (20). Amina: even days
        // Present (15), odd days Late (15). Yusuf: Absent on all 30.
        for (var day = 0; day < 30; day++)
        {
            // The 9:00 time means a report ending at DateTime.Today must still include the last
            // day's rows.
            var date = From.AddDays(day).AddHours(9);
            db.AttendanceRecords.AddRange(
                new AttendanceRecord { StudentId = omar.Id, SchoolClassId = own.Id, Date = date, Status = day % 3 == 0 ? AttendanceStatus.Excused : AttendanceStatus.Absent, Notes = "ill" },
                new AttendanceRecord { StudentId = amina.Id, SchoolClassId = own.Id, Date = date, Status = day % 2 == 0 ? AttendanceStatus.Present : AttendanceStatus.Late },
                new AttendanceRecord { StudentId = yusuf.Id, SchoolClassId = other.Id, Date = date, Status = AttendanceStatus.Absent });
            db.HifzSessions.Add(new HifzSession
            {
                StudentId = omar.Id, TeacherId = bilal.Id, SurahNumber = 67, SurahName = "الملك", FromAyah = 1, ToAyah = 10,
                Grade = HifzSessionGrade.Good, SessionDate = date,
                TajweedErrors = errorTypes.Take(day % 3 + 1).Select(id => new HifzSessionTajweedError { TajweedErrorTypeId = id }).ToList()
            });
            db.MemorizationRecords.Add(new MemorizationRecord
            {
                StudentId = omar.Id, SurahNumber = 114 - day, FromAyah = 1, ToAyah = 5, MemorizedOn = date,
                Status = day % 2 == 0 ? MemorizationStatus.Mastered : MemorizationStatus.Reviewing
            });
        }

        await db.SaveChangesAsync();
        var finance = host.Get<IFinanceService>();
        var fee = await finance.SaveClassDefaultFeeAsync(own.Id, 2500, CurrencyCode.DZD, BillingFrequency.Monthly);
        // Pays the whole 2500 monthly class fee under receipt number R-0042.
        var payment = await finance.RecordPaymentAsync(omar.Id, fee!.Id, 2500, PaymentMethod.Cash, DateTime.Now, "R-0042", null);
        return (host, omar, amina, yusuf, own, bilal, payment);
    }

    private string TempPdf() => Path.Combine(_folder, $"document{++_files}.pdf");

    /// <summary>The page count, the first page's size and images, and the text with spaces dropped.</summary>
    private static (int Pages, double Width, double Height, int Images, string Text) Read(string path)
    {
        using var pdf = PdfDocument.Open(path);
        var first = pdf.GetPage(1);
        // Spaces are removed so names can be matched as "OmarHaddad" however PdfPig splits the
        // words.
        var text = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
        return (pdf.NumberOfPages, first.Width, first.Height, first.GetImages().Count(), text);
    }

    [Fact]
    public async Task The_progress_report_gathers_a_students_year_and_prints_it_in_each_language()
    {
        var (host, omar, amina, _, _, _, _) = await SeedAsync(AppLanguage.Arabic);
        await using var _ = host;
        var reports = host.Get<IStudentProgressReportService>();

        var data = await reports.GetDataAsync(omar.Id, From, DateTime.Today);
        Assert.Equal((30, 12, 20), (data.MemorizationRecords.Count, data.RecentSessions.Count, data.AttendanceRecords.Count));
        // The tajweed counts traced from SeedAsync: 10, 20 and 30.
        Assert.Equal([10, 20, 30], data.TajweedPatterns.Select(p => p.Count).Order());
        // 30/60 + 20/60 + 10/60 sums to 1, checked to 6 decimal places.
        Assert.Equal(1.0, data.TajweedPatterns.Sum(p => p.Percentage), 6);
        // An unknown student id returns null rather than throwing.
        Assert.Null(await reports.GetDataAsync(omar.Id + 100, From, DateTime.Today));

        // PdfPig reads shaped Arabic back as presentation forms in visual order: "ﺮﻳﺮﻘﺗ" is تقرير.
        foreach (var (language, title) in new[] { (AppLanguage.Arabic, "ﺮﻳﺮﻘﺗ"), (AppLanguage.French, "Rapportdeprogression"), (AppLanguage.English, "StudentProgressReport") })
        {
            // A new service for each language: a service's context keeps the settings row it has read.
            await host.Get<ISettingsService>().SetLanguageAsync(language);
            var path = TempPdf();
            await host.Get<IStudentProgressReportService>().GeneratePdfAsync(omar.Id, From, DateTime.Today, path);
            var pdf = Read(path);
            // Omar's 30 days of records need more than one page.
            Assert.True(pdf.Pages > 1, $"{language}: {pdf.Pages} page(s)");
            Assert.Contains("OmarHaddad", pdf.Text);
            Assert.Contains("DarAl-Huda", pdf.Text);
            Assert.Contains("BilalSaleh", pdf.Text);
            Assert.Contains("KarimMansour", pdf.Text);
            Assert.Contains(title, pdf.Text);
            Assert.Equal(1, pdf.Images);
            // The footer numbers pages as "1/N".
            Assert.Contains($"1/{pdf.Pages}", pdf.Text);
        }

        // A student with no records fits on one page.
        var empty = TempPdf();
        await reports.GeneratePdfAsync(amina.Id, From, DateTime.Today, empty);
        Assert.Equal(1, Read(empty).Pages);
    }

    [Fact]
    public async Task Each_kind_of_certificate_in_each_language_names_the_student_school_principal_and_teacher()
    {
        var (host, omar, _, _, _, _, _) = await SeedAsync(AppLanguage.French);
        await using var _ = host;
        // Every language with every certificate kind.
        foreach (var language in Enum.GetValues<AppLanguage>())
        foreach (var kind in Enum.GetValues<CertificateKind>())
        {
            await host.Get<ISettingsService>().SetLanguageAsync(language);
            var path = TempPdf();
            await host.Get<ICertificateService>().GeneratePdfAsync(omar.Id, kind, DateTime.Today, "Surat Al-Mulk", "Bilal Saleh", path);
            var pdf = Read(path);
            Assert.Equal(1, pdf.Pages);
            // Width greater than height means each certificate is landscape.
            Assert.True(pdf.Width > pdf.Height);
            foreach (var expected in new[] { "OmarHaddad", "DarAl-Huda", "KarimMansour", "BilalSaleh", "SuratAl-Mulk" })
                Assert.Contains(expected, pdf.Text);
        }
    }

    [Fact]
    public async Task The_attendance_report_covers_one_class_or_the_whole_school_over_a_range()
    {
        var (host, _, _, _, own, _, _) = await SeedAsync(AppLanguage.English);
        await using var _ = host;
        var reports = host.Get<IAttendanceReportService>();

        var week = await reports.GetDataAsync(own.Id, DateTime.Today.AddDays(-6), DateTime.Today);
        Assert.Equal("Al-Fatiha", week.SchoolClass.Name);
        // Two students over seven days gives 14 rows for the class.
        Assert.Equal(14, week.Present + week.Absent + week.Late + week.Excused);
        // The record list leaves out Present rows.
        Assert.Equal(14 - week.Present, week.Records.Count);
        var school = await reports.GetDataAsync(null, From, DateTime.Today);
        Assert.Null(school.SchoolClass);
        // Across the school: Present 15 (Amina), Absent 20 + 30 (Omar, Yusuf), Late 15, Excused
        // 10; Records is 90 minus 15 Present, which is 75.
        Assert.Equal((15, 50, 15, 10), (school.Present, school.Absent, school.Late, school.Excused));
        Assert.Equal(75, school.Records.Count);

        var classPdf = TempPdf();
        await reports.GeneratePdfAsync(own.Id, DateTime.Today.AddDays(-2), DateTime.Today, classPdf);
        var one = Read(classPdf);
        // Three days of one class fit on one page and list only that class's students.
        Assert.Equal(1, one.Pages);
        Assert.Contains("OmarHaddad", one.Text);
        Assert.DoesNotContain("YusufZidane", one.Text);

        var schoolPdf = TempPdf();
        await reports.GeneratePdfAsync(null, From, DateTime.Today, schoolPdf);
        var all = Read(schoolPdf);
        Assert.True(all.Pages > 1);
        Assert.Contains("Allclasses", all.Text);
        Assert.Equal(1, all.Images);
        Assert.Contains("YusufZidane", all.Text);
        Assert.Contains("DarAl-Huda", all.Text);
        Assert.Contains($"1/{all.Pages}", all.Text);
    }

    [Fact]
    public async Task A_recorded_payment_gets_a_receipt()
    {
        var (host, _, _, _, _, _, payment) = await SeedAsync(AppLanguage.Arabic);
        await using var _ = host;

        var path = TempPdf();
        await host.Get<IPaymentReceiptService>().GeneratePdfAsync(payment.Id, path);
        var pdf = Read(path);
        Assert.Equal((1, 1), (pdf.Pages, pdf.Images));
        Assert.True(pdf.Height < 600); // A5
        // {2500m:N2} formats with the current culture, the same way the receipt is expected to
        // print the amount.
        foreach (var expected in new[] { "OmarHaddad", "DarAl-Huda", $"{2500m:N2}", "DZD", "R-0042", "Al-Fatiha" })
            Assert.Contains(expected, pdf.Text);
        // No payment has the next id, so generation throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IPaymentReceiptService>().GeneratePdfAsync(payment.Id + 1, TempPdf()));
    }

    [Fact]
    public async Task Documents_keep_their_role_and_read_only_guards()
    {
        var (host, omar, _, yusuf, own, bilal, payment) = await SeedAsync(AppLanguage.English);
        await using var _ = host;
        var path = TempPdf();

        // A teacher prints for their own students only, and no receipt.
        host.SignIn(UserRole.Teacher, bilal.Id, "teacher1");
        await host.Get<ICertificateService>().GeneratePdfAsync(omar.Id, CertificateKind.JuzCompletion, DateTime.Today, "Juz 30", null, path);
        Assert.Contains("OmarHaddad", Read(path).Text);
        // Yusuf is not in Bilal's class, so the teacher is refused with InvalidOperationException
        // rather than a role error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<ICertificateService>().GeneratePdfAsync(yusuf.Id, CertificateKind.JuzCompletion, DateTime.Today, "Juz 30", null, path));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IStudentProgressReportService>().GeneratePdfAsync(yusuf.Id, From, DateTime.Today, path));
        // The teacher sees only Omar's 20 absences; Yusuf's 30 are in another class.
        Assert.Equal(20, (await host.Get<IAttendanceReportService>().GetDataAsync(null, From, DateTime.Today)).Absent);
        // Teachers may not print receipts at all, which raises UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IPaymentReceiptService>().GeneratePdfAsync(payment.Id, path));

        // A receptionist prints receipts and no teaching document.
        host.SignIn(UserRole.Receptionist, username: "reception");
        await host.Get<IPaymentReceiptService>().GeneratePdfAsync(payment.Id, path);
        Assert.Contains("R-0042", Read(path).Text);
        // The receptionist is refused even the data, not just the PDF.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IStudentProgressReportService>().GetDataAsync(omar.Id, From, DateTime.Today));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IAttendanceReportService>().GetDataAsync(own.Id, From, DateTime.Today));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<ICertificateService>().GeneratePdfAsync(omar.Id, CertificateKind.TajweedLevel, DateTime.Today, "1", null, path));

        // A read-only licence still previews but writes no document.
        host.SignIn(UserRole.Admin);
        // true puts the licence into read-only mode.
        host.Get<ILicenseAccessStateUpdater>().Update(true, "Licence expired");
        // Deleted so the final check shows none of the refused calls wrote the file.
        File.Delete(path);
        Assert.NotNull(await host.Get<IStudentProgressReportService>().GetDataAsync(omar.Id, From, DateTime.Today));
        Assert.Equal(75, (await host.Get<IAttendanceReportService>().GetDataAsync(null, From, DateTime.Today)).Records.Count);
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<IStudentProgressReportService>().GeneratePdfAsync(omar.Id, From, DateTime.Today, path));
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<IAttendanceReportService>().GeneratePdfAsync(null, From, DateTime.Today, path));
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<ICertificateService>().GeneratePdfAsync(omar.Id, CertificateKind.HadithBook, DateTime.Today, "Al-Arba'in", null, path));
        await Assert.ThrowsAsync<LicenseReadOnlyException>(() => host.Get<IPaymentReceiptService>().GeneratePdfAsync(payment.Id, path));
        Assert.False(File.Exists(path));
    }
}
