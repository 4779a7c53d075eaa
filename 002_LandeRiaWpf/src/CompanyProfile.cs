/*
 * Holds one company's details as an immutable positional record with value equality over all
 * nineteen fields; only CompanyName, UpdatedBy and UpdatedAtUtc are non-nullable.
 */
namespace LandeRia.Wpf;

/// <summary>
/// UpdatedAtUtc is a plain string, not a parsed date.
/// </summary>
public sealed record CompanyProfile(
    string CompanyName,
    string? Industry,
    string? IndustryOther,
    string? PostalCode,
    string? Address,
    string? Phone,
    string? Fax,
    string? Website,
    string? RepresentativeName,
    string? RepresentativeTitle,
    string? RepresentativeEmail,
    string? Business,
    int? Headcount,
    bool HasLogo,
    string? LogoContentType,
    int Version,
    string UpdatedBy,
    string UpdatedAtUtc,
    bool FromSignup);
