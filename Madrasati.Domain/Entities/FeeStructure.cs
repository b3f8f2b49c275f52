using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// A fee plan of a class: an amount billed once, monthly or yearly between two dates.
/// </summary>
public class FeeStructure : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public int? SchoolClassId { get; set; }
    public SchoolClass? SchoolClass { get; set; }
    public decimal Amount { get; set; }
    public CurrencyCode Currency { get; set; }
    public BillingFrequency Frequency { get; set; }
    public PaymentPurpose Purpose { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public string AcademicYear { get; set; } = string.Empty;
    public bool IsClassDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;
}
