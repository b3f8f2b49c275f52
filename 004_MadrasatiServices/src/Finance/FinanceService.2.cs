using Microsoft.EntityFrameworkCore;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

#pragma warning disable SA1649

/// <summary>
/// Positional record, so instances compare by value, and every amount in it is in the single
/// Currency given.
/// </summary>
public sealed record StudentFinanceSummary(
    Student Student,
    decimal ExpectedAmount,
    decimal PaidAmount,
    decimal Balance,
    decimal CreditAmount,
    string FeeLevel,
    CurrencyCode Currency);

/// <summary>
/// Bundles the Payment entity with its text fields, each held as a string.
/// </summary>
public sealed record PaymentRecord(
    Payment Payment,
    string StudentName,
    string PurposeText,
    string MethodText,
    string PaidAtText);

public sealed record StudentPaymentPlanBalance(
    int FeeStructureId,
    string PlanName,
    string ClassName,
    BillingFrequency Frequency,
    PaymentPurpose Purpose,
    CurrencyCode Currency,
    decimal StandardAmount,
    decimal OutstandingAmount,
    decimal CreditAmount,
    bool IsActive,
    bool IsClassDefault);
#pragma warning restore SA1649
