using Microsoft.EntityFrameworkCore;
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;

namespace Madrasati.Services.Finance;

/// <summary>
/// Last-payment date and amount are nullable, and HasPaymentHistory is carried as its own flag.
/// </summary>
public sealed record PaymentReminder(
    Student Student,
    DateTime DueDate,
    DateTime? LastPaymentDate,
    decimal? LastPaymentAmount,
    CurrencyCode Currency,
    int DaysUntilDue,
    bool HasPaymentHistory);
