/*
 * Builds a one-page A5 PDF receipt for a single stored payment and writes it to a file path.
 * GeneratePdfAsync checks export rights and license state, loads the payment with its student, fee
 * structure and class, and reads the app settings. It then lays out a header, the amount, a
 * details block and signature lines. The static helpers turn settings, purpose and payment method
 * into printed text in Arabic, French or English, and Arabic receipts are laid out right to left.
 * Fonts are registered once per process, guarded by a static flag.
 */
using Microsoft.EntityFrameworkCore;
using Madrasati.Data;
using Madrasati.Domain.Enums;
using Madrasati.Domain.Licensing;
using Madrasati.Services.Documents;
using Madrasati.Services.Security;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Madrasati.Services.Finance;

public class PaymentReceiptService : IPaymentReceiptService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    private readonly ILicenseAccessState _licenseAccessState;
    /// <summary>
    /// Static, so it is shared by every instance. It is set after the first registration attempt
    /// even when neither font file exists, so later calls do not look for the files again.
    /// </summary>
    private static bool _fontsRegistered;

    public PaymentReceiptService(
        AppDbContext db,
        ICurrentUserContext user,
        ILicenseAccessState licenseAccessState)
    {
        _db = db;
        _user = user;
        _licenseAccessState = licenseAccessState;
    }

    /// <summary>
    /// Nothing is written to outputPath unless both guards pass and the payment exists. GeneratePdf
    /// is synchronous, so only the two database reads are awaited.
    /// </summary>
    public async Task GeneratePdfAsync(int paymentId, string outputPath)
    {
        ServiceOperationGuard.RequireFinanceExport(_user, "export payment receipts");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        // This sets a QuestPDF process-wide setting and is repeated on every call before any
        // document is built.
        QuestPDF.Settings.License = LicenseType.Community;
        RegisterFonts();

        // The Include chain lets PurposeText read FeeStructure and its SchoolClass. An unknown id
        // throws rather than producing an empty receipt.
        var payment = await _db.Payments
            .Include(p => p.Student)
            .Include(p => p.FeeStructure)
            .ThenInclude(f => f!.SchoolClass)
            .FirstOrDefaultAsync(p => p.Id == paymentId)
            ?? throw new InvalidOperationException("Payment was not found.");

        // If no settings row exists, default settings are used, so the receipt language and school
        // name come from the entity's defaults.
        var settings = await _db.AppSettings.FirstOrDefaultAsync() ?? new Domain.Entities.AppSettings();
        var text = ReceiptText.For(settings.Language);
        // The same two checks run again after the awaited queries, right before rendering starts.
        ServiceOperationGuard.RequireFinanceExport(_user, "export payment receipts");
        ServiceOperationGuard.RequireLicensedWrite(_licenseAccessState);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A5);
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontFamily(text.FontFamily).FontSize(10).FontColor("#1A1F2E"));
                page.Background().Border(2).BorderColor("#0F4C5C");
                // Everything inside the page content goes through Directional, so with Arabic the
                // header, amount and detail rows read right to left.
                page.Content().Element(c => Directional(c, text.Language, inner => inner.Column(column =>
                {
                    column.Spacing(14);
                    column.Item().Element(c => ComposeHeader(c, settings, text));
                    column.Item().AlignCenter().Text(text.Title).FontSize(20).SemiBold().FontColor("#0F4C5C");
                    column.Item().Element(c => ComposeAmount(c, payment, text));
                    column.Item().Element(c => ComposeDetails(c, payment, text));
                    column.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().Height(42).BorderBottom(1).BorderColor("#94A3B8").AlignBottom().Text(text.ParentSignature).FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.ConstantItem(24);
                        row.RelativeItem().Height(42).BorderBottom(1).BorderColor("#94A3B8").AlignBottom().Text(text.SchoolSignature).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                })));
                // The footer stamp uses local machine time at generation, not the payment time.
                page.Footer().AlignCenter().Text($"{text.GeneratedBy} - {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Only Arabic gets right-to-left flow. French, English and any other value fall through to
    /// left-to-right.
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

    private static void ComposeHeader(IContainer container, Domain.Entities.AppSettings settings, ReceiptText text)
    {
        container.BorderBottom(1).BorderColor("#D8C27A").PaddingBottom(10).Row(row =>
        {
            // The logo slot is a fixed 48 points wide and the name column takes the rest of the
            // row.
            row.ConstantItem(48).Element(c => ComposeLogo(c, settings));
            row.RelativeItem(1).PaddingLeft(10).Column(column =>
            {
                column.Item().Text(SchoolName(settings)).FontSize(15).SemiBold().FontColor("#0F4C5C");
                column.Item().Text(text.GeneratedBy).FontSize(8).FontColor(Colors.Grey.Darken1);
                column.Item().Text(SchoolContact(settings)).FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    private static void ComposeAmount(IContainer container, Domain.Entities.Payment payment, ReceiptText text)
    {
        container.Background("#FAF7F2").Border(1).BorderColor("#E5DEC9").Padding(12).Column(column =>
        {
            column.Item().Text(text.AmountPaid).FontSize(9).FontColor(Colors.Grey.Darken1);
            // N2 always prints two decimals using the current culture's separators. For example,
            // 1500 becomes "1,500.00" under an en-US culture, followed by the currency.
            column.Item().Text($"{payment.Amount:N2} {payment.Currency}").FontSize(24).Bold().FontColor("#0F4C5C");
        });
    }

    private static void ComposeDetails(IContainer container, Domain.Entities.Payment payment, ReceiptText text)
    {
        container.Border(1).BorderColor("#E5E7EB").Padding(12).Column(column =>
        {
            column.Spacing(8);
            // A payment whose student was not loaded or is missing prints "-" instead of failing.
            Detail(column, text.Student, payment.Student?.FullName ?? "-");
            Detail(column, text.Purpose, PurposeText(payment, text.Language));
            Detail(column, text.Method, MethodText(payment.Method, text.Language));
            Detail(column, text.PaymentDate, payment.PaidAt.ToString("yyyy-MM-dd HH:mm"));
            // Reference and Notes rows are left out entirely when blank, so the block can have
            // four, five or six rows.
            if (!string.IsNullOrWhiteSpace(payment.Reference)) Detail(column, text.Reference, payment.Reference);
            if (!string.IsNullOrWhiteSpace(payment.Notes)) Detail(column, text.Notes, payment.Notes);
        });
    }

    private static void Detail(ColumnDescriptor column, string label, string value)
    {
        column.Item().Row(row =>
        {
            // The fixed 110-point label column keeps values aligned across rows regardless of
            // label length.
            row.ConstantItem(110).Text(label).SemiBold().FontColor("#64748B");
            row.RelativeItem().Text(value);
        });
    }

    /// <summary>
    /// The logo is drawn at 46, leaving a small gap inside the 48-point header slot.
    /// </summary>
    private static void ComposeLogo(IContainer container, Domain.Entities.AppSettings settings) =>
        DocumentLogo.Compose(container, settings, 46);

    private static void RegisterFonts()
    {
        if (_fontsRegistered)
        {
            return;
        }

        // Fonts are looked up relative to the application's base directory. A missing file is
        // skipped silently, and text then uses whatever font QuestPDF falls back to.
        var fontsDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        var cairo = Path.Combine(fontsDir, "Cairo-Variable.ttf");
        var inter = Path.Combine(fontsDir, "Inter-Variable.ttf");
        if (File.Exists(cairo)) using (var font = File.OpenRead(cairo)) FontManager.RegisterFont(font);
        if (File.Exists(inter)) using (var font = File.OpenRead(inter)) FontManager.RegisterFont(font);
        _fontsRegistered = true;
    }

    /// <summary>The purpose as the receipt prints it; the finance page lists it the same way.</summary>
    public static string PurposeText(Domain.Entities.Payment payment, AppLanguage language)
    {
        // Precedence is a class-default fee first, then a named fee structure, then a custom
        // purpose for Other, then the general-payment label, then the enum label. For example, a
        // fee structure named "Tuition" in class "5A" yields "Tuition - 5A", and without a class
        // name just "Tuition".
        if (payment.FeeStructure?.IsClassDefault == true)
        {
            var defaultLabel = language switch
            {
                AppLanguage.Arabic => "رسوم الفصل الافتراضية",
                AppLanguage.French => "Frais de classe par défaut",
                _ => "Default class fee"
            };

            var classLabel = payment.FeeStructure.SchoolClass?.Name;
            return string.IsNullOrWhiteSpace(classLabel)
                ? defaultLabel
                : $"{defaultLabel} - {classLabel}";
        }

        if (!string.IsNullOrWhiteSpace(payment.FeeStructure?.Name))
        {
            var className = payment.FeeStructure.SchoolClass?.Name;
            return string.IsNullOrWhiteSpace(className)
                ? payment.FeeStructure.Name
                : $"{payment.FeeStructure.Name} - {className}";
        }

        // CustomPurpose is only used for Other. For any other purpose it is ignored even when
        // filled in.
        if (payment.Purpose == PaymentPurpose.Other && !string.IsNullOrWhiteSpace(payment.CustomPurpose))
        {
            return payment.CustomPurpose;
        }

        // This catches Other with no fee structure and no custom text. If FeeStructureId is set
        // but the structure has no name, control falls through to the enum label "Other" instead.
        if (payment.FeeStructureId is null && payment.Purpose == PaymentPurpose.Other)
        {
            return language switch
            {
                AppLanguage.Arabic => "دفعة عامة - رصيد غير مخصص",
                AppLanguage.French => "Paiement général - crédit non affecté",
                _ => "General payment - unallocated credit"
            };
        }

        // Any language other than Arabic or French gets English, and any unlisted purpose value
        // gets the "other" label of that language.
        return language switch
        {
            AppLanguage.Arabic => payment.Purpose switch
            {
                PaymentPurpose.MonthlyTuition => "اشتراك شهري",
                PaymentPurpose.AnnualTuition => "اشتراك سنوي",
                PaymentPurpose.Registration => "تسجيل",
                _ => "أخرى"
            },
            AppLanguage.French => payment.Purpose switch
            {
                PaymentPurpose.MonthlyTuition => "Abonnement mensuel",
                PaymentPurpose.AnnualTuition => "Abonnement annuel",
                PaymentPurpose.Registration => "Inscription",
                _ => "Autre"
            },
            _ => payment.Purpose switch
            {
                PaymentPurpose.MonthlyTuition => "Monthly subscription",
                PaymentPurpose.AnnualTuition => "Yearly subscription",
                PaymentPurpose.Registration => "Registration",
                _ => "Other"
            }
        };
    }

    /// <summary>
    /// Unlisted methods map to the "other" label of the chosen language. CCP and BaridiMob print
    /// the same Latin text in French and English.
    /// </summary>
    public static string MethodText(PaymentMethod method, AppLanguage language) => language switch
    {
        AppLanguage.Arabic => method switch
        {
            PaymentMethod.Cash => "نقدا",
            PaymentMethod.BaridiMob => "بريدي موب",
            PaymentMethod.Ccp => "CCP",
            PaymentMethod.BankTransfer => "تحويل بنكي",
            PaymentMethod.Cheque => "صك",
            _ => "أخرى"
        },
        AppLanguage.French => method switch
        {
            PaymentMethod.Cash => "Espèces",
            PaymentMethod.BaridiMob => "BaridiMob",
            PaymentMethod.Ccp => "CCP",
            PaymentMethod.BankTransfer => "Virement bancaire",
            PaymentMethod.Cheque => "Chèque",
            _ => "Autre"
        },
        _ => method switch
        {
            PaymentMethod.Cash => "Cash",
            PaymentMethod.BaridiMob => "BaridiMob",
            PaymentMethod.Ccp => "CCP",
            PaymentMethod.BankTransfer => "Bank transfer",
            PaymentMethod.Cheque => "Cheque",
            _ => "Other"
        }
    };

    /// <summary>
    /// The Arabic name is used only when the receipt language is Arabic and that name is set.
    /// Otherwise SchoolName is used, and "Madrasati" when that is blank too.
    /// </summary>
    private static string SchoolName(Domain.Entities.AppSettings settings) =>
        settings.Language == AppLanguage.Arabic && !string.IsNullOrWhiteSpace(settings.SchoolNameAr)
            ? settings.SchoolNameAr
            : string.IsNullOrWhiteSpace(settings.SchoolName) ? "Madrasati" : settings.SchoolName;

    private static string SchoolContact(Domain.Entities.AppSettings settings)
    {
        // Blank entries are dropped before joining, so an address plus an email with no phone
        // gives "address | email" with no empty separator.
        var parts = new[]
        {
            settings.SchoolAddress,
            Ltr(settings.SchoolPhone),
            Ltr(settings.SchoolEmail)
        }.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();

        return parts.Count == 0 ? string.Empty : string.Join(" | ", parts);
    }

    /// <summary>
    /// Phone and email are wrapped in U+200E left-to-right marks so their digits and symbols keep
    /// their order inside right-to-left text. A blank value returns empty, so SchoolContact filters
    /// it out.
    /// </summary>
    private static string Ltr(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : '\u200E' + value + '\u200E';

}
