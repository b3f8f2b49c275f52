namespace Madrasati.Domain.Enums;

/// <summary>
/// Monthly comes first, so it is the first choice a new fee plan offers.
/// </summary>
public enum BillingFrequency
{
    Monthly,
    Annually,
    OneTime
}
