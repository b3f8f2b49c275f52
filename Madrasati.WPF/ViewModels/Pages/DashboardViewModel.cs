using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Madrasati.Services.Finance;
using Madrasati.Services.Backup;
using Madrasati.Services.Security;
using Madrasati.Services.Stats;
using Madrasati.Domain.Enums;
using Madrasati.WPF.Helpers;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by all instances and kept across refreshes, so each call to RefreshIslamicReminder
    /// draws a fresh index into the two arrays below.
    /// </summary>
    private static readonly Random QuoteRandom = new();
    /// <summary>
    /// Reminder lines picked at random, only for roles that cannot see finance data. Each entry
    /// goes through DecodeLegacyUtf8 before display, which returns it unchanged when it holds none
    /// of the marker characters that method checks for.
    /// </summary>
    private static readonly string[] IslamicReminders =
    [
        "خيركم من تعلم القرآن وعلمه",
        "إنما الأعمال بالنيات",
        "من سلك طريقا يلتمس فيه علما سهل الله له به طريقا إلى الجنة",
        "اقرؤوا القرآن فإنه يأتي يوم القيامة شفيعا لأصحابه",
        "طلب العلم عبادة، وتعليمه صدقة جارية",
        "القرآن يرفع صاحبه بالعلم والعمل",
        "رب زدني علما",
        "اللهم انفعنا بما علمتنا وعلمنا ما ينفعنا"
    ];
    /// <summary>
    /// Drawn independently of the reminder text, so any subtitle can be paired with any reminder.
    /// </summary>
    private static readonly string[] ReminderSubtitles =
    [
        "مساحة تربوية هادئة للمعلم: تظهر هنا إحصاءاتك وحلقاتك دون معلومات مالية.",
        "كل متابعة صادقة لطالب اليوم قد تكون أثرا باقيا لسنوات.",
        "اجعل الحفظ مقرونا بالمراجعة والرفق وحسن التوجيه.",
        "النتائج الكبيرة تبدأ من حضور منتظم وتسميع متقن وملاحظة رحيمة.",
        "هذه الصفحة تعرض ما يخص دورك فقط، مع حفظ خصوصية باقي المدرسة."
    ];

    /// <summary>
    /// Supplies the DashboardStats snapshot that RefreshAsync fetches first and later hands to
    /// RebuildDashboardVisuals.
    /// </summary>
    private readonly IStatsService _stats;
    /// <summary>
    /// Queried only when CanViewExpectedPayments is true. It provides both the payment reminders
    /// and the monthly income summary.
    /// </summary>
    private readonly IFinanceService _finance;
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Read only by RefreshAdminHealthAsync, and only when the current user is an admin.
    /// </summary>
    private readonly IBackupService _backupService;
    /// <summary>
    /// Holds the full reminder list for the current refresh, while ExpectedPayments shows at most
    /// four of these at a time, chosen by _expectedPaymentPage. RebuildInsightPanels also draws
    /// overdue, due-today and never-paid entries from this list to fill the work queue, so the list
    /// must be filled before the visuals are rebuilt.
    /// </summary>
    private readonly List<DashboardPaymentReminderItem> _allExpectedPayments = new();
    /// <summary>
    /// Set only inside the finance branch of RefreshAsync. For roles without finance access it
    /// therefore stays null, and every finance figure in RebuildDashboardVisuals falls back to its
    /// empty or hidden text.
    /// </summary>
    private MonthlyIncomeSummary? _monthlyIncomeSummary;
    /// <summary>
    /// Zero-based page of four reminders. RefreshAsync resets it to 0 on every refresh, and
    /// RotateExpectedPayments advances it.
    /// </summary>
    private int _expectedPaymentPage;

    [ObservableProperty]
    private bool _canViewExpectedPayments;

    [ObservableProperty]
    private bool _canViewAdminHealth;

    [ObservableProperty]
    private string _islamicReminderText = string.Empty;

    [ObservableProperty]
    private string _islamicReminderSubtitle = string.Empty;

    [ObservableProperty]
    private int _totalStudents;

    [ObservableProperty]
    private int _totalTeachers;

    [ObservableProperty]
    private int _todayAttendance;

    [ObservableProperty]
    private int _activeClasses;

    [ObservableProperty]
    private int _urgentPaymentCount;

    [ObservableProperty]
    private int _upcomingPaymentCount;

    [ObservableProperty]
    private string _backupStatusTitle = string.Empty;

    [ObservableProperty]
    private string _backupStatusDetail = string.Empty;

    [ObservableProperty]
    private string _backupStatusHint = string.Empty;

    /// <summary>
    /// A hex color string that the view binds as-is. RefreshAdminHealthAsync replaces it with one
    /// of four values, depending on the role and on the age of the newest backup.
    /// </summary>
    [ObservableProperty]
    private string _backupHealthBrush = "#16A34A";

    [ObservableProperty]
    private string _statisticsTitle = string.Empty;

    [ObservableProperty]
    private string _statisticsSubtitle = string.Empty;

    [ObservableProperty]
    private string _schemesTitle = string.Empty;

    [ObservableProperty]
    private string _schemesSubtitle = string.Empty;

    [ObservableProperty]
    private string _attendanceTrendTitle = string.Empty;

    [ObservableProperty]
    private string _hifzTrendTitle = string.Empty;

    [ObservableProperty]
    private string _attendanceMixTitle = string.Empty;

    [ObservableProperty]
    private string _studentTypeTitle = string.Empty;

    [ObservableProperty]
    private string _topClassesTitle = string.Empty;

    [ObservableProperty]
    private string _paymentsTitle = string.Empty;

    [ObservableProperty]
    private string _paymentsDetail = string.Empty;

    [ObservableProperty]
    private string _paymentsValueText = string.Empty;

    [ObservableProperty]
    private string _monthlyIncomeTitle = string.Empty;

    [ObservableProperty]
    private string _monthlyIncomeSubtitle = string.Empty;

    /// <summary>
    /// The rate text and the numeric rate below are always written together in
    /// RebuildDashboardVisuals, and both go back to zero when no summary is available.
    /// </summary>
    [ObservableProperty]
    private string _monthlyIncomeCollectionRateText = "0%";

    [ObservableProperty]
    private double _monthlyIncomeCollectionRate;

    [ObservableProperty]
    private string _operationsTitle = string.Empty;

    [ObservableProperty]
    private string _operationsSubtitle = string.Empty;

    [ObservableProperty]
    private string _actionCenterTitle = string.Empty;

    [ObservableProperty]
    private string _actionCenterSubtitle = string.Empty;

    [ObservableProperty]
    private string _workQueueTitle = string.Empty;

    [ObservableProperty]
    private string _workQueueSubtitle = string.Empty;

    [ObservableProperty]
    private string _attentionTitle = string.Empty;

    [ObservableProperty]
    private string _attentionSubtitle = string.Empty;

    [ObservableProperty]
    private string _recentActivityTitle = string.Empty;

    [ObservableProperty]
    private string _recentActivitySubtitle = string.Empty;

    [ObservableProperty]
    private string _todayMapTitle = string.Empty;

    [ObservableProperty]
    private string _todayMapSubtitle = string.Empty;

    [ObservableProperty]
    private string _todayMapActionText = string.Empty;

    /// <summary>
    /// Points within a 300-unit-wide drawing area, produced by BuildLinePoints from the weekly
    /// trend. An empty trend gives an empty collection, so no line is drawn.
    /// </summary>
    [ObservableProperty]
    private PointCollection _attendanceLinePoints = new();

    [ObservableProperty]
    private PointCollection _hifzLinePoints = new();

    public DashboardViewModel(IStatsService stats, IFinanceService finance, ICurrentUserContext currentUser, IBackupService backupService)
    {
        _stats = stats;
        _finance = finance;
        _currentUser = currentUser;
        _backupService = backupService;
        // Finance data is shown to admins and to the Receptionist role. Both flags are fixed here at
        // construction and are not re-read on refresh.
        CanViewExpectedPayments = _currentUser.IsAdmin || _currentUser.User?.Role == UserRole.Receptionist;
        CanViewAdminHealth = _currentUser.IsAdmin;
    }

    /// <summary>
    /// The visible page of at most four reminders, refilled from _allExpectedPayments by
    /// ShowExpectedPaymentPage.
    /// </summary>
    public ObservableCollection<DashboardPaymentReminderItem> ExpectedPayments { get; } = new();
    public ObservableCollection<DashboardStatBarItem> DashboardStatBars { get; } = new();
    public ObservableCollection<DashboardSchemeItem> DashboardSchemes { get; } = new();
    public ObservableCollection<DashboardKpiItem> DashboardKpis { get; } = new();
    public ObservableCollection<DashboardBarItem> AttendanceBars { get; } = new();
    public ObservableCollection<DashboardBarItem> HifzBars { get; } = new();
    public ObservableCollection<DashboardBarItem> AttendanceMixBars { get; } = new();
    public ObservableCollection<DashboardBarItem> GenderBars { get; } = new();
    public ObservableCollection<DashboardBarItem> TopClassBars { get; } = new();
    /// <summary>
    /// Health cards reuse the scheme record shape: a title, a value text, a description, a percent
    /// for the bar and an accent brush.
    /// </summary>
    public ObservableCollection<DashboardSchemeItem> HealthCards { get; } = new();
    public ObservableCollection<DashboardFinanceMetricItem> MonthlyFinanceMetrics { get; } = new();
    public ObservableCollection<DashboardActionItem> ActionItems { get; } = new();
    public ObservableCollection<DashboardInsightCard> WorkQueueItems { get; } = new();
    public ObservableCollection<DashboardInsightCard> AttentionItems { get; } = new();
    public ObservableCollection<DashboardInsightCard> RecentActivityItems { get; } = new();
    public ObservableCollection<DashboardTodayMapItem> TodayMapItems { get; } = new();

    /// <summary>
    /// Computed on every read. Neither the collection nor IsBusy raises a notification under this
    /// name, so RefreshAsync raises it itself in its finally block.
    /// </summary>
    public bool HasNoRecentActivity => RecentActivityItems.Count == 0 && !IsBusy;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var s = await _stats.GetDashboardAsync();
            RefreshIslamicReminder();
            TotalStudents = s.Students;
            TotalTeachers = s.Teachers;
            ActiveClasses = s.Classes;
            TodayAttendance = s.TodayAttendance;
            await RefreshAdminHealthAsync();
            // Counts and lists are reset before the role check. Without finance access they
            // therefore stay at zero and empty, and the rebuild sees no payment data.
            UrgentPaymentCount = 0;
            UpcomingPaymentCount = 0;
            ExpectedPayments.Clear();
            _allExpectedPayments.Clear();
            _expectedPaymentPage = 0;
            if (CanViewExpectedPayments)
            {
                var reminders = await _finance.GetPaymentRemindersAsync();
                var monthly = await _finance.GetMonthlyIncomeSummaryAsync();
                _monthlyIncomeSummary = monthly;
                // The two predicates are exact complements, so each reminder lands in exactly one
                // count. For example, DaysUntilDue 0 with history counts as urgent, 5 with history
                // counts as upcoming, and 5 without any payment history counts as urgent.
                UrgentPaymentCount = reminders.Count(r => r.DaysUntilDue <= 0 || !r.HasPaymentHistory);
                UpcomingPaymentCount = reminders.Count(r => r.DaysUntilDue > 0 && r.HasPaymentHistory);
                // Each reminder is converted once into display text and a brush key, keeping the
                // service's order. That order decides which reminders appear on each page of four.
                _allExpectedPayments.AddRange(reminders.Select(DashboardPaymentReminderItem.From));
                ShowExpectedPaymentPage();
            }

            RebuildDashboardVisuals(s);
        }
        finally
        {
            IsBusy = false;
            // HasNoRecentActivity is computed on read, so the page is told it may have changed.
            OnPropertyChanged(nameof(HasNoRecentActivity));
        }
    }

    [RelayCommand]
    private void RotateExpectedPayments()
    {
        if (!CanViewExpectedPayments)
        {
            return;
        }

        if (_allExpectedPayments.Count <= 4)
        {
            return;
        }

        _expectedPaymentPage = (_expectedPaymentPage + 1) % (int)Math.Ceiling(_allExpectedPayments.Count / 4d);
        ShowExpectedPaymentPage();
    }

    private void ShowExpectedPaymentPage()
    {
        ExpectedPayments.Clear();
        foreach (var item in _allExpectedPayments.Skip(_expectedPaymentPage * 4).Take(4))
        {
            ExpectedPayments.Add(item);
        }

        if (ExpectedPayments.Count == 0 && _allExpectedPayments.Count > 0)
        {
            _expectedPaymentPage = 0;
            foreach (var item in _allExpectedPayments.Take(4))
            {
                ExpectedPayments.Add(item);
            }
        }
    }

    private void RefreshIslamicReminder()
    {
        if (CanViewExpectedPayments)
        {
            return;
        }

        IslamicReminderText = DecodeLegacyUtf8(IslamicReminders[QuoteRandom.Next(IslamicReminders.Length)]);
        IslamicReminderSubtitle = DecodeLegacyUtf8(ReminderSubtitles[QuoteRandom.Next(ReminderSubtitles.Length)]);
    }

    private void RebuildDashboardVisuals(DashboardStats stats)
    {
        StatisticsTitle = Text("الإحصائيات", "Statistiques", "Statistics");
        StatisticsSubtitle = Text("قراءة سريعة لوضع السنة الحالية", "Vue rapide de l'année en cours", "Quick read of the current year");
        SchemesTitle = Text("المخططات", "Schémas", "Schemes");
        SchemesSubtitle = Text("مؤشرات مرئية للحضور والتعلم والتنظيم", "Indicateurs visuels de présence, apprentissage et organisation", "Visual indicators for attendance, learning, and operations");
        AttendanceTrendTitle = Text("الحضور خلال الأسبوع", "Présence par semaine", "Attendance by Week");
        HifzTrendTitle = Text("الحفظ خلال الأسبوع", "Hifz par semaine", "Hifz by Week");
        AttendanceMixTitle = Text("حالة حضور اليوم", "Statut de présence", "Attendance Mix");
        StudentTypeTitle = Text("الطلاب حسب النوع", "Élèves par type", "Students by Type");
        TopClassesTitle = Text("أكبر الحلقات", "Top classes", "Top Classes");
        PaymentsTitle = Text("الدفع هذا الشهر", "Paiements ce mois", "Payments This Month");
        MonthlyIncomeTitle = Text("ملخص دخل الشهر", "Résumé du revenu mensuel", "Monthly Income Summary");
        // When a summary exists, the subtitle is its month start written as a four-digit year and
        // a two-digit month.
        MonthlyIncomeSubtitle = _monthlyIncomeSummary is null ? Text("لا توجد بيانات مالية", "Aucune donnée financière", "No finance data") : _monthlyIncomeSummary.MonthStart.ToString("yyyy-MM");
        OperationsTitle = Text("قراءة تشغيلية", "Lecture opérationnelle", "Operational Read");
        OperationsSubtitle = Text("مؤشرات تساعدك تعرف أين تحتاج متابعة", "Indicateurs pour repérer les points à suivre", "Signals that show what needs attention");
        ActionCenterTitle = Text("مركز المتابعة", "Centre de suivi", "Action Center");
        ActionCenterSubtitle = Text("أهم الأشياء التي تستحق الانتباه اليوم", "Les points importants à surveiller aujourd'hui", "What deserves attention today");
        WorkQueueTitle = Text("عمل اليوم", "Travail du jour", "Today Work Queue");
        WorkQueueSubtitle = Text("مهام تشغيلية تحتاج متابعة قبل نهاية اليوم", "Tâches opérationnelles à traiter avant la fin de journée", "Operational items to handle before day end");
        AttentionTitle = Text("طلاب يحتاجون متابعة", "Élèves à suivre", "Students Needing Attention");
        AttentionSubtitle = Text("مشاكل جودة بيانات أو حضور أو دفع", "Qualité des données, présence ou paiement", "Data quality, attendance, or payment issues");
        RecentActivityTitle = Text("آخر النشاطات", "Activité récente", "Recent Activity");
        RecentActivitySubtitle = Text("أحدث ما تغير في قاعدة بيانات السنة الحالية", "Derniers changements dans l'année active", "Latest changes in the active-year database");
        TodayMapTitle = Text("خريطة اليوم", "Carte du jour", "Today Map");
        TodayMapSubtitle = Text("مسار بصري سريع لفتح أهم أعمال المدرسة اليومية.", "Parcours visuel pour ouvrir les tâches essentielles de la journée.", "A visual path for the school's daily work.");
        TodayMapActionText = Text("اضغط للفتح", "Cliquer pour ouvrir", "Tap to open");
        // FormatAmounts joins one amount per currency, so this text can hold several amounts.
        // Roles without finance access see "-", and the Payments KPI below reuses this same value.
        PaymentsValueText = CanViewExpectedPayments && _monthlyIncomeSummary is not null ? FormatAmounts(_monthlyIncomeSummary.PaidAmounts) : "-";
        PaymentsDetail = CanViewExpectedPayments
            ? _monthlyIncomeSummary is null
                ? Text("اللون البرتقالي يوضح عدد التنبيهات المستعجلة.", "L'orange montre les alertes urgentes.", "Orange shows urgent payment alerts.")
                : string.Format(Text("المتبقي: {0}", "Restant : {0}", "Remaining: {0}"), FormatAmounts(_monthlyIncomeSummary.RemainingAmounts))
            : Text("المعلومات المالية مخفية لهذا الدور.", "Les données financières sont masquées pour ce rôle.", "Financial data is hidden for this role.");

        // Every collection is emptied before it is refilled, so repeated refreshes never duplicate
        // items.
        ClearDashboardCollections();
        RebuildTodayMap();

        // Denominators are floored at 1, and Percent clamps the result to 0..100. For example, 18
        // present out of 24 active enrollments gives 75. With zero enrollments, 18 / 1 = 1800,
        // which clamps to 100.
        var attendancePercent = Percent(stats.TodayAttendance, Math.Max(1, stats.ActiveEnrollments));
        var markedPercent = Percent(stats.MarkedAttendanceToday, Math.Max(1, stats.ActiveEnrollments));
        var sessionsPercent = Percent(stats.HifzSessionsThisWeek, Math.Max(1, stats.Students));
        var avgClassSize = stats.Classes == 0 ? 0 : (double)stats.ActiveEnrollments / stats.Classes;
        // Treats an average of 20 students per class as full. Three classes with 24 enrollments
        // give an average of 8.0, shown as 40%, and any average above 20 clamps to 100.
        var averagePercent = ClampPercent((avgClassSize / 20d) * 100);
        var paymentTotal = UrgentPaymentCount + UpcomingPaymentCount;
        // The share of urgent reminders among all reminders: 3 urgent and 9 upcoming give 3 / 12 =
        // 25%.
        var paymentsPercent = CanViewExpectedPayments ? Percent(UrgentPaymentCount, Math.Max(1, paymentTotal)) : 0;
        // Both counts are floored at zero. With 30 enrollments and 22 marked, 8 remain unmarked.
        // With 22 marked and 19 present, 3 non-present records are counted.
        var missingAttendance = Math.Max(0, stats.ActiveEnrollments - stats.MarkedAttendanceToday);
        var absentRecords = Math.Max(0, stats.MarkedAttendanceToday - stats.TodayAttendance);

        ActionItems.Add(new DashboardActionItem(
            Text("تسجيل الحضور", "Saisie présence", "Attendance capture"),
            missingAttendance == 0
                ? Text("تم تحديد حالة كل التسجيلات النشطة اليوم.", "Toutes les inscriptions actives sont marquées aujourd'hui.", "All active enrollments are marked today.")
                : Text("طلاب ما زالوا بدون حالة حضور اليوم.", "Élèves encore sans statut de présence aujourd'hui.", "Students still need an attendance status today."),
            missingAttendance.ToString(),
            PackIconKind.CalendarCheckOutline,
            missingAttendance == 0 ? Brush("#0F766E") : Brush("#B45309")));
        ActionItems.Add(new DashboardActionItem(
            Text("متابعة الغياب", "Suivi absence", "Absence follow-up"),
            absentRecords == 0
                ? Text("لا توجد حالات غير حاضرة ضمن السجلات المحددة.", "Aucun cas non présent dans les présences saisies.", "No non-present cases in the marked records.")
                : Text("حالات غير حاضرة ضمن السجلات المحددة اليوم.", "Cas non présents dans les présences saisies aujourd'hui.", "Non-present cases in today's marked records."),
            absentRecords.ToString(),
            PackIconKind.AccountMultipleOutline,
            absentRecords == 0 ? Brush("#0F766E") : Brush("#DC2626")));
        // The payment alert is added only for finance roles, so ActionItems ends up with either
        // two or three entries.
        if (CanViewExpectedPayments)
        {
            ActionItems.Add(new DashboardActionItem(
                Text("تنبيهات الدفع", "Alertes paiement", "Payment alerts"),
                UrgentPaymentCount == 0
                    ? Text("لا توجد دفعات عاجلة حاليا.", "Aucun paiement urgent pour le moment.", "No urgent payments right now.")
                    : Text("دفعات عاجلة أو طلاب بدون تاريخ دفع.", "Paiements urgents ou élèves sans historique.", "Urgent payments or students with no payment history."),
                UrgentPaymentCount.ToString(),
                PackIconKind.CashMultiple,
                UrgentPaymentCount == 0 ? Brush("#0F766E") : Brush("#B45309")));
        }
        // Runs after the action items and before the KPI cards. It reads _allExpectedPayments,
        // which RefreshAsync filled before calling the rebuild.
        RebuildInsightPanels(stats);

        DashboardKpis.Add(new DashboardKpiItem(Text("الطلاب", "Élèves", "Students"), stats.Students.ToString(), Text("نشط", "actifs", "active"), PackIconKind.AccountMultipleOutline, Brush("#0F766E")));
        DashboardKpis.Add(new DashboardKpiItem(Text("المعلمون", "Enseignants", "Teachers"), stats.Teachers.ToString(), Text("نشط", "actifs", "active"), PackIconKind.AccountTieOutline, Brush("#0F766E")));
        DashboardKpis.Add(new DashboardKpiItem(Text("الحضور", "Présence", "Attendance"), $"{attendancePercent:0}%", Text("اليوم", "aujourd'hui", "today"), PackIconKind.CalendarCheckOutline, Brush("#2563EB")));
        DashboardKpis.Add(new DashboardKpiItem(Text("الحلقات", "Classes", "Classes"), stats.Classes.ToString(), Text("نشطة", "actives", "active"), PackIconKind.BookOpenPageVariant, Brush("#0F766E")));
        DashboardKpis.Add(new DashboardKpiItem(Text("الحفظ", "Hifz", "Hifz"), stats.HifzSessionsThisWeek.ToString(), Text("آخر 7 أيام", "7 derniers jours", "last 7 days"), PackIconKind.ChartLine, Brush("#0F766E")));
        DashboardKpis.Add(new DashboardKpiItem(Text("الدفع", "Paiements", "Payments"), PaymentsValueText, Text("هذا الشهر", "ce mois", "this month"), PackIconKind.CashMultiple, Brush("#B45309")));

        // Both conditions are checked because the summary stays null for non-finance roles. The
        // else branch keeps the rate bar at zero instead of leaving the value from an earlier
        // refresh.
        if (CanViewExpectedPayments && _monthlyIncomeSummary is not null)
        {
            MonthlyIncomeCollectionRate = _monthlyIncomeSummary.CollectionRate;
            MonthlyIncomeCollectionRateText = $"{_monthlyIncomeSummary.CollectionRate:0}%";
            MonthlyFinanceMetrics.Add(new DashboardFinanceMetricItem(Text("المحصل", "Collecté", "Collected"), FormatAmounts(_monthlyIncomeSummary.PaidAmounts), Brush("#0F766E")));
            MonthlyFinanceMetrics.Add(new DashboardFinanceMetricItem(Text("المتوقع", "Prévu", "Expected"), FormatAmounts(_monthlyIncomeSummary.ExpectedAmounts), Brush("#2563EB")));
            MonthlyFinanceMetrics.Add(new DashboardFinanceMetricItem(Text("المتبقي", "Restant", "Remaining"), FormatAmounts(_monthlyIncomeSummary.RemainingAmounts), Brush("#B45309")));
            MonthlyFinanceMetrics.Add(new DashboardFinanceMetricItem(Text("طلاب دفعوا", "Élèves payés", "Paid students"), $"{_monthlyIncomeSummary.PaidStudents}/{_monthlyIncomeSummary.ActiveStudents}", Brush("#0F766E")));
        }
        else
        {
            MonthlyIncomeCollectionRate = 0;
            MonthlyIncomeCollectionRateText = "0%";
        }

        AddTrendBars(AttendanceBars, stats.AttendanceTrend, Brush("#0F766E"));
        AddTrendBars(HifzBars, stats.HifzTrend, Brush("#2563EB"));
        AddBreakdownBars(AttendanceMixBars, stats.AttendanceBreakdown, Brush("#0F766E"), LocalizeAttendanceStatus);
        AddBreakdownBars(GenderBars, stats.StudentGenderBreakdown, Brush("#0F766E"), LocalizeGender);
        // Class labels from the stats are shown exactly as received, without translation.
        AddBreakdownBars(TopClassBars, stats.TopClasses, Brush("#0F766E"), label => label);
        AttendanceLinePoints = BuildLinePoints(stats.AttendanceTrend);
        HifzLinePoints = BuildLinePoints(stats.HifzTrend);

        DashboardStatBars.Add(new DashboardStatBarItem(Text("حضور اليوم", "Présences du jour", "Today attendance"), $"{stats.TodayAttendance}/{Math.Max(0, stats.ActiveEnrollments)}", attendancePercent, Brush("#2563EB")));
        DashboardStatBars.Add(new DashboardStatBarItem(Text("تم تسجيل الحضور", "Présence saisie", "Attendance marked"), $"{stats.MarkedAttendanceToday}/{Math.Max(0, stats.ActiveEnrollments)}", markedPercent, Brush("#0F766E")));
        DashboardStatBars.Add(new DashboardStatBarItem(Text("حصص الحفظ هذا الأسبوع", "Séances hifz cette semaine", "Hifz sessions this week"), stats.HifzSessionsThisWeek.ToString(), sessionsPercent, Brush("#2563EB")));
        DashboardStatBars.Add(new DashboardStatBarItem(Text("متوسط الطلاب في الحلقة", "Moyenne élèves/classe", "Average students per class"), avgClassSize.ToString("0.0"), averagePercent, Brush("#B45309")));

        HealthCards.Add(new DashboardSchemeItem(Text("جاهزية الحضور", "Saisie présence", "Attendance readiness"), $"{markedPercent:0}%", Text("نسبة سجلات الحضور التي تم تحديدها اليوم", "Part des présences saisies aujourd'hui", "Share of attendance records marked today"), markedPercent, Brush("#0F766E")));
        HealthCards.Add(new DashboardSchemeItem(Text("نشاط الحفظ", "Activité hifz", "Hifz activity"), stats.HifzSessionsThisWeek.ToString(), Text("حصص الحفظ المسجلة خلال آخر 7 أيام", "Séances enregistrées sur 7 jours", "Sessions recorded during the last 7 days"), sessionsPercent, Brush("#2563EB")));
        HealthCards.Add(new DashboardSchemeItem(Text("ضغط الحلقات", "Charge classes", "Class load"), avgClassSize.ToString("0.0"), Text("متوسط الطلاب في كل حلقة نشطة", "Moyenne d'élèves par classe active", "Average students per active class"), averagePercent, Brush("#B45309")));

        DashboardSchemes.Add(new DashboardSchemeItem(Text("الحضور", "Présence", "Attendance"), $"{attendancePercent:0}%", Text("نسبة الحاضرين من التسجيلات النشطة اليوم", "Présents parmi les inscriptions actives aujourd'hui", "Present students against active enrollments today"), attendancePercent, Brush("#2563EB")));
        DashboardSchemes.Add(new DashboardSchemeItem(Text("التعلم", "Apprentissage", "Learning"), stats.HifzSessionsThisWeek.ToString(), Text("حصص الحفظ المسجلة خلال آخر 7 أيام", "Séances hifz enregistrées sur 7 jours", "Hifz sessions recorded over the last 7 days"), sessionsPercent, Brush("#7C3AED")));
        // Compares the class count against the class count plus two. Six classes give 6 / 8 = 75%,
        // and zero classes give 0 / 1 = 0.
        DashboardSchemes.Add(new DashboardSchemeItem(Text("التنظيم", "Organisation", "Operations"), stats.Classes.ToString(), Text("الحلقات النشطة في هذه السنة", "Classes actives dans cette année", "Active classes in this year"), Percent(stats.Classes, Math.Max(1, stats.Classes + 2)), Brush("#0F766E")));
        if (CanViewExpectedPayments)
        {
            DashboardSchemes.Add(new DashboardSchemeItem(Text("الدفع", "Paiements", "Payments"), PaymentsValueText, Text("مدفوعات مسجلة هذا الشهر مع مؤشر المتأخرات", "Paiements enregistrés ce mois avec alerte retard", "Payments recorded this month with due-alert ratio"), paymentsPercent, Brush("#B45309")));
        }
    }

    private void ClearDashboardCollections()
    {
        DashboardKpis.Clear();
        AttendanceBars.Clear();
        HifzBars.Clear();
        AttendanceMixBars.Clear();
        GenderBars.Clear();
        TopClassBars.Clear();
        HealthCards.Clear();
        MonthlyFinanceMetrics.Clear();
        DashboardStatBars.Clear();
        DashboardSchemes.Clear();
        ActionItems.Clear();
        WorkQueueItems.Clear();
        AttentionItems.Clear();
        RecentActivityItems.Clear();
        TodayMapItems.Clear();
    }

    private void RebuildTodayMap()
    {
        AddTodayMapItem(
            Text("بداية اليوم", "Début de journée", "Start day"),
            Text("مراجعة اللوحة وتحديث البيانات", "Revoir le tableau et actualiser", "Review and refresh the dashboard"),
            "01",
            PackIconKind.WeatherSunny,
            Brush("#0F766E"),
            0);

        if (CanAccessClasses)
        {
            AddTodayMapItem(
                Text("الحلقات", "Classes", "Classes"),
                Text("فتح الحلقات وتنظيم الطلاب", "Ouvrir les classes et organiser les élèves", "Open classes and organize students"),
                "02",
                PackIconKind.BookAccountOutline,
                Brush("#2563EB"),
                4);
        }

        if (CanAccessAttendance)
        {
            AddTodayMapItem(
                Text("الحضور", "Présences", "Attendance"),
                Text("تسجيل حضور اليوم بسرعة", "Saisir les présences du jour", "Mark today's attendance"),
                "03",
                PackIconKind.CalendarCheckOutline,
                Brush("#0F766E"),
                5);
        }

        if (CanAccessMemorization)
        {
            AddTodayMapItem(
                Text("الحفظ", "Mémorisation", "Hifz"),
                Text("متابعة التسميع والمراجعة", "Suivre la récitation et la révision", "Track recitation and review"),
                "04",
                PackIconKind.BookOpenPageVariant,
                Brush("#7C3AED"),
                6);
        }

        if (CanViewExpectedPayments)
        {
            AddTodayMapItem(
                Text("المالية", "Finance", "Finance"),
                Text("تسجيل الدفعات ومراجعة التذكيرات", "Saisir les paiements et rappels", "Record payments and reminders"),
                "05",
                PackIconKind.CashRegister,
                Brush("#B45309"),
                9);
        }

        if (CanAccessCertificates)
        {
            AddTodayMapItem(
                Text("الشهادات", "Certificats", "Certificates"),
                Text("تجهيز شهادة عند اكتمال إنجاز", "Préparer un certificat de réussite", "Prepare certificates for achievements"),
                "06",
                PackIconKind.CertificateOutline,
                Brush("#0891B2"),
                8);
        }

        if (CanAccessSettings)
        {
            AddTodayMapItem(
                Text("النسخ", "Sauvegarde", "Backup"),
                Text("فتح الإعدادات لمراجعة النسخ الاحتياطي", "Vérifier la sauvegarde dans les paramètres", "Check backup from settings"),
                "07",
                PackIconKind.ContentSave,
                Brush("#0F766E"),
                13);
        }
    }

    private void AddTodayMapItem(string title, string detail, string stepText, PackIconKind iconKind, Brush accentBrush, int pageIndex)
    {
        TodayMapItems.Add(new DashboardTodayMapItem(title, detail, stepText, iconKind, accentBrush, pageIndex));
    }

    /// <summary>
    /// These role checks are evaluated on every read, unlike the two flags fixed in the
    /// constructor. A null user fails every check.
    /// </summary>
    public bool CanAccessClasses =>
        _currentUser.User?.Role is UserRole.Admin or UserRole.Teacher or UserRole.Receptionist;

    public bool CanAccessAttendance =>
        _currentUser.User?.Role is UserRole.Admin or UserRole.Teacher;

    public bool CanAccessMemorization =>
        _currentUser.User?.Role is UserRole.Admin or UserRole.Teacher;

    public bool CanAccessCertificates =>
        _currentUser.User?.Role is UserRole.Admin or UserRole.Teacher;

    public bool CanAccessSettings =>
        _currentUser.User?.Role is UserRole.Admin;

    private void RebuildInsightPanels(DashboardStats stats)
    {
        foreach (var item in stats.WorkQueue.Take(3).Select(CreateInsightCard))
        {
            WorkQueueItems.Add(item);
        }

        // Fills only the free slots, up to three cards in total. For example, with one stats item,
        // up to two reminders keyed ErrorBrush or WarningBrush (overdue, due today or never paid)
        // are added. Upcoming reminders keyed SuccessBrush are never used here.
        if (CanViewExpectedPayments && WorkQueueItems.Count < 3)
        {
            foreach (var item in _allExpectedPayments.Where(item => item.AccentBrushKey is "ErrorBrush" or "WarningBrush").Take(3 - WorkQueueItems.Count))
            {
                WorkQueueItems.Add(new DashboardInsightCard(
                    item.StudentName,
                    item.StatusText + " - " + item.DetailText,
                    item.DueText,
                    PackIconKind.CashMultiple,
                    PaymentBrush(item.AccentBrushKey)));
            }
        }

        foreach (var item in stats.AttentionItems.Take(3).Select(CreateInsightCard))
        {
            AttentionItems.Add(item);
        }

        foreach (var item in stats.RecentActivity.Take(3).Select(CreateInsightCard))
        {
            RecentActivityItems.Add(item);
        }

        EnsurePanelHasItems(WorkQueueItems,
            Text("لا توجد مهام عاجلة", "Aucune tâche urgente", "No urgent work"),
            Text("كل شيء جاهز لهذا اليوم.", "Tout est prêt pour aujourd'hui.", "Everything is ready for today."),
            PackIconKind.CheckDecagram);
        EnsurePanelHasItems(AttentionItems,
            Text("لا توجد مشاكل واضحة", "Aucun problème visible", "No obvious issues"),
            Text("لا يوجد طلاب ضمن قائمة المتابعة حاليا.", "Aucun élève dans la liste de suivi pour le moment.", "No students need follow-up right now."),
            PackIconKind.ShieldCheckOutline);
        EnsurePanelHasItems(RecentActivityItems,
            Text("لا يوجد نشاط حديث", "Aucune activité récente", "No recent activity"),
            Text("ستظهر هنا آخر العمليات بعد استعمال البرنامج.", "Les dernières opérations apparaîtront ici après utilisation.", "Recent operations will appear here after the app is used."),
            PackIconKind.ClipboardClockOutline);
    }

    private static void EnsurePanelHasItems(ObservableCollection<DashboardInsightCard> target, string title, string detail, PackIconKind iconKind)
    {
        if (target.Count > 0)
        {
            return;
        }

        target.Add(new DashboardInsightCard(title, detail, "OK", iconKind, Brush("#0F766E")));
    }

    private static DashboardInsightCard CreateInsightCard(DashboardInsightItem item)
    {
        return item.Kind switch
        {
            "MissingAttendance" => new DashboardInsightCard(item.Title,
                string.Format(Text("{0} طالب بدون حضور اليوم", "{0} élève(s) sans présence aujourd'hui", "{0} student(s) still unmarked today"), item.ValueText),
                item.ValueText, PackIconKind.CalendarCheckOutline, Brush("#B45309")),
            "UnassignedStudent" => new DashboardInsightCard(item.Title,
                Text("طالب غير مرتبط بأي حلقة نشطة", "Élève sans classe active", "Student is not assigned to an active class"),
                item.ValueText, PackIconKind.FlagOutline, Brush("#B45309")),
            "RepeatedAbsence" => new DashboardInsightCard(item.Title,
                string.Format(Text("{0} حالات غياب أو تأخر خلال آخر 30 يوم", "{0} absence(s) ou retard(s) sur 30 jours", "{0} absence or late case(s) in 30 days"), item.ValueText),
                item.ValueText, PackIconKind.AccountMultipleOutline, Brush("#DC2626")),
            "MissingParentPhone" => new DashboardInsightCard(item.Title,
                Text("رقم ولي الأمر غير مسجل", "Téléphone du parent manquant", "Parent phone is missing"),
                item.ValueText, PackIconKind.AccountMultipleOutline, Brush("#B45309")),
            "NoPaymentHistory" => new DashboardInsightCard(item.Title,
                string.Format(Text("لا يوجد أي دفع منذ التسجيل: {0}", "Aucun paiement depuis l'inscription : {0}", "No payment since enrollment: {0}"), item.Detail),
                item.ValueText, PackIconKind.CashMultiple, Brush("#B45309")),
            "RecentPayment" => new DashboardInsightCard(item.Title,
                string.Format(Text("دفع مسجل في {0}", "Paiement enregistré le {0}", "Payment recorded on {0}"), item.Detail),
                item.ValueText, PackIconKind.CashMultiple, Brush("#0F766E")),
            "RecentStudent" => new DashboardInsightCard(item.Title,
                string.Format(Text("طالب جديد - {0}", "Nouvel élève - {0}", "New student - {0}"), item.Detail),
                item.ValueText, PackIconKind.AccountMultipleOutline, Brush("#2563EB")),
            "RecentHifz" => new DashboardInsightCard(item.Title,
                LocalizedHifzDetail(item),
                item.ValueText, PackIconKind.BookOpenPageVariant, Brush("#2563EB")),
            "RecentAttendance" => new DashboardInsightCard(item.Title,
                string.Format(Text("حضور محفوظ بتاريخ {0}", "Présence enregistrée le {0}", "Attendance saved on {0}"), item.Detail),
                item.ValueText, PackIconKind.CalendarCheckOutline, Brush("#0F766E")),
            _ => new DashboardInsightCard(item.Title, item.Detail, item.ValueText, PackIconKind.FormatListBulleted, Brush("#0F766E"))
        };
    }

    private static string LocalizedHifzDetail(DashboardInsightItem item)
    {
        return item.SurahNumber is { } surah &&
               item.FromAyah is { } from &&
               item.ToAyah is { } to
            ? Madrasati.Domain.Quran.SurahNameCatalog.FormatRange(surah, from, to, LocalizationManager.Current, item.SurahName)
            : item.Detail;
    }

    private static void AddTrendBars(ObservableCollection<DashboardBarItem> target, IReadOnlyList<DashboardTrendPoint> points, Brush accent)
    {
        if (points.Count == 0)
        {
            target.Add(new DashboardBarItem(Text("لا توجد بيانات", "Aucune donnée", "No data"), "0", 0, accent));
            return;
        }

        var max = Math.Max(1, points.Max(point => point.Value));
        foreach (var point in points)
        {
            target.Add(new DashboardBarItem(LocalizeDayLabel(point.Label), point.Value.ToString(), ClampPercent(point.Value * 100d / max), accent));
        }
    }

    private static void AddBreakdownBars(ObservableCollection<DashboardBarItem> target, IReadOnlyList<DashboardBreakdownItem> items, Brush accent, Func<string, string> labelFactory)
    {
        if (items.Count == 0)
        {
            target.Add(new DashboardBarItem(Text("لا توجد بيانات", "Aucune donnée", "No data"), "0", 0, accent));
            return;
        }

        var max = Math.Max(1, items.Max(item => item.Value));
        foreach (var item in items)
        {
            target.Add(new DashboardBarItem(labelFactory(item.Label), item.Value.ToString(), ClampPercent(item.Value * 100d / max), accent));
        }
    }

    private static PointCollection BuildLinePoints(IReadOnlyList<DashboardTrendPoint> points)
    {
        var result = new PointCollection();
        if (points.Count == 0)
        {
            return result;
        }

        var max = Math.Max(1, points.Max(point => point.Value));
        var stepX = points.Count == 1 ? 300d : 300d / (points.Count - 1);

        for (var index = 0; index < points.Count; index++)
        {
            var x = index * stepX;
            var y = 96 - (points[index].Value / (double)max * 84d) - 6;
            result.Add(new Point(x, y));
        }

        return result;
    }

    /// <summary>
    /// Statuses outside the four known names are shown as received.
    /// </summary>
    private static string LocalizeAttendanceStatus(string status) => status switch
    {
        "Present" => Text("حاضر", "Présent", "Present"),
        "Absent" => Text("غائب", "Absent", "Absent"),
        "Late" => Text("متأخر", "Retard", "Late"),
        "Excused" => Text("معذور", "Excusé", "Excused"),
        _ => status
    };

    /// <summary>
    /// Gender values outside the two known names are shown as received.
    /// </summary>
    private static string LocalizeGender(string gender) => gender switch
    {
        "Male" => Text("ذكور", "Garçons", "Boys"),
        "Female" => Text("إناث", "Filles", "Girls"),
        _ => gender
    };

    private static string LocalizeDayLabel(string label)
    {
        var normalized = label.Trim().ToLowerInvariant();
        return normalized switch
        {
            "sat" or "saturday" => Text("السبت", "Sam", "Sat"),
            "sun" or "sunday" => Text("الأحد", "Dim", "Sun"),
            "mon" or "monday" => Text("الإثنين", "Lun", "Mon"),
            "tue" or "tuesday" => Text("الثلاثاء", "Mar", "Tue"),
            "wed" or "wednesday" => Text("الأربعاء", "Mer", "Wed"),
            "thu" or "thursday" => Text("الخميس", "Jeu", "Thu"),
            "fri" or "friday" => Text("الجمعة", "Ven", "Fri"),
            _ => label
        };
    }

    private async Task RefreshAdminHealthAsync()
    {
        if (!CanViewAdminHealth)
        {
            BackupStatusTitle = Text("حالة البيانات", "État des données", "Data status");
            BackupStatusDetail = Text("يعرض هذا القسم مؤشرات السنة الدراسية النشطة، أما النسخ الاحتياطي فيظهر للمسؤول فقط.", "Cette zone affiche les indicateurs de l'année active. Les sauvegardes sont réservées à l'administrateur.", "This area shows active-year signals. Backup details are visible to administrators only.");
            BackupStatusHint = Text("الحالة: نشط", "État : actif", "Status: active");
            BackupHealthBrush = "#0F766E";
            return;
        }

        var backups = await _backupService.GetBackupsAsync();
        var last = backups.OrderByDescending(b => b.CreatedAt).FirstOrDefault();
        var now = DateTime.Now;

        if (last is null)
        {
            BackupStatusTitle = Text("لا توجد نسخة احتياطية", "Aucune sauvegarde", "No backup yet");
            BackupStatusDetail = Text("أنشئ نسخة احتياطية لحماية بيانات المدرسة.", "Créez une sauvegarde pour protéger les données.", "Create a backup to protect school data.");
            BackupStatusHint = Text("الحالة: تحتاج متابعة", "État : attention requise", "Status: needs attention");
            BackupHealthBrush = "#DC2626";
            return;
        }

        // Age is counted in calendar days, not elapsed hours. A backup made late yesterday is 1
        // day old just minutes later and still counts as current; from 2 days on, it needs review.
        var age = (now.Date - last.CreatedAt.Date).Days;
        BackupStatusTitle = age <= 1 ? Text("النسخ الاحتياطي محدث", "Sauvegarde à jour", "Backup is current") : Text("النسخ الاحتياطي يحتاج مراجعة", "Sauvegarde à vérifier", "Backup needs review");
        BackupStatusDetail = string.Format(
            Text("آخر نسخة: {0} - الحجم: {1}", "Dernière sauvegarde : {0} - taille : {1}", "Last backup: {0} - size: {1}"),
            last.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
            FormatSize(last.SizeBytes));
        BackupStatusHint = age <= 1
            ? Text("الحالة: جيد", "État : bon", "Status: good")
            : string.Format(Text("مر {0} يوم منذ آخر نسخة", "{0} jour(s) depuis la dernière sauvegarde", "{0} day(s) since last backup"), age);
        BackupHealthBrush = age <= 1 ? "#16A34A" : "#EAB308";
    }

    /// <summary>
    /// Picks the string for the language that is active at call time. Any language other than
    /// Arabic or French gets the English text.
    /// </summary>
    private static string Text(string ar, string fr, string en) => DecodeLegacyUtf8(LocalizationManager.Current switch
    {
        AppLanguage.Arabic => ar,
        AppLanguage.French => fr,
        _ => en
    });

    private static string DecodeLegacyUtf8(string value)
    {
        if (!value.Contains('Ø') && !value.Contains('Ù') && !value.Contains('Ã') && !value.Contains('Â'))
        {
            return value;
        }

        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Latin1.GetBytes(value));
        }
        catch (ArgumentException)
        {
            return value;
        }
    }

    /// <summary>
    /// A total of zero or less returns 0 instead of dividing, and any other result is clamped to
    /// the range 0..100.
    /// </summary>
    private static double Percent(int value, int total) => total <= 0 ? 0 : ClampPercent(value * 100d / total);
    private static double ClampPercent(double value) => Math.Max(0, Math.Min(100, value));
    /// <summary>
    /// Parses the hex color on every call and returns a new brush each time. The null-forgiving
    /// operator assumes the string always parses.
    /// </summary>
    private static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// SuccessBrush and any unknown key share the default accent.
    /// </summary>
    private static Brush PaymentBrush(string key) => key switch
    {
        "ErrorBrush" => Brush("#DC2626"),
        "WarningBrush" => Brush("#B45309"),
        _ => Brush("#0F766E")
    };

    /// <summary>
    /// Values of 1,048,576 bytes or more are shown in MB and smaller values in KB, each with one
    /// decimal place. For example, 1536 bytes gives "1.5 KB" and 3,145,728 bytes gives "3.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1048576.0:0.0} MB";
        }

        return $"{bytes / 1024.0:0.0} KB";
    }

    /// <summary>
    /// Formats one entry per currency, joined with " / ". N0 uses the current culture's group
    /// separators and drops decimals. An empty list gives a zero amount in DZD.
    /// </summary>
    private static string FormatAmounts(IReadOnlyList<MonthlyIncomeAmount> amounts)
    {
        if (amounts.Count == 0)
        {
            return "0 DZD";
        }

        return string.Join(" / ", amounts.Select(item => $"{item.Amount:N0} {item.Currency}"));
    }
}

