/*
 * Holds one title and detail string pair as an immutable record with value-based equality.
 */
namespace Madrasati.WPF.ViewModels.Pages;

public sealed record ProfileInfoRow(string Title, string Detail);
