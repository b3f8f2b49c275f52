/*
 * Turns one audit log entry into display text in Arabic, French, or English. English is also used
 * for any other language the localization manager reports. The raw entry is held unchanged, and
 * every display property is recomputed from it on each read, so a language switch appears the next
 * time a binding reads the property. Action codes and roles go through lookup tables. The
 * free-form details string is parsed into key/value pairs, filtered to a fixed set of known keys,
 * given localized labels and values, and joined into one line. Unknown action codes, roles and
 * labels fall back to their raw text or to a generic phrase.
 */
using Madrasati.Services.Audit;
using Madrasati.WPF.Helpers;
using Madrasati.Domain.Enums;
using System.Text.RegularExpressions;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// Holds no state besides the wrapped entry, and nothing is cached. BuildDetails reruns its parsing
/// and regex work on every read of Details or FriendlyDetails.
/// </summary>
public sealed class AuditLogEntryViewModel
{
    /// <summary>
    /// Every property dereferences this entry, so a null entry fails on the first property read
    /// rather than in the constructor.
    /// </summary>
    private readonly AuditLogEntry _entry;

    public AuditLogEntryViewModel(AuditLogEntry entry)
    {
        _entry = entry;
    }

    public DateTime Timestamp => _entry.Timestamp;

    /// <summary>
    /// DateTime.MinValue is treated as having no timestamp and shows as a dash instead of the
    /// year-one date. TimeText applies the same check.
    /// </summary>
    public string DateText => _entry.Timestamp == DateTime.MinValue ? "-" : _entry.Timestamp.ToString("yyyy-MM-dd");

    public string TimeText => _entry.Timestamp == DateTime.MinValue ? "-" : _entry.Timestamp.ToString("HH:mm:ss");

    /// <summary>
    /// Goes through FriendlyActionText, which handles AcademicYear codes itself and hands every
    /// other code to ActionText. RawAction keeps the untranslated code.
    /// </summary>
    public string Action => FriendlyActionText(_entry.Action);

    public string RawAction => _entry.Action;

    public string User => _entry.User;

    /// <summary>
    /// Localized through RoleText, where a blank or null role becomes a dash.
    /// </summary>
    public string Role => RoleText(_entry.Role);

    /// <summary>
    /// Drops the user part when it is blank or a lone dash. An entry with role Admin and no user
    /// shows just the admin label, while user "u1" with role Teacher shows "u1 - " followed by the
    /// teacher label.
    /// </summary>
    public string UserRoleText => string.IsNullOrWhiteSpace(User) || User == "-"
        ? Role
        : User + " - " + Role;

    /// <summary>
    /// Details and FriendlyDetails return the same text, and both rebuild it from the entry's raw
    /// details string on each read.
    /// </summary>
    public string Details => FriendlyDetails;

    public string FriendlyDetails => BuildDetails(_entry);

    public string RawLine => _entry.RawLine;

