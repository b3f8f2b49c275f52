/*
 * Wraps one tajweed error type as a check box. IsSelected is its only changing state, and Name
 * gives the type's name in the current app language.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.WPF.Helpers;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// A tajweed error type with a check box in the hifz session editor.
/// </summary>
public partial class TajweedErrorOptionViewModel : ObservableObject
{
    private readonly TajweedErrorType _type;

    [ObservableProperty]
    private bool _isSelected;

    public TajweedErrorOptionViewModel(TajweedErrorType type, bool isSelected)
    {
        _type = type;
        // The backing field is set directly, so building the option raises no change notification.
        _isSelected = isSelected;
    }

    public int Id => _type.Id;

    /// <summary>
    /// Any language other than Arabic or French falls back to the English name. A later language
    /// change does not notify Name.
    /// </summary>
    public string Name => LocalizationManager.Current switch
    {
        AppLanguage.Arabic => _type.NameArabic,
        AppLanguage.French => _type.NameFrench,
        _ => _type.NameEnglish
    };
}
