using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// The school's settings row. A new instance is the fallback when the database has none.
/// </summary>
public class AppSettings : BaseEntity
{
    public string SchoolName { get; set; } = string.Empty;
    public string SchoolNameAr { get; set; } = string.Empty;
    public string? LogoPath { get; set; }
    /// <summary>
    /// These defaults match the fallbacks used when a new academic year is created from a source
    /// with no settings row.
    /// </summary>
    public AppLanguage Language { get; set; } = AppLanguage.Arabic;
    public QiraAh DefaultQiraAh { get; set; } = QiraAh.WarshAh;
    /// <summary>
    /// False on a new instance. A new year whose source has no settings row gets true instead.
    /// </summary>
    public bool SetupCompleted { get; set; }
    public string BackupFolder { get; set; } = string.Empty;
    public string SchoolAddress { get; set; } = string.Empty;
    public string SchoolPhone { get; set; } = string.Empty;
    public string SchoolEmail { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    /// <summary>
    /// Set to the new label when a year's database is created.
    /// </summary>
    public string AcademicYearLabel { get; set; } = string.Empty;
    public string DefaultCity { get; set; } = string.Empty;
    public string DefaultCountry { get; set; } = string.Empty;
}
