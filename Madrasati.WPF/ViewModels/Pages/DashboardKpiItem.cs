/*
 * Immutable display records for a dashboard page. Each pairs preformatted text with an icon kind
 * or a percentage and a WPF brush for its accent colour. Values are fixed at construction, and
 * record equality compares every field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Madrasati.Domain.Entities;
using Serilog;

namespace Madrasati.WPF.ViewModels.Pages;

public sealed record DashboardKpiItem(
    string Label,
    string ValueText,
    string DetailText,
    MaterialDesignThemes.Wpf.PackIconKind IconKind,
    System.Windows.Media.Brush AccentBrush);

/// <summary>
/// Same shape as DashboardStatBarItem, but as separate record types the two never compare equal,
/// even with identical values.
/// </summary>
public sealed record DashboardBarItem(
    string Label,
    string ValueText,
    double Percent,
    System.Windows.Media.Brush AccentBrush);

public sealed record DashboardStatBarItem(
    string Label,
    string ValueText,
    double Percent,
    System.Windows.Media.Brush AccentBrush);

/// <summary>
/// Percent is independent of ValueText, so the creator must keep the two consistent.
/// </summary>
public sealed record DashboardSchemeItem(
    string Title,
    string ValueText,
    string DetailText,
    double Percent,
    System.Windows.Media.Brush AccentBrush);

public sealed record DashboardFinanceMetricItem(
    string Label,
    string ValueText,
    System.Windows.Media.Brush AccentBrush);

public sealed record DashboardActionItem(
    string Title,
    string DetailText,
    string ValueText,
    MaterialDesignThemes.Wpf.PackIconKind IconKind,
    System.Windows.Media.Brush AccentBrush);
