/*
 * Describes a product's code, name, key prefix, and default vendor and domain.
 */
namespace Wellalia.Licensing;

public sealed record WellaliaProductProfile(
    string ProductCode,
    string ProductName,
    string KeyPrefix,
    string Vendor = "Wellalia",
    string Domain = "wellalia.example");
