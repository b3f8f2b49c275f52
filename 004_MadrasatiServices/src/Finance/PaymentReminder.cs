using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

/// <summary>
/// A generated receivable displayed as current-date reminder context. The monetary state is
/// supplied by the charge/allocation ledger, never inferred from isolated payment rows.
/// </summary>
public record PaymentReminder(
    Student Student,
    DateTime DueDate,
    DateTime? PreviousPaidDate,
    decimal? PreviousAmount,
    CurrencyCode PreviousAmountCurrency,
    int DaysUntilDue,
    bool IsFullyAllocated)
{
    /// <summary>
    /// A charge due today counts as overdue, as does any negative day count.
    /// </summary>
    public bool IsOverdue => DaysUntilDue <= 0;
    public bool IsFirstCollection => !IsFullyAllocated;

    /// <summary>
    /// Settled takes precedence over the day count.
    /// </summary>
    public string DaysLabel => IsFullyAllocated
        ? "Settled"
        : DaysUntilDue < 0
            ? $"{Math.Abs(DaysUntilDue)} days late"
            : DaysUntilDue == 0
                ? "Due today"
                : $"{DaysUntilDue} days left";

    public string PreviousPaidLabel => PreviousPaidDate is { } d ? d.ToString("dd MMM yyyy") : "—";

    public string PreviousAmountLabel => PreviousAmount is { } amt
        ? CurrencyDisplay.FormatAmount(amt, PreviousAmountCurrency)
        : "—";
}
