namespace Madrasati.Domain.Enums;

/// <summary>
/// Payments settle only charges of the same purpose. Other is also the purpose of a payment
/// recorded without a fee plan.
/// </summary>
public enum PaymentPurpose
{
    MonthlyTuition,
    AnnualTuition,
    Registration,
    ExamFee,
    Other
}
