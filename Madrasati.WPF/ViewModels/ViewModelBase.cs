using CommunityToolkit.Mvvm.ComponentModel;

namespace Madrasati.WPF.ViewModels;

/// <summary>
/// Shared busy flag and status line for the pages.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    protected void SetStatus(string message, bool isSuccess)
    {
        StatusMessage = message;
    }
}
