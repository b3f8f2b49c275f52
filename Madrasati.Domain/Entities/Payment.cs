using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// Money received from a student; Allocations spread it over the student's charges.
/// </summary>
public class Payment : BaseEntity
{
    public int StudentId { get; set; }
    public Student? Student { get; set; }
    /// <summary>
    /// Null for a payment recorded without a fee plan. Its Purpose is then Other.
    /// </summary>
    public int? FeeStructureId { get; set; }
    public FeeStructure? FeeStructure { get; set; }
    public decimal Amount { get; set; }
    public CurrencyCode Currency { get; set; }
    public PaymentMethod Method { get; set; }
    public PaymentPurpose Purpose { get; set; }
    /// <summary>
    /// Nullable, unlike Reference and Notes, which default to empty text.
    /// </summary>
    public string? CustomPurpose { get; set; }
    public DateTime PaidAt { get; set; }
    /// <summary>
    /// Nullable: a payment need not name a subscription month or year.
    /// </summary>
    public int? SubscriptionMonth { get; set; }
    public int? SubscriptionYear { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public ICollection<PaymentAllocation> Allocations { get; set; } = new List<PaymentAllocation>();
}
