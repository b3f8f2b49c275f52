using Madrasati.Domain.Enums;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// A billing frequency with its localized label, for the fee plan editor.
/// </summary>
public sealed record BillingFrequencyOption(BillingFrequency Value, string Label);
