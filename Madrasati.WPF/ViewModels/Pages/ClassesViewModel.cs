/*
 * Lists classes filtered by search text and the show-inactive flag, and runs add, edit and delete
 * through dialogs that the page supplies. Every change to the filters reloads the list. Each
 * command gets the editor's answer, then passes the service call to SaveAsync, which sets the
 * status line and reloads the list. Only an admin can add, and edit and delete also need a
 * selected class.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Madrasati.Services.Classes;
using Madrasati.Services.Security;
using Madrasati.Services.Teachers;
using Madrasati.WPF.Helpers;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public partial class ClassesViewModel : ViewModelBase
{
    private readonly IClassService _classService;
    private readonly ITeacherService _teacherService;
    private readonly ICurrentUserContext _currentUser;

    public ClassesViewModel(IClassService classService, ITeacherService teacherService, ICurrentUserContext currentUser)
    {
        _classService = classService;
        _teacherService = teacherService;
        _currentUser = currentUser;
        // The first load is started without waiting; LoadAsync catches and reports its own errors.
        _ = LoadAsync();
    }

    public ObservableCollection<SchoolClass> Classes { get; } = new();

    /// <summary>
    /// This is read from the current user each time and raises no change notification.
    /// </summary>
    public bool CanManageClasses => _currentUser.IsAdmin;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(DeleteCommand))]
    private SchoolClass? _selectedClass;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _showInactive;

    /// <summary>
    /// Set by the page. Without a host, add and edit do nothing; without a confirm host, delete goes
    /// ahead without asking.
    /// </summary>
    public Func<ClassEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<string, Task<bool>>? ConfirmDialogHost { get; set; }

    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The selection is carried across the reload by Id. For example, if class 7 was
            // selected and is still listed, the new instance is selected; if it is gone, the
            // selection becomes null.
            var selectedId = SelectedClass?.Id;
            var classes = await _classService.GetAllAsync(SearchText, !ShowInactive);
            Classes.Clear();
            foreach (var schoolClass in classes)
                Classes.Add(schoolClass);
            SelectedClass = Classes.FirstOrDefault(c => c.Id == selectedId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load classes");
            SetStatus(LocalizationManager.Get("Classes_LoadFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// This also gates edit and delete through CanExecute, which is re-evaluated whenever the
    /// selection changes.
    /// </summary>
    private bool CanEditClass() => CanManageClasses && SelectedClass is not null;

    [RelayCommand]
    private async Task AddAsync()
    {
        // Add has no CanExecute, so the admin check is repeated here.
        if (!CanManageClasses || EditDialogHost is null)
            return;

        // The teacher list is fetched again each time the dialog opens, so it is current.
        var editor = new ClassEditViewModel(await _teacherService.GetAllAsync());
        if (!await EditDialogHost(editor))
            return;

        await SaveAsync(async () =>
        {
            // Selecting the new class lets the reload in SaveAsync keep it selected by its new Id.
            SelectedClass = await _classService.AddAsync(editor.ToEntity());
            return true;
        });
    }

    [RelayCommand(CanExecute = nameof(CanEditClass))]
    private async Task EditAsync()
    {
        if (SelectedClass is null || EditDialogHost is null)
            return;

        // FromEntity picks the class's teacher out of this fresh list by Id.
        var editor = ClassEditViewModel.FromEntity(SelectedClass, await _teacherService.GetAllAsync());
        if (!await EditDialogHost(editor))
            return;

        await SaveAsync(() => _classService.UpdateAsync(editor.ToEntity()));
    }

    [RelayCommand(CanExecute = nameof(CanEditClass))]
    private async Task DeleteAsync()
    {
        if (SelectedClass is null)
            return;
        if (ConfirmDialogHost is not null && !await ConfirmDialogHost(
                string.Format(LocalizationManager.Get("Classes_ConfirmDelete"), SelectedClass.Name)))
            return;

        // The Id is read first, then the selection is cleared, so the reload does not try to keep
        // a deleted class selected.
        var id = SelectedClass.Id;
        SelectedClass = null;
        await SaveAsync(() => _classService.DeleteAsync(id));
    }

    /// <summary>
    /// action answers true when the save succeeded. The list is reloaded after success, a false
    /// answer or an exception alike.
    /// </summary>
    private async Task SaveAsync(Func<Task<bool>> action)
    {
        IsBusy = true;
        try
        {
            var saved = await action();
            SetStatus(LocalizationManager.Get(saved ? "Common_Saved" : "Classes_SaveFailed"), saved);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save class");
            // Service rule messages, such as the read-only licence, are shown as they are.
            SetStatus(ex is InvalidOperationException ? ex.Message : LocalizationManager.Get("Classes_SaveFailed"), false);
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync();
    }
}
