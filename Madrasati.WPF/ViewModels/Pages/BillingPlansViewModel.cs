/*
 * Backs a page with two parts: a fee-plan editor over the finance service's fee structures, and a
 * payment form with a payment history grouped by month. Fee plans load into FeePlans, filtered by
 * ShowInactiveFeePlans, and an unsaved draft plan with Id 0 can be kept first in that list across
 * reloads. Selecting a plan copies its fields into the editor properties, and while the draft is
 * selected, edits to those properties are written back into it; _syncingEditor stops that
 * write-back while the editor is being filled or cleared. Each fee-plan command sets IsBusy, calls
 * the service, reloads, and re-raises every command's CanExecute in its finally block. Choosing a
 * payment student loads that student's plan balances, and recording a payment reloads both the
 * history and those balances.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Classes;
using Madrasati.Services.Finance;
using Madrasati.Services.Security;
using Madrasati.Services.Students;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class BillingPlansViewModel : ViewModelBase
{
    private readonly IFinanceService _financeService;
    private readonly IClassService _classService;
    private readonly ICurrentUserContext _currentUser;
    private readonly IStudentService _studentService;
    private readonly IPaymentReceiptService _receiptService;

    /// <summary>
    /// Every fee plan from the last load, active and inactive. The counts read this list, while
    /// FeePlans holds only the shown subset plus the draft.
    /// </summary>
    private IReadOnlyList<FeeStructure> _allFeePlans = Array.Empty<FeeStructure>();
    /// <summary>
    /// The unsaved plan that NewFeePlan creates, with Id 0. It is found by reference, not by Id,
    /// and is put back at the top of FeePlans on each reload until it is saved.
    /// </summary>
    private FeeStructure? _draftFeePlan;
    /// <summary>
    /// The frequency chosen for the draft, kept apart from the entity because the entity's
    /// Frequency field cannot express that no choice was made yet. It stays null until the user
    /// picks one, so DraftFrequencyLabel shows a dash.
    /// </summary>
    private BillingFrequencyOption? _draftBillingFrequencyOption;
    /// <summary>
    /// True while the editor is being filled from a plan or cleared. It keeps the field handlers
    /// from writing into the draft and keeps selection changes from refilling the editor.
    /// </summary>
    private bool _syncingEditor;

    public BillingPlansViewModel(
        IFinanceService financeService,
        IClassService classService,
        ICurrentUserContext currentUser,
        IStudentService studentService,
        IPaymentReceiptService receiptService)
    {
        _financeService = financeService;
        _classService = classService;
        _currentUser = currentUser;
        _studentService = studentService;
        _receiptService = receiptService;
        // Currencies and frequencies list every value of their enums; frequencies are paired with
        // localized labels.
        Currencies = Enum.GetValues<CurrencyCode>().ToList();
        BillingFrequencies = Enum.GetValues<BillingFrequency>()
            .Select(value => new BillingFrequencyOption(value, BillingFrequencyLabel(value)))
            .ToList();
        PaymentMethods = Enum.GetValues<PaymentMethod>()
            .Select(value => new KeyValuePair<PaymentMethod, string>(value, PaymentReceiptService.MethodText(value, LocalizationManager.Current)))
            .ToList();
        // Starts at the first option. ResetEditor can later set it to null, and then saving stays
        // disabled until a frequency is picked.
        SelectedBillingFrequencyOption = BillingFrequencies.First();
        // Loading starts without awaiting. Failures are logged and shown inside LoadAsync and
        // LoadPaymentsAsync; the payments load after the plans, as both use the finance service.
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Both loads catch their own exceptions, so the payments still load when the fee plans fail.
    /// </summary>
    private async Task LoadAllAsync()
    {
        await LoadAsync();
        await LoadPaymentsAsync();
    }

    public ObservableCollection<FeeStructure> FeePlans { get; } = new();
    public ObservableCollection<SchoolClass> BillingClasses { get; } = new();
    public IReadOnlyList<CurrencyCode> Currencies { get; }
    public IReadOnlyList<BillingFrequencyOption> BillingFrequencies { get; }
    public ObservableCollection<PaymentRecordGroup> PaymentGroups { get; } = new();
    public ObservableCollection<Student> PaymentStudents { get; } = new();
    /// <summary>
    /// Balances of the current PaymentStudent's plans, refilled by LoadPaymentPlansAsync each time
    /// the student changes.
    /// </summary>
    public ObservableCollection<StudentPaymentPlanBalance> PaymentPlans { get; } = new();
    public IReadOnlyList<KeyValuePair<PaymentMethod, string>> PaymentMethods { get; }

    public bool CanManageFeePlans => _currentUser.IsAdmin;

    /// <summary>
    /// Gates SaveFeePlanCommand. Because it is computed, each handler of a field it reads calls
    /// NotifyCanExecuteChanged. The amount must be above zero, so the 0 set by a reset or a new
    /// draft blocks saving.
    /// </summary>
    public bool CanSaveFeePlan =>
        CanManageFeePlans
        && SelectedBillingClass is not null
        && SelectedBillingFrequencyOption is not null
        && !string.IsNullOrWhiteSpace(FeePlanName)
        && FeePlanAmount > 0
        && !IsBusy;

    /// <summary>
    /// Id &gt; 0 leaves out the draft, which has Id 0. Deactivate and activate are each offered for
    /// only one state of IsActive, while delete is offered in either state.
    /// </summary>
    public bool CanDeactivateFeePlan =>
        CanManageFeePlans
        && SelectedFeePlan is { Id: > 0 }
        && SelectedFeePlan.IsActive
        && !IsBusy;

    public bool CanActivateFeePlan =>
        CanManageFeePlans
        && SelectedFeePlan is { Id: > 0 }
        && !SelectedFeePlan.IsActive
        && !IsBusy;

    public bool CanDeleteFeePlan =>
        CanManageFeePlans
        && SelectedFeePlan?.Id > 0
        && !IsBusy;

    /// <summary>
    /// Counts the draft as well, so adding a draft to an empty list hides the empty state.
    /// </summary>
    public bool HasNoFeePlans => FeePlans.Count == 0;

    public bool HasPersistedFeePlan => SelectedFeePlan?.Id > 0;

    public bool IsSelectedPlanActive => SelectedFeePlan is { Id: > 0, IsActive: true };

    public bool IsSelectedPlanInactive => SelectedFeePlan is { Id: > 0, IsActive: false };

    /// <summary>
    /// These counts read _allFeePlans, so the inactive filter and the draft do not change them.
    /// </summary>
    public int ActivePlanCount => _allFeePlans.Count(f => f.IsActive);

    public int InactivePlanCount => _allFeePlans.Count(f => !f.IsActive);

    /// <summary>
    /// Counts distinct classes among active plans. For example, active plans for classes 3, 3 and 5
    /// plus one with no class give 2.
    /// </summary>
    public int CoveredClassCount =>
        _allFeePlans
            .Where(f => f.IsActive && f.SchoolClassId is not null)
            .Select(f => f.SchoolClassId)
            .Distinct()
            .Count();

    /// <summary>
    /// Both the draft and an empty selection get the new-plan title.
    /// </summary>
    public string FeePlanEditorTitle =>
        SelectedFeePlan?.Id > 0
            ? LocalizationManager.Get("Finance_EditFeePlan")
            : LocalizationManager.Get("Finance_NewFeePlan");

    public string FeePlanPreviewName =>
        string.IsNullOrWhiteSpace(FeePlanName) ? LocalizationManager.Get("Finance_NewFeePlan") : FeePlanName.Trim();

    public string DraftName => FeePlanPreviewName;

    public string DraftClassName => SelectedBillingClass?.Name ?? "—";

    public string DraftFrequencyLabel => _draftBillingFrequencyOption?.Label ?? "—";

    /// <summary>
    /// Formats with the current culture; for example, 1500 shows as 1,500.00 followed by the
    /// currency name under an English culture.
    /// </summary>
    public string DraftAmountDisplay => $"{FeePlanAmount:N2} {FeePlanCurrency}";

    [ObservableProperty]
    private FeeStructure? _selectedFeePlan;

    [ObservableProperty]
    private string _feePlanName = string.Empty;

    [ObservableProperty]
    private SchoolClass? _selectedBillingClass;

    [ObservableProperty]
    private BillingFrequencyOption? _selectedBillingFrequencyOption;

    [ObservableProperty]
    private decimal _feePlanAmount;

    [ObservableProperty]
    private CurrencyCode _feePlanCurrency;

    [ObservableProperty]
    private DateTime _feePlanEffectiveFrom = DateTime.Today;

    [ObservableProperty]
    private DateTime? _feePlanEffectiveTo;

    [ObservableProperty]
    private string _feePlanNotes = string.Empty;

    [ObservableProperty]
    private bool _showInactiveFeePlans;

    [ObservableProperty] private Student? _paymentStudent;
    [ObservableProperty] private StudentPaymentPlanBalance? _selectedPaymentPlan;
    /// <summary>
    /// Set when the payment goes to the student's account without a plan, in PaymentCurrency.
    /// </summary>
    [ObservableProperty] private bool _isUnallocatedPayment;
    [ObservableProperty] private decimal _paymentAmount;
    [ObservableProperty] private CurrencyCode _paymentCurrency;
    [ObservableProperty] private PaymentMethod _selectedPaymentMethod;
    [ObservableProperty] private DateTime _paymentDate = DateTime.Today;
    [ObservableProperty] private string _paymentReference = string.Empty;
    [ObservableProperty] private string _paymentNotes = string.Empty;
    /// <summary>
    /// Set by the view. It receives the localized question and returns true to go on. When it is
    /// null, deactivate, activate and delete run without asking.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmDialogHost { get; set; }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Captured before the lists are refilled, because the selection is then restored from
            // the new objects.
            var selectedId = SelectedFeePlan?.Id;
            var selectedDraft = ReferenceEquals(SelectedFeePlan, _draftFeePlan);
            // Inactive classes are loaded too, so that a plan can still be matched to its class.
            var classes = await _classService.GetAllAsync(activeOnly: false);
            BillingClasses.Clear();
            foreach (var schoolClass in classes)
                BillingClasses.Add(schoolClass);

            _allFeePlans = await _financeService.GetFeeStructuresAsync(activeOnly: false);
            FeePlans.Clear();
            // The draft always goes first, ahead of the saved plans.
            if (_draftFeePlan is not null)
                FeePlans.Add(_draftFeePlan);

            foreach (var plan in _allFeePlans.Where(plan => ShowInactiveFeePlans || plan.IsActive))
                FeePlans.Add(plan);

            OnPropertyChanged(nameof(HasNoFeePlans));
            OnPropertyChanged(nameof(ActivePlanCount));
            OnPropertyChanged(nameof(InactivePlanCount));
            OnPropertyChanged(nameof(CoveredClassCount));

            // Setting null and then the draft forces OnSelectedFeePlanChanged to run, since
            // assigning the same reference raises no change. The editor then matches the class
            // against the freshly loaded BillingClasses.
            if (selectedDraft && _draftFeePlan is not null)
            {
                SelectedFeePlan = null;
                SelectedFeePlan = _draftFeePlan;
            }
            else
            {
                // If plan 7 was selected, plan 7 is found again among the new objects, or null if
                // the filter now hides it. Without a saved selection, the first saved plan is
                // chosen and the draft is skipped.
                SelectedFeePlan = selectedId > 0
                    ? FeePlans.FirstOrDefault(f => f.Id == selectedId)
                    : FeePlans.FirstOrDefault(f => f.Id > 0);
            }

            if (SelectedFeePlan is null)
                ResetEditor();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load fee plans");
            SetStatus(LocalizationManager.Get("Finance_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
            // Commands read IsBusy through their CanExecute properties, so each command is
            // re-queried once busy clears.
            SaveFeePlanCommand.NotifyCanExecuteChanged();
            DeactivateFeePlanCommand.NotifyCanExecuteChanged();
            ActivateFeePlanCommand.NotifyCanExecuteChanged();
            DeleteFeePlanCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnSelectedFeePlanChanged(FeeStructure? value)
    {
        // A null selection and changes made during a fill or reset leave the editor as it is. The
        // notifications below still run in every case.
        if (value is not null && !_syncingEditor)
        {
            _syncingEditor = true;
            try
            {
                // A class-default plan is shown under a localized label rather than its stored
                // name.
                FeePlanName = value.IsClassDefault ? LocalizationManager.Get("Finance_ClassDefaultFee") : value.Name;
                FeePlanAmount = value.Amount;
                FeePlanCurrency = value.Currency;
                // Matched by Id against the loaded classes. A plan with no class, or whose class
                // was not loaded, leaves the class empty.
                SelectedBillingClass = BillingClasses.FirstOrDefault(c => c.Id == value.SchoolClassId);
                // The draft uses its remembered option, which may be null and then disables
                // saving. A saved plan maps its Frequency and falls back to the first option if
                // there is no match.
                SelectedBillingFrequencyOption = value.Id == 0
                    ? _draftBillingFrequencyOption
                    : BillingFrequencies.FirstOrDefault(f => f.Value == value.Frequency) ?? BillingFrequencies.First();
                // An unset date is the default DateTime, and it is replaced with today.
                FeePlanEffectiveFrom = value.EffectiveFrom == default ? DateTime.Today : value.EffectiveFrom;
                FeePlanEffectiveTo = value.EffectiveTo;
                FeePlanNotes = value.Notes;
            }
            finally
            {
                _syncingEditor = false;
            }
        }

        OnPropertyChanged(nameof(FeePlanEditorTitle));
        OnPropertyChanged(nameof(CanDeactivateFeePlan));
        OnPropertyChanged(nameof(CanActivateFeePlan));
        OnPropertyChanged(nameof(CanDeleteFeePlan));
        OnPropertyChanged(nameof(HasPersistedFeePlan));
        OnPropertyChanged(nameof(IsSelectedPlanActive));
        OnPropertyChanged(nameof(IsSelectedPlanInactive));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
        DeactivateFeePlanCommand.NotifyCanExecuteChanged();
        ActivateFeePlanCommand.NotifyCanExecuteChanged();
        DeleteFeePlanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each editor field's handler writes the editor into the draft, then refreshes the preview
    /// text and the save state that read that field.
    /// </summary>
    partial void OnSelectedBillingClassChanged(SchoolClass? value)
    {
        SyncDraftFromEditor();
        OnPropertyChanged(nameof(DraftClassName));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedBillingFrequencyOptionChanged(BillingFrequencyOption? value)
    {
        SyncDraftFromEditor();
        OnPropertyChanged(nameof(DraftFrequencyLabel));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
    }

    partial void OnFeePlanNameChanged(string value)
    {
        SyncDraftFromEditor();
        OnPropertyChanged(nameof(FeePlanPreviewName));
        OnPropertyChanged(nameof(DraftName));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
    }

    partial void OnFeePlanAmountChanged(decimal value)
    {
        SyncDraftFromEditor();
        OnPropertyChanged(nameof(DraftAmountDisplay));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The currency does not affect CanSaveFeePlan, so the save command is not re-queried here.
    /// </summary>
    partial void OnFeePlanCurrencyChanged(CurrencyCode value)
    {
        SyncDraftFromEditor();
        OnPropertyChanged(nameof(DraftAmountDisplay));
    }

    partial void OnFeePlanEffectiveFromChanged(DateTime value) => SyncDraftFromEditor();

    partial void OnFeePlanEffectiveToChanged(DateTime? value) => SyncDraftFromEditor();

    partial void OnFeePlanNotesChanged(string value) => SyncDraftFromEditor();
    /// <summary>
    /// Reloads without awaiting; LoadAsync catches and reports its own failures.
    /// </summary>
    partial void OnShowInactiveFeePlansChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private void NewFeePlan()
    {
        // Only one draft exists at a time; asking again just selects the existing one.
        if (_draftFeePlan is not null)
        {
            SelectedFeePlan = _draftFeePlan;
            return;
        }

        // Clears the editor while no draft exists yet, so nothing is written back.
        ResetEditor();
        _draftBillingFrequencyOption = null;
        OnPropertyChanged(nameof(DraftFrequencyLabel));
        // Id 0 marks the plan as unsaved. It has no class and takes the default currency until the
        // user edits it.
        _draftFeePlan = new FeeStructure
        {
            Id = 0,
            CreatedAt = DateTime.UtcNow,
            Name = string.Empty,
            Amount = 0m,
            Currency = default,
            EffectiveFrom = DateTime.Today,
            IsActive = true,
            Notes = string.Empty
        };
        // Inserted at the top, where LoadAsync also puts the draft.
        FeePlans.Insert(0, _draftFeePlan);
        // Selecting the draft fills the editor from it, with an empty name, zero amount, no class
        // and no frequency option.
        SelectedFeePlan = _draftFeePlan;
        OnPropertyChanged(nameof(HasNoFeePlans));
        OnPropertyChanged(nameof(FeePlanEditorTitle));
        OnPropertyChanged(nameof(CanDeactivateFeePlan));
        OnPropertyChanged(nameof(CanActivateFeePlan));
        OnPropertyChanged(nameof(CanDeleteFeePlan));
        OnPropertyChanged(nameof(HasPersistedFeePlan));
        OnPropertyChanged(nameof(IsSelectedPlanActive));
        OnPropertyChanged(nameof(IsSelectedPlanInactive));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
        DeactivateFeePlanCommand.NotifyCanExecuteChanged();
        ActivateFeePlanCommand.NotifyCanExecuteChanged();
        DeleteFeePlanCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSaveFeePlan))]
    private async Task SaveFeePlanAsync()
    {
        // Repeats part of the CanExecute check because the non-null class and frequency are read
        // below.
        if (SelectedBillingClass is null || SelectedBillingFrequencyOption is null)
            return;

        // Only the draft itself, once saved, leaves the list; a draft kept aside while another plan
        // is edited stays.
        var savingDraft = ReferenceEquals(SelectedFeePlan, _draftFeePlan);
        IsBusy = true;
        try
        {
            // Builds a new entity instead of changing the selected one. Id, CreatedAt,
            // AcademicYear, IsClassDefault and IsActive come from the selected plan (defaults for
            // none), the rest from the editor, and Level from the class.
            var feePlan = new FeeStructure
            {
                Id = SelectedFeePlan?.Id ?? 0,
                CreatedAt = SelectedFeePlan?.CreatedAt ?? DateTime.UtcNow,
                Name = FeePlanName,
                SchoolClassId = SelectedBillingClass.Id,
                Level = SelectedBillingClass.Level,
                Amount = FeePlanAmount,
                Currency = FeePlanCurrency,
                Frequency = SelectedBillingFrequencyOption.Value,
                EffectiveFrom = FeePlanEffectiveFrom,
                EffectiveTo = FeePlanEffectiveTo,
                AcademicYear = SelectedFeePlan?.AcademicYear ?? string.Empty,
                IsClassDefault = SelectedFeePlan?.IsClassDefault ?? false,
                IsActive = SelectedFeePlan?.IsActive ?? true,
                Notes = FeePlanNotes
            };

            var saved = await _financeService.SaveFeeStructureAsync(feePlan);
            // A saved draft is cleared before the reload so the plan is not listed twice, once as
            // the draft and once as loaded.
            if (savingDraft)
            {
                _draftFeePlan = null;
                _draftBillingFrequencyOption = null;
                OnPropertyChanged(nameof(DraftFrequencyLabel));
            }
            // The reload below then reselects by this plan's Id. Because the draft is already
            // cleared, it does not take the draft path.
            SelectedFeePlan = saved;
            SetStatus(LocalizationManager.Get("Finance_FeeSaved"), true);
            // LoadAsync's own finally clears IsBusy before this method's finally runs.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save fee plan");
            // An InvalidOperationException's message is shown as is; any other failure shows the
            // generic text.
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("Finance_FeeSaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
            SaveFeePlanCommand.NotifyCanExecuteChanged();
            DeactivateFeePlanCommand.NotifyCanExecuteChanged();
            ActivateFeePlanCommand.NotifyCanExecuteChanged();
            DeleteFeePlanCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeactivateFeePlan))]
    private async Task DeactivateFeePlanAsync()
    {
        if (SelectedFeePlan is null)
            return;
        // A declined confirmation returns before IsBusy is set, so nothing changes.
        if (ConfirmDialogHost is not null && !await ConfirmDialogHost(
                LocalizationManager.Get("Finance_ConfirmDeactivateFeePlan")))
            return;

        IsBusy = true;
        try
        {
            // CanExecute guarantees a saved plan (Id > 0) here; the reload then shows the new
            // state or hides the plan under the inactive filter.
            await _financeService.DeactivateFeeStructureAsync(SelectedFeePlan.Id);
            SetStatus(LocalizationManager.Get("Finance_FeePlanDeactivated"), true);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to deactivate fee plan");
            SetStatus(LocalizationManager.Get("Finance_FeeSaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
            SaveFeePlanCommand.NotifyCanExecuteChanged();
            DeactivateFeePlanCommand.NotifyCanExecuteChanged();
            ActivateFeePlanCommand.NotifyCanExecuteChanged();
            DeleteFeePlanCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanActivateFeePlan))]
    private async Task ActivateFeePlanAsync()
    {
        if (SelectedFeePlan is null)
            return;
        // Same flow as deactivation, with the opposite service call and messages.
        if (ConfirmDialogHost is not null && !await ConfirmDialogHost(
                LocalizationManager.Get("Finance_ConfirmActivateFeePlan")))
            return;

        IsBusy = true;
        try
        {
            await _financeService.ActivateFeeStructureAsync(SelectedFeePlan.Id);
            SetStatus(LocalizationManager.Get("Finance_FeePlanActivated"), true);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to activate fee plan");
            SetStatus(LocalizationManager.Get("Finance_FeeSaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
            SaveFeePlanCommand.NotifyCanExecuteChanged();
            DeactivateFeePlanCommand.NotifyCanExecuteChanged();
            ActivateFeePlanCommand.NotifyCanExecuteChanged();
            DeleteFeePlanCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteFeePlan))]
    private async Task DeleteFeePlanAsync()
    {
        if (SelectedFeePlan is null)
            return;
        if (ConfirmDialogHost is not null && !await ConfirmDialogHost(
                LocalizationManager.Get("Finance_ConfirmDeleteFeePlan")))
            return;

        IsBusy = true;
        try
        {
            var result = await _financeService.DeleteFeeStructureAsync(SelectedFeePlan.Id);
            // A plan with financial history is not deleted. It stays selected, and the list is not
            // reloaded.
            if (result == FeeStructureDeleteResult.HasFinancialHistory)
            {
                SetStatus(LocalizationManager.Get("Finance_FeePlanDeleteBlocked"), false);
                return;
            }

            // Clearing the selection makes the reload choose the first saved plan, since no Id is
            // remembered.
            SelectedFeePlan = null;
            SetStatus(LocalizationManager.Get("Finance_FeePlanDeleted"), true);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete fee plan");
            SetStatus(LocalizationManager.Get("Finance_FeeSaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
            SaveFeePlanCommand.NotifyCanExecuteChanged();
            DeactivateFeePlanCommand.NotifyCanExecuteChanged();
            ActivateFeePlanCommand.NotifyCanExecuteChanged();
            DeleteFeePlanCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LoadPaymentsAsync()
    {
        try
        {
            // Students are loaded only once, and later calls keep the list.
            if (PaymentStudents.Count == 0)
            {
                foreach (var student in await _studentService.GetAllAsync())
                    PaymentStudents.Add(student);
            }

            // Newest first from the service, so the months come newest first too.
            var payments = await _financeService.GetPaymentsAsync(null, null, null);
            PaymentGroups.Clear();
            // Each payment is keyed to the first day of its month. For example, payments on 14
            // March and 2 March share one group keyed 1 March, titled with the month name and year
            // in the current culture. GroupBy keeps the order in which the keys first appear.
            foreach (var month in payments.GroupBy(p => new DateTime(p.PaidAt.Year, p.PaidAt.Month, 1)))
                PaymentGroups.Add(new PaymentRecordGroup(month.Key.ToString("MMMM yyyy"), month.Select(ToPaymentRecord)));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load payments");
            SetStatus(LocalizationManager.Get("Finance_PaymentsLoadFailed"), false);
        }
    }

    /// <summary>
    /// Reloads without awaiting; the method reports its own failures.
    /// </summary>
    partial void OnPaymentStudentChanged(Student? value) => _ = LoadPaymentPlansAsync();

    private async Task LoadPaymentPlansAsync()
    {
        // Cleared before the null check, so removing the student also empties the plan list and
        // its selection.
        PaymentPlans.Clear();
        SelectedPaymentPlan = null;
        if (PaymentStudent is null)
            return;

        try
        {
            foreach (var plan in await _financeService.GetStudentPaymentPlansAsync(PaymentStudent.Id))
                PaymentPlans.Add(plan);
            // The first plan is preselected, and its currency is copied into the form through
            // OnSelectedPaymentPlanChanged.
            SelectedPaymentPlan = PaymentPlans.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load the student's payment plans");
            SetStatus(LocalizationManager.Get("Finance_PaymentsLoadFailed"), false);
        }
    }

    /// <summary>
    /// A plan's payment is in the plan's currency, which the disabled currency box then shows.
    /// </summary>
    partial void OnSelectedPaymentPlanChanged(StudentPaymentPlanBalance? value)
    {
        // An unallocated payment leaves the chosen currency untouched.
        if (value is not null && !IsUnallocatedPayment)
            PaymentCurrency = value.Currency;
    }

    /// <summary>
    /// Switching back to a plan payment re-applies that plan's currency.
    /// </summary>
    partial void OnIsUnallocatedPaymentChanged(bool value) => OnSelectedPaymentPlanChanged(SelectedPaymentPlan);

    [RelayCommand]
    private async Task SavePaymentAsync()
    {
        // An unallocated payment needs no plan; a plan payment needs one selected.
        if (PaymentStudent is null || PaymentAmount <= 0 || (!IsUnallocatedPayment && SelectedPaymentPlan is null))
        {
            SetStatus(LocalizationManager.Get("Finance_PaymentRequired"), false);
            return;
        }

        try
        {
            // The chosen day, at the time of recording.
            var paidAt = PaymentDate.Date + DateTime.Now.TimeOfDay;
            if (IsUnallocatedPayment)
                await _financeService.RecordUnallocatedPaymentAsync(PaymentStudent.Id, PaymentAmount, PaymentCurrency,
                    SelectedPaymentMethod, paidAt, PaymentReference, PaymentNotes);
            else
                await _financeService.RecordPaymentAsync(PaymentStudent.Id, SelectedPaymentPlan!.FeeStructureId, PaymentAmount,
                    SelectedPaymentMethod, paidAt, PaymentReference, PaymentNotes);

            // Only the amount, reference and notes are cleared. Student, plan, method and date
            // stay for the next entry.
            PaymentAmount = 0m;
            PaymentReference = string.Empty;
            PaymentNotes = string.Empty;
            SetStatus(LocalizationManager.Get("Common_Saved"), true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to record payment");
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("Finance_PaymentSaveFailed"), false);
        }

        // Runs after a failure too, so the history and balances reflect what was actually stored.
        // Reloading the plans resets the selection to the first plan.
        await LoadPaymentsAsync();
        await LoadPaymentPlansAsync();
    }

    /// <summary>
    /// Writes the payment's receipt in Documents/Madrasati/Receipts and opens it.
    /// </summary>
    [RelayCommand]
    private async Task CreateReceiptAsync(PaymentRecord? record)
    {
        if (record is null)
            return;

        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Madrasati", "Receipts");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // The file name comes from the payment Id, so a given payment always maps to the same
            // path.
            var path = Path.Combine(folder, $"receipt-{record.Payment.Id}.pdf");
            await _receiptService.GeneratePdfAsync(record.Payment.Id, path);
            SetStatus(string.Format(LocalizationManager.Get("Report_Exported"), path), true);
            // Shell execution opens the file with the system's default handler for PDF files.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to write the payment receipt");
            // The exception message is appended to the localized failure text.
            SetStatus(LocalizationManager.Get("Report_ExportFailed") + " " + ex.Message, false);
        }
    }

    /// <summary>
    /// Maps a payment to the row shown in the history, with a blank name when the payment has no
    /// loaded student.
    /// </summary>
    private static PaymentRecord ToPaymentRecord(Payment payment) => new(
        payment,
        payment.Student?.FullName ?? string.Empty,
        PaymentReceiptService.PurposeText(payment, LocalizationManager.Current),
        PaymentReceiptService.MethodText(payment.Method, LocalizationManager.Current),
        payment.PaidAt.ToString("yyyy-MM-dd HH:mm"));

    /// <summary>
    /// Any value other than Annually and OneTime, including the monthly one, gets the monthly
    /// label.
    /// </summary>
    private static string BillingFrequencyLabel(BillingFrequency frequency) => frequency switch
    {
        BillingFrequency.Annually => LocalizationManager.Get("Finance_FrequencyYearly"),
        BillingFrequency.OneTime => LocalizationManager.Get("Finance_FrequencyOneTime"),
        _ => LocalizationManager.Get("Finance_FrequencyMonthly")
    };

    private void ResetEditor()
    {
        // The flag keeps the cleared values from being written into the draft. Clearing
        // SelectedFeePlan does not refill the editor, because that handler ignores null.
        _syncingEditor = true;
        try
        {
            SelectedFeePlan = null;
            FeePlanName = string.Empty;
            FeePlanAmount = 0m;
            FeePlanCurrency = default;
            SelectedBillingClass = null;
            // A null frequency keeps saving disabled until one is chosen.
            SelectedBillingFrequencyOption = null;
            FeePlanEffectiveFrom = DateTime.Today;
            FeePlanEffectiveTo = null;
            FeePlanNotes = string.Empty;
        }
        finally
        {
            _syncingEditor = false;
        }

        // Raised after the flag clears, so bindings read the final cleared values.
        OnPropertyChanged(nameof(FeePlanEditorTitle));
        OnPropertyChanged(nameof(FeePlanPreviewName));
        OnPropertyChanged(nameof(DraftName));
        OnPropertyChanged(nameof(DraftClassName));
        OnPropertyChanged(nameof(DraftFrequencyLabel));
        OnPropertyChanged(nameof(DraftAmountDisplay));
        SaveFeePlanCommand.NotifyCanExecuteChanged();
    }

    private void SyncDraftFromEditor()
    {
        // Only the draft is edited in place, and only while it is selected; saved plans change
        // only through SaveFeePlanAsync.
        if (_syncingEditor || _draftFeePlan is null || !ReferenceEquals(SelectedFeePlan, _draftFeePlan))
            return;

        _draftFeePlan.Name = FeePlanName;
        _draftFeePlan.Amount = FeePlanAmount;
        _draftFeePlan.Currency = FeePlanCurrency;
        _draftFeePlan.SchoolClassId = SelectedBillingClass?.Id;
        _draftFeePlan.SchoolClass = SelectedBillingClass;
        _draftFeePlan.Level = SelectedBillingClass?.Level ?? string.Empty;
        // A null option keeps the draft's last frequency and remembered option rather than
        // clearing them.
        if (SelectedBillingFrequencyOption is not null)
        {
            _draftFeePlan.Frequency = SelectedBillingFrequencyOption.Value;
            _draftBillingFrequencyOption = SelectedBillingFrequencyOption;
        }
        _draftFeePlan.EffectiveFrom = FeePlanEffectiveFrom;
        _draftFeePlan.EffectiveTo = FeePlanEffectiveTo;
        _draftFeePlan.Notes = FeePlanNotes;

        // Assigning the same item back raises a Replace change, so the draft's row in the list
        // redraws with the new values.
        var index = FeePlans.IndexOf(_draftFeePlan);
        if (index >= 0)
            FeePlans[index] = _draftFeePlan;
    }
}
