/*
 * Builds the language-specific wording and font for a printed certificate from the app language
 * and certificate kind. The static factory returns one immutable record that holds fixed labels
 * and two functions. Body wraps an achievement name in a sentence that depends on the kind given
 * to the factory. KindLabel turns any kind passed to it into a display label. Arabic text is
 * paired with the Cairo font, while French and English use Inter. Each call builds a new record;
 * nothing is cached or shared between calls.
 */
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Reports;

/// <summary>
/// Per-language strings printed on a certificate, plus the font family used to render them.
/// </summary>
internal record CertificateText(
    string FontFamily,
    string CertificateTitle,
    string Subtitle,
    string PresentedTo,
    string IssueDate,
    string CertificateType,
    string TeacherSignature,
    string PrincipalSignature,
    string SchoolStamp,
    Func<string, string> Body,
    Func<CertificateKind, string> KindLabel)
{
    /// <summary>
    /// The kind argument is captured only by Body. KindLabel's lambda declares its own parameter
    /// named kind, which shadows this one, so its label comes from whatever value is passed when it
    /// is called. For example, For(English, JuzCompletion).KindLabel(TajweedLevel) returns "Tajweed
    /// level", while Body on that record still uses the Juz wording.
    /// </summary>
    public static CertificateText For(AppLanguage language, CertificateKind kind)
    {
        // Only Arabic and French have explicit arms, so English and every other AppLanguage value
        // fall to the English default. Body inserts the achievement string as given. For example,
        // French with SurahCompletion and "Al-Mulk" yields "pour avoir terminé le hifz de la
        // sourate Al-Mulk.", and English with JuzCompletion and "Juz 30" yields "for successfully
        // completing the khatm of Juz 30.". French and English bodies begin with "pour" or "for"
        // and end with a full stop, so they read as a continuation after the recipient line.
        // Arabic bodies are self-contained sentences with no final full stop. A CertificateKind
        // without its own arm gets a generic "completing: X" style body in each language, but
        // KindLabel then falls back to kind.ToString(), so that label shows the untranslated enum
        // name.
        return language switch
        {
            AppLanguage.Arabic => new CertificateText(
                FontFamily: "Cairo",
                CertificateTitle: "شهادة تقدير",
                Subtitle: "وثيقة إنجاز صادرة عن المدرسة",
                PresentedTo: "تمنح هذه الشهادة إلى",
                IssueDate: "تاريخ الإصدار",
                CertificateType: "نوع الشهادة",
                TeacherSignature: "توقيع الأستاذ",
                PrincipalSignature: "توقيع الإدارة",
                SchoolStamp: "ختم المدرسة",
                Body: achievement => kind switch
                {
                    CertificateKind.SurahCompletion => $"تمنح هذه الشهادة تقديرا لحفظ سورة {achievement} ومراجعتها بنجاح",
                    CertificateKind.JuzCompletion => $"تمنح هذه الشهادة تقديرا لختم {achievement} من القرآن الكريم ومراجعته بنجاح",
                    CertificateKind.TajweedLevel => $"تمنح هذه الشهادة تقديرا لاجتياز {achievement} في التجويد بنجاح",
                    CertificateKind.HadithBook => $"تمنح هذه الشهادة تقديرا لحفظ {achievement} ودراسته بنجاح",
                    CertificateKind.IslamicScienceText => $"تمنح هذه الشهادة تقديرا لإتمام دراسة {achievement} بنجاح",
                    _ => $"تمنح هذه الشهادة تقديرا لإنجاز: {achievement}",
                },
                KindLabel: kind => kind switch
                {
                    CertificateKind.SurahCompletion => "حفظ سورة",
                    CertificateKind.JuzCompletion => "ختم جزء",
                    CertificateKind.TajweedLevel => "مستوى التجويد",
                    CertificateKind.HadithBook => "حفظ حديث",
                    CertificateKind.IslamicScienceText => "متون طالب العلم",
                    _ => kind.ToString(),
                }),
            AppLanguage.French => new CertificateText(
                FontFamily: "Inter",
                CertificateTitle: "Certificat de réussite",
                Subtitle: "Document officiel délivré par l'école",
                PresentedTo: "Ce certificat est décerné à",
                IssueDate: "Date d'émission",
                CertificateType: "Type de certificat",
                TeacherSignature: "Signature de l'enseignant",
                PrincipalSignature: "Signature de la direction",
                SchoolStamp: "Cachet de l'école",
                Body: achievement => kind switch
                {
                    CertificateKind.SurahCompletion => $"pour avoir terminé le hifz de la sourate {achievement}.",
                    CertificateKind.JuzCompletion => $"pour avoir terminé le khatm de {achievement}.",
                    CertificateKind.TajweedLevel => $"pour avoir validé le niveau de tajwid : {achievement}.",
                    CertificateKind.HadithBook => $"pour avoir mémorisé et étudié {achievement}.",
                    CertificateKind.IslamicScienceText => $"pour avoir terminé l'étude de {achievement}.",
                    _ => $"pour avoir terminé : {achievement}.",
                },
                KindLabel: kind => kind switch
                {
                    CertificateKind.SurahCompletion => "Hifz d'une sourate",
                    CertificateKind.JuzCompletion => "Khatm d'un juz",
                    CertificateKind.TajweedLevel => "Niveau de tajwid",
                    CertificateKind.HadithBook => "Mémorisation du hadith",
                    CertificateKind.IslamicScienceText => "Textes islamiques",
                    _ => kind.ToString(),
                }),
            _ => new CertificateText(
                FontFamily: "Inter",
                CertificateTitle: "Certificate of Achievement",
                Subtitle: "Official achievement document issued by the school",
                PresentedTo: "This certificate is awarded to",
                IssueDate: "Issue date",
                CertificateType: "Certificate type",
                TeacherSignature: "Teacher signature",
                PrincipalSignature: "Principal signature",
                SchoolStamp: "School stamp",
                Body: achievement => kind switch
                {
                    CertificateKind.SurahCompletion => $"for successfully completing the hifz of Surah {achievement}.",
                    CertificateKind.JuzCompletion => $"for successfully completing the khatm of {achievement}.",
                    CertificateKind.TajweedLevel => $"for successfully completing the Tajweed level: {achievement}.",
                    CertificateKind.HadithBook => $"for successfully memorizing and studying {achievement}.",
                    CertificateKind.IslamicScienceText => $"for successfully completing the study of {achievement}.",
                    _ => $"for successfully completing: {achievement}.",
                },
                KindLabel: kind => kind switch
                {
                    CertificateKind.SurahCompletion => "Surah Hifz",
                    CertificateKind.JuzCompletion => "Juz Khatm",
                    CertificateKind.TajweedLevel => "Tajweed level",
                    CertificateKind.HadithBook => "Hadith memorization",
                    CertificateKind.IslamicScienceText => "Islamic sciences text",
                    _ => kind.ToString(),
                }),
        };
    }
}
