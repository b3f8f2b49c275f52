using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

/// <summary>
/// Immutable per-currency amount row used by the monthly income calculation.
/// </summary>
public sealed record MonthlyIncomeAmount(CurrencyCode Currency, decimal Amount);

/// <summary>
/// Immutable monthly income summary. All monetary collections are grouped by currency.
/// </summary>
public sealed record MonthlyIncomeSummary(
    DateTime MonthStart,
    int ActiveStudents,
    int PaidStudents,
    IReadOnlyList<MonthlyIncomeAmount> ExpectedAmounts,
    IReadOnlyList<MonthlyIncomeAmount> PaidAmounts,
    IReadOnlyList<MonthlyIncomeAmount> RemainingAmounts,
    double CollectionRate);
