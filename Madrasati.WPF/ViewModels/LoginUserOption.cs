/*
 * Holds one user choice for the login screen and derives short display text from its name fields.
 */
using System;
using System.Linq;
using Madrasati.Domain.Enums;

namespace Madrasati.WPF.ViewModels;

public sealed record LoginUserOption(string Username, string DisplayName, UserRole Role)
{
    public string Initials
    {
        get
        {
            // Uses Username when DisplayName is blank; for example, "ahmed ali saleh" gives "AA".
            var parts = (string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                // Only reached when the chosen name holds nothing but spaces.
                return "?";
            }

            return new string(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])).ToArray());
        }
    }

    /// <summary>
    /// Compares case-insensitively, so DisplayName "Admin" with Username "admin" shows just
    /// "admin".
    /// </summary>
    public string Label => string.Equals(DisplayName, Username, StringComparison.OrdinalIgnoreCase)
        ? Username
        : DisplayName + " - " + Username;
}
