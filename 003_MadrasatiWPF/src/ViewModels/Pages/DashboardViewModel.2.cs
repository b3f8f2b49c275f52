using MaterialDesignThemes.Wpf;
using Madrasati.Services.Finance;
using Madrasati.WPF.Helpers;
using Brush = System.Windows.Media.Brush;

namespace Madrasati.WPF.ViewModels.Pages;

public sealed record DashboardInsightCard(
    string Title,
    string DetailText,
    string ValueText,
    PackIconKind IconKind,
    Brush AccentBrush);

public sealed record DashboardTodayMapItem(
    string Title,
    string DetailText,
    string StepText,
    PackIconKind IconKind,
    Brush AccentBrush,
    int PageIndex);

/// <summary>
/// The accent is carried as a brush key string rather than a Brush, unlike the other dashboard
/// records.
/// </summary>
public sealed record DashboardPaymentReminderItem(
    string StudentName,
    string DueText,
    string DetailText,
    string StatusText,
    string AccentBrushKey)
{
    public static DashboardPaymentReminderItem From(PaymentReminder reminder)
    {
        var dueText = reminder.HasPaymentHistory
            ? reminder.DueDate.ToString("yyyy-MM-dd")
            : string.Format(LocalizationManager.Get("Dashboard_FirstPaymentDueFormat"), reminder.DueDate.ToString("yyyy-MM-dd"));
        var detailText = reminder.LastPaymentDate.HasValue
            ? string.Format(LocalizationManager.Get("Dashboard_LastPaymentFormat"), reminder.LastPaymentDate.Value.ToString("yyyy-MM-dd"))
            : LocalizationManager.Get("Finance_NoPaymentYet");

        var (status, brushKey) = Status(reminder);
        return new DashboardPaymentReminderItem(reminder.Student.FullName, dueText, detailText, status, brushKey);
    }

    private static (string Text, string BrushKey) Status(PaymentReminder reminder)
    {
        // Checked before the day count, so a student with no payment history always gets the
        // first-payment warning, even when the due date has already passed.
        if (!reminder.HasPaymentHistory)
        {
            return (string.Format(LocalizationManager.Get("Finance_ReminderFirstPayment"), reminder.DueDate.ToString("yyyy-MM-dd")), "WarningBrush");
        }

        if (reminder.DaysUntilDue < 0)
        {
            // DaysUntilDue is negative here. Math.Abs turns -3 into 3, so the text reads as days
            // overdue.
            return (string.Format(LocalizationManager.Get("Finance_ReminderOverdue"), Math.Abs(reminder.DaysUntilDue)), "ErrorBrush");
        }

        if (reminder.DaysUntilDue == 0)
        {
            return (LocalizationManager.Get("Finance_ReminderToday"), "WarningBrush");
        }

        // Only positive day counts reach this line.
        return (string.Format(LocalizationManager.Get("Finance_ReminderUpcoming"), reminder.DaysUntilDue), "SuccessBrush");
    }
}
