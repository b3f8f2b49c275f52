/*
 * Wraps one academic year's info for a list, passing its label, active flag and size text through
 * unchanged.
 */
using Madrasati.Services.AcademicYears;

namespace Madrasati.WPF.ViewModels.Pages;

public sealed class AcademicYearItem
{
    private readonly AcademicYearInfo _info;

    public AcademicYearItem(AcademicYearInfo info)
    {
        _info = info;
    }

    public string Label => _info.Label;
    public bool IsActive => _info.IsActive;
    public string SizeText => _info.SizeText;
}
