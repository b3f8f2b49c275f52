/*
 * Immutable record that groups five display strings (title, detail, brush, icon, actions text) and
 * compares by value.
 */
namespace Madrasati.WPF.Helpers;

internal sealed record LicensePresentationState(
    string Title,
    string Detail,
    string Brush,
    string Icon,
    string ActionsText)
{
}
