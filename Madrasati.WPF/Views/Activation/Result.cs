/*
 * Bundles a field's state and an optional, nullable message key into one immutable value.
 */
namespace Madrasati.WPF.Views.Activation;

public readonly record struct Result(FieldState State, string? MessageKey);
