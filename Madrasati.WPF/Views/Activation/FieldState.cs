namespace Madrasati.WPF.Views.Activation;

/// <summary>
/// Validation state of one activation form field; None means not checked yet.
/// </summary>
public enum FieldState
{
    None,
    Valid,
    Invalid
}