    /// <summary>
    /// Maps each known action code to a fixed phrase for the current language, with exact,
    /// case-sensitive matching. For unknown codes, the Arabic and French tables return a generic
    /// "system action" phrase while the English table returns the code itself. A new code is
    /// therefore readable in English but hidden behind the generic phrase in the other two
    /// languages, so adding a code means adding it to all three tables.
    /// </summary>
    private static string ActionText(string action)
    {
        // The language is read on every call, so the same entry can return different text after
        // the language changes.
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => action switch
            {
                "StudentAdded" => "إضافة طالب",
                "StudentUpdated" => "تعديل بيانات طالب",
                "StudentDeleted" => "حذف طالب",
                "StudentActivated" => "تفعيل طالب",
                "StudentDeactivated" => "تعطيل طالب",
                "AttendanceSaved" => "حفظ الحضور",
                "MemorizationRecordAdded" => "إضافة سجل حفظ",
                "MemorizationRecordUpdated" => "تعديل سجل حفظ",
                "MemorizationRecordDeleted" => "حذف سجل حفظ",
                "HifzSessionAdded" => "إضافة حصة حفظ",
                "HifzSessionUpdated" => "تعديل حصة حفظ",
                "HifzSessionDeleted" => "حذف حصة حفظ",
                "PaymentRecorded" => "تسجيل دفعة",
                "PaymentUpdated" => "تعديل دفعة",
                "PaymentDeleted" => "حذف دفعة",
                "PaymentReceiptGenerated" => "إنشاء إيصال دفع",
                "CertificateGenerated" => "إنشاء شهادة",
                "StudentProgressReportGenerated" => "إنشاء تقرير تقدم الطالب",
                "AttendanceReportGenerated" => "إنشاء تقرير الحضور",
                "UserCreated" => "إنشاء مستخدم",
                "UserUpdated" => "تعديل مستخدم",
                "UserDisabled" => "تعطيل مستخدم",
                "SampleDataCreated" => "إنشاء بيانات تجريبية",
                "SampleDataCleared" => "حذف البيانات التجريبية",
                "LanguageChanged" => "تغيير لغة النظام",
                "DefaultQiraAhChanged" => "تغيير القراءة الافتراضية",
                "BackupFolderChanged" => "تغيير مجلد النسخ الاحتياطي",
                "BackupCreated" => "إنشاء نسخة احتياطية",
                "BackupCreateFailed" => "فشل إنشاء نسخة احتياطية",
                "BackupRestored" => "استرجاع نسخة احتياطية",
                "BackupRestoreFailed" => "فشل استرجاع نسخة احتياطية",
                "CloudBackupCreated" => "إنشاء نسخة احتياطية سحابية",
                "CloudBackupCreateFailed" => "فشل إنشاء النسخة السحابية",
                "CloudBackupRestorePrepared" => "تجهيز استعادة النسخة السحابية",
                "CloudBackupRestoreFailed" => "فشل استعادة النسخة السحابية",
                "CloudBackupDeleted" => "حذف نسخة احتياطية سحابية",
                "CloudBackupDeleteFailed" => "فشل حذف النسخة السحابية",
                "LicenseInstalled" => "تثبيت الترخيص",
                "LicenseInstallFailed" => "فشل تثبيت الترخيص",
                "LicenseKeyInstalled" => "تفعيل الترخيص بالمفتاح",
                "LicenseKeyInstallFailed" => "فشل تفعيل الترخيص بالمفتاح",
                "OnlineLicenseActivated" => "تفعيل الترخيص عبر الإنترنت",
                "OnlineLicenseActivationFailed" => "فشل تفعيل الترخيص عبر الإنترنت",
                "LicenseUnregistered" => "إلغاء تسجيل الترخيص",
                "UpdateAvailable" => "توفر تحديث جديد",
                "UpdateDownloadFailed" => "فشل تنزيل التحديث",
                "UpdatePackageLaunched" => "تشغيل حزمة التحديث",
                "SchoolInfoChanged" => "تعديل معلومات المدرسة",
                "SchoolLogoImported" => "استيراد شعار المدرسة",
                "SchoolLogoCleared" => "حذف شعار المدرسة",
                _ => "عملية في النظام"
            },
            AppLanguage.French => action switch
            {
                "StudentAdded" => "Élève ajouté",
                "StudentUpdated" => "Élève modifié",
                "StudentDeleted" => "Élève supprimé",
                "StudentActivated" => "Élève activé",
                "StudentDeactivated" => "Élève désactivé",
                "AttendanceSaved" => "Présence enregistrée",
                "MemorizationRecordAdded" => "Suivi de hifz ajouté",
                "MemorizationRecordUpdated" => "Suivi de hifz modifié",
                "MemorizationRecordDeleted" => "Suivi de hifz supprimé",
                "HifzSessionAdded" => "Séance de hifz ajoutée",
                "HifzSessionUpdated" => "Séance de hifz modifiée",
                "HifzSessionDeleted" => "Séance de hifz supprimée",
                "PaymentRecorded" => "Paiement enregistré",
                "PaymentUpdated" => "Paiement modifié",
                "PaymentDeleted" => "Paiement supprimé",
                "PaymentReceiptGenerated" => "Reçu de paiement généré",
                "CertificateGenerated" => "Certificat généré",
                "StudentProgressReportGenerated" => "Rapport de progression généré",
                "AttendanceReportGenerated" => "Rapport d'assiduité généré",
                "UserCreated" => "Utilisateur créé",
                "UserUpdated" => "Utilisateur modifié",
                "UserDisabled" => "Utilisateur désactivé",
                "SampleDataCreated" => "Données d'essai créées",
                "SampleDataCleared" => "Données d'essai supprimées",
                "LanguageChanged" => "Langue modifiée",
                "DefaultQiraAhChanged" => "Qira'a par défaut modifiée",
                "BackupFolderChanged" => "Dossier de sauvegarde modifié",
                "BackupCreated" => "Sauvegarde créée",
                "BackupCreateFailed" => "Échec de sauvegarde",
                "BackupRestored" => "Sauvegarde restaurée",
                "BackupRestoreFailed" => "Échec de restauration",
                "CloudBackupCreated" => "Sauvegarde cloud créée",
                "CloudBackupCreateFailed" => "Échec de la sauvegarde cloud",
                "CloudBackupRestorePrepared" => "Restauration cloud préparée",
                "CloudBackupRestoreFailed" => "Échec de la restauration cloud",
                "CloudBackupDeleted" => "Sauvegarde cloud supprimée",
                "CloudBackupDeleteFailed" => "Échec de suppression de la sauvegarde cloud",
                "LicenseInstalled" => "Licence installée",
                "LicenseInstallFailed" => "Échec de l'installation de la licence",
                "LicenseKeyInstalled" => "Licence activée par clé",
                "LicenseKeyInstallFailed" => "Échec d'activation par clé",
                "OnlineLicenseActivated" => "Licence activée en ligne",
                "OnlineLicenseActivationFailed" => "Échec de l'activation en ligne",
                "LicenseUnregistered" => "Licence désenregistrée",
                "UpdateAvailable" => "Nouvelle mise à jour disponible",
                "UpdateDownloadFailed" => "Échec du téléchargement de la mise à jour",
                "UpdatePackageLaunched" => "Programme de mise à jour lancé",
                "SchoolInfoChanged" => "Informations de l'école modifiées",
                "SchoolLogoImported" => "Logo de l'école importé",
                "SchoolLogoCleared" => "Logo de l'école supprimé",
                _ => "Action système"
            },
            _ => action switch
            {
                "StudentAdded" => "Student added",
                "StudentUpdated" => "Student updated",
                "StudentDeleted" => "Student deleted",
                "StudentActivated" => "Student activated",
                "StudentDeactivated" => "Student deactivated",
                "AttendanceSaved" => "Attendance saved",
                "MemorizationRecordAdded" => "Memorization record added",
                "MemorizationRecordUpdated" => "Memorization record updated",
                "MemorizationRecordDeleted" => "Memorization record deleted",
                "HifzSessionAdded" => "Hifz session added",
                "HifzSessionUpdated" => "Hifz session updated",
                "HifzSessionDeleted" => "Hifz session deleted",
                "PaymentRecorded" => "Payment recorded",
                "PaymentUpdated" => "Payment updated",
                "PaymentDeleted" => "Payment deleted",
                "PaymentReceiptGenerated" => "Payment receipt generated",
                "CertificateGenerated" => "Certificate generated",
                "StudentProgressReportGenerated" => "Student progress report generated",
                "AttendanceReportGenerated" => "Attendance report generated",
                "UserCreated" => "User created",
                "UserUpdated" => "User updated",
                "UserDisabled" => "User disabled",
                "SampleDataCreated" => "Sample data created",
                "SampleDataCleared" => "Sample data cleared",
                "LanguageChanged" => "Language changed",
                "DefaultQiraAhChanged" => "Default qira'a changed",
                "BackupFolderChanged" => "Backup folder changed",
                "BackupCreated" => "Backup created",
                "BackupCreateFailed" => "Backup creation failed",
                "BackupRestored" => "Backup restored",
                "BackupRestoreFailed" => "Backup restore failed",
                "CloudBackupCreated" => "Cloud backup created",
                "CloudBackupCreateFailed" => "Cloud backup creation failed",
                "CloudBackupRestorePrepared" => "Cloud backup restore prepared",
                "CloudBackupRestoreFailed" => "Cloud backup restore failed",
                "CloudBackupDeleted" => "Cloud backup deleted",
                "CloudBackupDeleteFailed" => "Cloud backup deletion failed",
                "LicenseInstalled" => "License installed",
                "LicenseInstallFailed" => "License installation failed",
                "LicenseKeyInstalled" => "License key installed",
                "LicenseKeyInstallFailed" => "License key installation failed",
                "OnlineLicenseActivated" => "Online license activated",
                "OnlineLicenseActivationFailed" => "Online license activation failed",
                "LicenseUnregistered" => "License unregistered",
                "UpdateAvailable" => "Update available",
                "UpdateDownloadFailed" => "Update download failed",
                "UpdatePackageLaunched" => "Update package launched",
                "SchoolInfoChanged" => "School information changed",
                "SchoolLogoImported" => "School logo imported",
                "SchoolLogoCleared" => "School logo cleared",
                _ => action
            }
        };
    }

    /// <summary>
    /// Codes that start with AcademicYear, in any letter case, are looked up here instead of in
    /// ActionText. The prefix test ignores case but the tables below do not, so a code such as
    /// academicyearcreated falls through to the raw code in every language. In ActionText, Arabic
    /// and French would show a generic phrase instead. The action must be non-null, since
    /// StartsWith is called on it directly.
    /// </summary>
    private static string FriendlyActionText(string action)
    {
        if (!action.StartsWith("AcademicYear", StringComparison.OrdinalIgnoreCase))
        {
            return ActionText(action);
        }

        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => action switch
            {
                "AcademicYearCreated" => "إنشاء سنة دراسية",
                "AcademicYearCreateFailed" => "فشل إنشاء سنة دراسية",
                "AcademicYearSwitched" => "اختيار سنة دراسية",
                "AcademicYearSwitchFailed" => "فشل اختيار سنة دراسية",
                _ => action
            },
            AppLanguage.French => action switch
            {
                "AcademicYearCreated" => "Année scolaire créée",
                "AcademicYearCreateFailed" => "Échec de création d'année scolaire",
                "AcademicYearSwitched" => "Année scolaire sélectionnée",
                "AcademicYearSwitchFailed" => "Échec de sélection d'année scolaire",
                _ => action
            },
            _ => action switch
            {
                "AcademicYearCreated" => "Academic year created",
                "AcademicYearCreateFailed" => "Academic year creation failed",
                "AcademicYearSwitched" => "Academic year selected",
                "AcademicYearSwitchFailed" => "Academic year selection failed",
                _ => action
            }
        };
    }

    /// <summary>
    /// Turns a stored role name into a localized label through LocalizationManager.Get. A blank or
    /// null role gives a dash. Otherwise the name is trimmed and compared ignoring case, so " admin
    /// " matches Admin. An unmatched role is returned exactly as passed in, without the trim.
    /// </summary>
    private static string RoleText(string role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return "-";
        }

        var cleanRole = role.Trim();
        if (cleanRole.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_SuperAdmin");
        }

        if (cleanRole.Equals("Admin", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_Admin");
        }

        if (cleanRole.Equals("Teacher", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_Teacher");
        }

        if (cleanRole.Equals("Receptionist", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_Receptionist");
        }

        // Staff has no label key of its own here and reuses the receptionist label.
        if (cleanRole.Equals("Staff", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_Receptionist");
        }

        if (cleanRole.Equals("Viewer", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Get("Role_Viewer");
        }

        return role;
    }

    /// <summary>
    /// Parses the details string, then emits a part for each recognized key in the fixed order
    /// below, whatever their order in the logged text. Keys outside this list are never shown. For
    /// example, the English result for "Kind=Full StudentId=12" is "Student: 12 | Type: Full".
    /// </summary>
    private static string BuildDetails(AuditLogEntry entry)
    {
        // The dictionary's keys ignore case, so the lookups below match however the log spelled
        // them.
        var values = ParseDetails(entry.Details);
        var parts = new List<string>();
        Add(parts, "Year", values);
        Add(parts, "StudentId", values);
        Add(parts, "ClassId", values);
        Add(parts, "RecordId", values);
        Add(parts, "SessionId", values);
        Add(parts, "PaymentId", values);
        Add(parts, "TargetUser", values);
        Add(parts, "TargetRole", values);
        Add(parts, "TeacherId", values);
        Add(parts, "LinkedTeacherId", values);
        Add(parts, "Kind", values);
        Add(parts, "Language", values);
        Add(parts, "QiraAh", values);
        Add(parts, "Folder", values);
        Add(parts, "Path", values);
        Add(parts, "LogoPath", values);
        Add(parts, "OutputPath", values);
        Add(parts, "File", values);
        Add(parts, "SafetyBackup", values);
        Add(parts, "BackupId", values);
        Add(parts, "Version", values);
        Add(parts, "Channel", values);
        Add(parts, "Mandatory", values);
        Add(parts, "Records", values);
        // Message sits between the identifier-like keys and the school fields. It goes through its
        // own helper because it may be hidden or replaced wholesale.
        AddMessage(parts, entry.Action, values);
        Add(parts, "SchoolName", values);
        Add(parts, "Principal", values);
        // From, To and Date are formatted as dates rather than shown raw, and Date may add a
        // separate Time part.
        AddDateKey(parts, values, "From");
        AddDateKey(parts, values, "To");
        AddDate(parts, values);
        Add(parts, "Changed", values);

        // If no part was produced, the localized no-details sentence is returned. This includes
        // text that held only unlisted keys or a hidden routine message. Otherwise the parts form
        // one line separated by a spaced vertical bar.
        return parts.Count == 0
            ? NoAdditionalDetailsText()
            : string.Join(" | ", parts);
    }

    /// <summary>
    /// Splits text of the form key=value key=value into a dictionary whose keys ignore case. The
    /// lazy value pattern stops only where whitespace is followed by another word and an equals
    /// sign, or at the end, so spaces inside a value are kept. For example, "Message=Backup is
    /// ready Records=4" yields Message "Backup is ready" and Records "4". A value containing text
    /// such as " x=1" is cut at that point, and the remainder becomes its own key.
    /// </summary>
    private static Dictionary<string, string> ParseDetails(string details)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(details))
        {
            return values;
        }

        // Leading text without an equals sign is skipped, because each match must begin with a
        // word directly followed by an equals sign.
        foreach (Match match in Regex.Matches(details, @"(?<key>\w+)=(?<value>.*?)(?=\s+\w+=|$)"))
        {
            var key = match.Groups["key"].Value.Trim();
            var value = CleanDetailValue(match.Groups["value"].Value);
            // Pairs whose value is empty after cleaning are dropped. A repeated key, in any letter
            // case, keeps its last value.
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Appends "label: value" only when the key was parsed. The value lookup ignores case, while
    /// the label is chosen from the exact spelling BuildDetails passes in.
    /// </summary>
    private static void Add(List<string> parts, string key, Dictionary<string, string> values)
    {
        if (!values.TryGetValue(key, out var value))
        {
            return;
        }

        parts.Add(FriendlyDetailLabel(key) + ": " + LocalizeDetailValue(key, value));
    }

    /// <summary>
    /// Skips a missing message, or one judged routine for this action. Otherwise the label is
    /// followed by LocalizeAuditMessage's text, which in Arabic and French is a fixed sentence
    /// rather than the logged message.
    /// </summary>
    private static void AddMessage(List<string> parts, string action, Dictionary<string, string> values)
    {
        if (!values.TryGetValue("Message", out var value) ||
            ShouldHideRoutineMessage(action, value))
        {
            return;
        }

        parts.Add(FriendlyDetailLabel("Message") + ": " + LocalizeAuditMessage(action, value));
    }

    /// <summary>
    /// Trims whitespace, then surrounding double quotes, then collapses each whitespace run to one
    /// space. For example, '  "a   b"  ' becomes 'a b'. Spaces just inside the quotes survive as
    /// single spaces, because the whitespace trim runs only before the quotes are removed.
    /// </summary>
    private static string CleanDetailValue(string value)
    {
        var clean = value.Trim().Trim('"');
        // An empty result is returned as is, and ParseDetails then discards the pair.
        return clean.Length == 0
            ? clean
            : Regex.Replace(clean, @"\s+", " ");
    }

    /// <summary>
    /// Action codes ending in Failed always show their message. For other actions, a message
    /// containing any of these success phrases, matched ignoring case anywhere in the text, is
    /// hidden. So "Cloud backup completed in 3s" on CloudBackupCreated adds no part at all.
    /// </summary>
    private static bool ShouldHideRoutineMessage(string action, string message)
    {
        if (action.EndsWith("Failed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return message.Contains("Cloud backup completed", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Backup is ready", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Academic year selected", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Academic year created", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Restart the app", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the English branch, used for any language other than Arabic or French, shows the logged
    /// message itself. Arabic and French pick one of two fixed sentences depending on whether the
    /// action code ends in Failed. For failures, that sentence points to the support log.
    /// </summary>
    private static string LocalizeAuditMessage(string action, string message)
    {
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => action.EndsWith("Failed", StringComparison.OrdinalIgnoreCase)
                ? "تعذر إتمام العملية. تتوفر التفاصيل التقنية في سجل الدعم."
                : "تم تسجيل تفاصيل إضافية لهذه العملية.",
            AppLanguage.French => action.EndsWith("Failed", StringComparison.OrdinalIgnoreCase)
                ? "L'opération n'a pas pu être terminée. Les détails techniques sont disponibles dans le journal d'assistance."
                : "Des détails supplémentaires ont été enregistrés pour cette action.",
            _ => message
        };
    }

    /// <summary>
    /// Translates the few values that have a fixed vocabulary and returns every other value
    /// unchanged. TargetRole reuses RoleText, and ClassId All becomes the localized word for all.
    /// Mandatory becomes yes or no only when bool.TryParse accepts it, which takes true or false in
    /// any case, so "1" stays "1". Language names are matched after trimming and lowercasing, and
    /// an unknown name is returned untouched.
    /// </summary>
    private static string LocalizeDetailValue(string key, string value)
    {
        if (key.Equals("TargetRole", StringComparison.OrdinalIgnoreCase))
        {
            return RoleText(value);
        }

        // The All check ignores case, and any other ClassId, such as a number, passes through as
        // written.
        if (key.Equals("ClassId", StringComparison.OrdinalIgnoreCase) &&
            value.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Current switch
            {
                AppLanguage.Arabic => "الكل",
                AppLanguage.French => "Toutes",
                _ => "All"
            };
        }

        if (key.Equals("Mandatory", StringComparison.OrdinalIgnoreCase) &&
            bool.TryParse(value, out var mandatory))
        {
            return LocalizationManager.Current switch
            {
                AppLanguage.Arabic => mandatory ? "نعم" : "لا",
                AppLanguage.French => mandatory ? "Oui" : "Non",
                _ => mandatory ? "Yes" : "No"
            };
        }

        if (key.Equals("Language", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Current switch
            {
                AppLanguage.Arabic => value.Trim().ToLowerInvariant() switch
                {
                    "arabic" => "العربية",
                    "french" => "الفرنسية",
                    "english" => "الإنجليزية",
                    _ => value
                },
                AppLanguage.French => value.Trim().ToLowerInvariant() switch
                {
                    "arabic" => "Arabe",
                    "french" => "Français",
                    "english" => "Anglais",
                    _ => value
                },
                _ => value.Trim().ToLowerInvariant() switch
                {
                    "arabic" => "Arabic",
                    "french" => "French",
                    "english" => "English",
                    _ => value
                }
            };
        }

        return value;
    }

    /// <summary>
    /// Used by BuildDetails when no part was produced at all.
    /// </summary>
    private static string NoAdditionalDetailsText()
    {
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => "لا توجد تفاصيل إضافية.",
            AppLanguage.French => "Aucun détail supplémentaire.",
            _ => "No additional details."
        };
    }

    /// <summary>
    /// Gives the localized label for each key BuildDetails shows, plus Date and Time for AddDate.
    /// Matching is case-sensitive, but the key passed in always comes from this class's own
    /// literals, not from the parsed text. So a logged key written as studentid still gets the
    /// Student label. An unknown key is returned as its own label.
    /// </summary>
    private static string FriendlyDetailLabel(string key)
    {
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => key switch
            {
                "StudentId" => "رقم الطالب",
                "ClassId" => "رقم الحلقة",
                "RecordId" => "رقم السجل",
                "SessionId" => "رقم الحصة",
                "PaymentId" => "رقم الدفعة",
                "Year" => "السنة الدراسية",
                "TargetUser" => "المستخدم",
                "TargetRole" => "الدور",
                "TeacherId" => "رقم المعلم",
                "LinkedTeacherId" => "المعلم المرتبط",
                "Kind" => "النوع",
                "Language" => "اللغة",
                "QiraAh" => "القراءة",
                "Folder" => "المجلد",
                "Path" => "المسار",
                "LogoPath" => "ملف الشعار",
                "OutputPath" => "ملف الإخراج",
                "File" => "الملف",
                "SafetyBackup" => "نسخة الأمان",
                "BackupId" => "معرّف النسخة",
                "Version" => "الإصدار",
                "Channel" => "قناة التحديث",
                "Mandatory" => "إلزامي",
                "Records" => "السجلات",
                "Message" => "الرسالة",
                "SchoolName" => "اسم المدرسة",
                "Principal" => "المدير",
                "Date" => "التاريخ",
                "Time" => "الوقت",
                "From" => "من",
                "To" => "إلى",
                "Changed" => "عدد التغييرات",
                _ => key
            },
            AppLanguage.French => key switch
            {
                "StudentId" => "Élève",
                "ClassId" => "Classe",
                "RecordId" => "Suivi",
                "SessionId" => "Séance",
                "PaymentId" => "Paiement",
                "Year" => "Année scolaire",
                "TargetUser" => "Utilisateur",
                "TargetRole" => "Rôle",
                "TeacherId" => "Enseignant",
                "LinkedTeacherId" => "Enseignant lié",
                "Kind" => "Type",
                "Language" => "Langue",
                "QiraAh" => "Qira'a",
                "Folder" => "Dossier",
                "Path" => "Chemin",
                "LogoPath" => "Fichier du logo",
                "OutputPath" => "Fichier",
                "File" => "Fichier",
                "SafetyBackup" => "Sauvegarde de sécurité",
                "BackupId" => "Identifiant de sauvegarde",
                "Version" => "Version",
                "Channel" => "Canal de mise à jour",
                "Mandatory" => "Obligatoire",
                "Records" => "Lignes",
                "Message" => "Message",
                "SchoolName" => "École",
                "Principal" => "Directeur",
                "Date" => "Date",
                "Time" => "Heure",
                "From" => "Du",
                "To" => "Au",
                "Changed" => "Modifications",
                _ => key
            },
            _ => key switch
            {
                "StudentId" => "Student",
                "ClassId" => "Class",
                "RecordId" => "Record",
                "SessionId" => "Session",
                "PaymentId" => "Payment",
                "Year" => "Academic year",
                "TargetUser" => "User",
                "TargetRole" => "Role",
                "TeacherId" => "Teacher",
                "LinkedTeacherId" => "Linked teacher",
                "Kind" => "Type",
                "Language" => "Language",
                "QiraAh" => "Qira'a",
                "Folder" => "Folder",
                "Path" => "Path",
                "LogoPath" => "Logo file",
                "OutputPath" => "Output",
                "File" => "File",
                "SafetyBackup" => "Safety backup",
                "BackupId" => "Backup ID",
                "Version" => "Version",
                "Channel" => "Update channel",
                "Mandatory" => "Mandatory",
                "Records" => "Records",
                "Message" => "Message",
                "SchoolName" => "School",
                "Principal" => "Principal",
                "Date" => "Date",
                "Time" => "Time",
                "From" => "From",
                "To" => "To",
                "Changed" => "Changes",
                _ => key
            }
        };
    }

    /// <summary>
    /// Formats the Date value as a date, and adds a separate Time part when the text itself carries
    /// a 'T' or ':'. DateTimeOffset.TryParse is tried first, so an offset in the text is kept and
    /// the shown clock time is the one written, not converted. Parsing without a format provider
    /// follows the current culture's rules.
    /// </summary>
    private static void AddDate(List<string> parts, Dictionary<string, string> values)
    {
        if (!values.TryGetValue("Date", out var value))
        {
            return;
        }

        var cleanValue = value.Trim().Trim('"');
        if (DateTimeOffset.TryParse(cleanValue, out var dateTime))
        {
            parts.Add($"{FriendlyDetailLabel("Date")}: {dateTime:yyyy-MM-dd}");
            // The time appears only if the source text had one, so a bare date does not show a
            // meaningless 00:00:00.
            if (cleanValue.Contains('T') || cleanValue.Contains(':'))
            {
                parts.Add($"{FriendlyDetailLabel("Time")}: {dateTime:HH:mm:ss}");
            }

            return;
        }

        // Reached only when the offset parser rejects the text, and the same rule for showing the
        // time applies.
        if (DateTime.TryParse(cleanValue, out var localDateTime))
        {
            parts.Add($"{FriendlyDetailLabel("Date")}: {localDateTime:yyyy-MM-dd}");
            if (cleanValue.Contains('T') || cleanValue.Contains(':'))
            {
                parts.Add($"{FriendlyDetailLabel("Time")}: {localDateTime:HH:mm:ss}");
            }

            return;
        }

        // Text that neither parser accepts, such as a free-form phrase, is shown after trimming
        // and quote stripping.
        parts.Add(FriendlyDetailLabel("Date") + ": " + cleanValue);
    }

    /// <summary>
    /// Formats From and To as dates only, never adding a time part. Unlike AddDate, it parses with
    /// DateTime alone, so an offset in the text is converted to local time before the date is
    /// taken. Near midnight, that conversion can shift the shown day.
    /// </summary>
    private static void AddDateKey(List<string> parts, Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value))
        {
            return;
        }

        var cleanValue = value.Trim().Trim('"');
        if (DateTime.TryParse(cleanValue, out var dateTime))
        {
            parts.Add($"{FriendlyDetailLabel(key)}: {dateTime:yyyy-MM-dd}");
            return;
        }

        // Unparsable From or To text is shown as cleaned rather than dropped.
        parts.Add(FriendlyDetailLabel(key) + ": " + cleanValue);
    }

    private static string DetailLabel(string key)
    {
        return LocalizationManager.Current switch
        {
            AppLanguage.Arabic => key switch
            {
                "StudentId" => "رقم الطالب",
                "ClassId" => "رقم الحلقة",
                "RecordId" => "رقم السجل",
                "SessionId" => "رقم الحصة",
                "PaymentId" => "رقم الدفعة",
                "Kind" => "النوع",
                "Date" => "التاريخ",
                "Time" => "الوقت",
                "Changed" => "عدد التغييرات",
                _ => key
            },
            AppLanguage.French => key switch
            {
                "StudentId" => "Élève",
                "ClassId" => "Classe",
                "RecordId" => "Suivi",
                "SessionId" => "Séance",
                "PaymentId" => "Paiement",
                "Kind" => "Type",
                "Date" => "Date",
                "Time" => "Heure",
                "Changed" => "Modifications",
                _ => key
            },
            _ => key switch
            {
                "StudentId" => "Student",
                "ClassId" => "Class",
                "RecordId" => "Record",
                "SessionId" => "Session",
                "PaymentId" => "Payment",
                "Kind" => "Type",
                "Date" => "Date",
                "Time" => "Time",
                "Changed" => "Changes",
                _ => key
            }
        };
    }
}
