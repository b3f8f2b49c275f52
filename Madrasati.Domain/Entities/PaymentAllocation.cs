namespace Madrasati.Domain.Entities;

/// <summary>
/// The part of a payment that settles one charge.
/// </summary>
public class PaymentAllocation : BaseEntity
{
    public int PaymentId { get; set; }
    public Payment Payment { get; set; } = null!;
    public int StudentChargeId { get; set; }
    public StudentCharge? StudentCharge { get; set; }
    public decimal Amount { get; set; }
}
