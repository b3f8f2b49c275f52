/*
 * Holds one month's payment records, sorted newest first at construction, and exposes their count
 * and a per-currency total for display.
 */
using System.Collections.ObjectModel;
using Madrasati.Services.Finance;

namespace Madrasati.WPF.ViewModels.Pages;

public sealed class PaymentRecordGroup
{
    public PaymentRecordGroup(string monthText, IEnumerable<PaymentRecord> records)
    {
        MonthText = monthText;
        foreach (var record in records.OrderByDescending(r => r.Payment.PaidAt))
            Records.Add(record);
    }

    public string MonthText { get; }
    public ObservableCollection<PaymentRecord> Records { get; } = new();
    public int Count => Records.Count;
    public string TotalText
    {
        get
        {
            // Amounts are summed separately per currency, so 100 USD plus 50 EUR reads "100.00 USD
            // / 50.00 EUR"; no records give an empty string.
            var parts = Records
                .GroupBy(r => r.Payment.Currency)
                .Select(g => $"{g.Sum(r => r.Payment.Amount):N2} {g.Key}");
            return string.Join(" / ", parts);
        }
    }
}