/// <summary>
/// A display-ready card shared by the work queue, attention and recent activity panels.
/// </summary>
public sealed record DashboardInsightCard(
    string Title,
    string DetailText,
    string ValueText,
    PackIconKind IconKind,
    Brush AccentBrush);

/// <summary>
/// PageIndex is set by RebuildTodayMap and carried unchanged for the view to use.
/// </summary>
public sealed record DashboardTodayMapItem(
    string Title,
    string DetailText,
    string StepText,
    PackIconKind IconKind,
    Brush AccentBrush,
    int PageIndex);

/// <summary>
/// AccentBrushKey holds a key name, not a brush. RebuildInsightPanels filters reminders on it, and
/// PaymentBrush turns it into a brush.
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
        if (!reminder.HasPaymentHistory)
        {
            return (string.Format(LocalizationManager.Get("Finance_ReminderFirstPayment"), reminder.DueDate.ToString("yyyy-MM-dd")), "WarningBrush");
        }

        if (reminder.DaysUntilDue < 0)
        {
            return (string.Format(LocalizationManager.Get("Finance_ReminderOverdue"), Math.Abs(reminder.DaysUntilDue)), "ErrorBrush");
        }

        if (reminder.DaysUntilDue == 0)
        {
            return (LocalizationManager.Get("Finance_ReminderToday"), "WarningBrush");
        }

        return (string.Format(LocalizationManager.Get("Finance_ReminderUpcoming"), reminder.DaysUntilDue), "SuccessBrush");
    }
}
