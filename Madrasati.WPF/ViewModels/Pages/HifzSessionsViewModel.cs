/*
 * Shows recent hifz sessions filtered by search text, along with tajweed error statistics. Each
 * time add or edit runs, a new session editor comes from the injected factory and is initialized
 * asynchronously, then shown through the page's dialog host. A confirmed dialog hands the editor's
 * entity to SaveAsync, which runs the service call, sets the status line and reloads both lists.
 * Delete clears the selection before removing the session by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Services.Hifz;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// The recent hifz sessions, with adding, editing and deleting through the session editor.
/// </summary>
public partial class HifzSessionsViewModel : ViewModelBase
{
    private readonly IHifzSessionService _hifzSessionService;
    /// <summary>
    /// A fresh editor is made for every dialog, so no state carries over from an earlier edit.
    /// </summary>
    private readonly Func<HifzSessionEditViewModel> _createEditor;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(DeleteCommand))]
    private HifzSession? _selectedSession;

    [ObservableProperty] private string _searchText = string.Empty;

    public HifzSessionsViewModel(IHifzSessionService hifzSessionService, Func<HifzSessionEditViewModel> createEditor)
    {
        _hifzSessionService = hifzSessionService;
        _createEditor = createEditor;
        // Started without waiting; LoadAsync reports its own failures.
        _ = LoadAsync();
    }

    public ObservableCollection<HifzSession> Sessions { get; } = new();
    public ObservableCollection<TajweedErrorStatViewModel> TajweedErrorStats { get; } = new();

    /// <summary>
    /// Set by the page. Without a host, add and edit do nothing; without a confirm host, delete goes
    /// ahead without asking.
    /// </summary>
    public Func<HifzSessionEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<string, Task<bool>>? ConfirmDialogHost { get; set; }

    /// <summary>
    /// Each change to the search text starts a new load.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Sessions are refilled first. If the statistics call then fails, the new sessions
            // stay shown and the old statistics remain.
            var sessions = await _hifzSessionService.GetRecentAsync(SearchText);
            Sessions.Clear();
            foreach (var session in sessions)
                Sessions.Add(session);

            // The statistics take no search text, so they do not follow the filter.
            var stats = await _hifzSessionService.GetTajweedErrorStatsAsync();
            TajweedErrorStats.Clear();
            foreach (var stat in stats)
                TajweedErrorStats.Add(new TajweedErrorStatViewModel(stat));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load hifz sessions");
            SetStatus(LocalizationManager.Get("HifzSession_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Edit and delete only need a selection; nothing here checks the user's role.
    /// </summary>
    private bool HasSelectedSession() => SelectedSession is not null;

    [RelayCommand]
    private async Task AddAsync()
    {
        var editor = await OpenEditorAsync(null);
        if (editor is not null)
            await SaveAsync(async () => (await _hifzSessionService.AddAsync(editor.ToEntity())).Id > 0);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSession))]
    private async Task EditAsync()
    {
        // The current selection is passed, so the editor starts with that session's values.
        var editor = await OpenEditorAsync(SelectedSession);
        if (editor is not null)
            await SaveAsync(() => _hifzSessionService.UpdateAsync(editor.ToEntity()));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSession))]
    private async Task DeleteAsync()
    {
        if (SelectedSession is null)
            return;
        if (ConfirmDialogHost is not null && !await ConfirmDialogHost(
                string.Format(LocalizationManager.Get("HifzSession_ConfirmDelete"), SelectedSession.Student?.FullName, SelectedSession.SurahName)))
            return;

        // The Id is taken before the selection is cleared. Clearing it also disables edit and
        // delete until something is selected again.
        var id = SelectedSession.Id;
        SelectedSession = null;
        await SaveAsync(() => _hifzSessionService.DeleteAsync(id));
    }

    /// <summary>
    /// Null when there is no dialog host or the dialog was cancelled.
    /// </summary>
    private async Task<HifzSessionEditViewModel?> OpenEditorAsync(HifzSession? session)
    {
        if (EditDialogHost is null)
            return null;

        var editor = _createEditor();
        // The editor must finish InitializeAsync before the dialog shows it.
        await editor.InitializeAsync(session);
        return await EditDialogHost(editor) ? editor : null;
    }

    /// <summary>
    /// action answers true on success. InvalidOperationException messages are shown as they are,
    /// other errors show the generic text, and the lists reload in every case.
    /// </summary>
    private async Task SaveAsync(Func<Task<bool>> action)
    {
        IsBusy = true;
        try
        {
            var saved = await action();
            SetStatus(LocalizationManager.Get(saved ? "Common_Saved" : "HifzSession_SaveFailed"), saved);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save hifz session");
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("HifzSession_SaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync();
    }
}
