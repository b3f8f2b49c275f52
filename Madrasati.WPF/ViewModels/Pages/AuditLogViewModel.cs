/*
 * Lists audit entries filtered by user, action and an optional date range, each wrapped in a row
 * view model. Nothing is loaded until the load command runs, since the constructor only stores the
 * service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Services.Audit;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class AuditLogViewModel : ViewModelBase
{
    private readonly IAuditLogService _auditLogService;

    public AuditLogViewModel(IAuditLogService auditLogService)
    {
        _auditLogService = auditLogService;
    }

    public ObservableCollection<AuditLogEntryViewModel> Entries { get; } = new();

    [ObservableProperty] private string _userFilter = string.Empty;
    [ObservableProperty] private string _actionFilter = string.Empty;
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The filters are passed as they stand; empty text and null dates are left for the
            // service to interpret.
            var entries = await _auditLogService.GetEntriesAsync(UserFilter, ActionFilter, FromDate, ToDate);
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(new AuditLogEntryViewModel(entry));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load audit log");
            SetStatus(LocalizationManager.Get("Audit_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Clearing the filters does not reload by itself, so the list is fetched again explicitly
        // after the reset.
        UserFilter = string.Empty;
        ActionFilter = string.Empty;
        FromDate = null;
        ToDate = null;
        await LoadAsync();
    }
}
