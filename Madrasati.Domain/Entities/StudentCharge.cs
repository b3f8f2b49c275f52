/*
 * Records what a student owes for one period: the amount and currency, a purpose, a due date, the
 * academic year and period key, and optional links to a class and a fee plan. Payment allocations
 * against it are held in Allocations, and IsVoided flags a voided charge.
 */
using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// One amount a student owes for one period of a fee plan.
/// </summary>
public class StudentCharge : BaseEntity
{
    public int StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int? SchoolClassId { get; set; }
    public SchoolClass? SchoolClass { get; set; }
    public int? FeeStructureId { get; set; }
    public FeeStructure? FeeStructure { get; set; }
    public string AcademicYear { get; set; } = string.Empty;
    public string PeriodKey { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public CurrencyCode Currency { get; set; }
    public PaymentPurpose Purpose { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsVoided { get; set; }
    public ICollection<PaymentAllocation> Allocations { get; set; } = new List<PaymentAllocation>();
}
