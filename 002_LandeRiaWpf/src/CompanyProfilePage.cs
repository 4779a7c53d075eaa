/*
 * Bundles a CompanyProfile with industries, an edit flag and two optional arrays.
 */
using System.Collections.Generic;

namespace LandeRia.Wpf;

/// <summary>
/// Record equality compares the list and arrays by reference, not contents.
/// </summary>
public sealed record CompanyProfilePage(
    CompanyProfile Profile,
    IReadOnlyList<string> Industries,
    bool CanEdit,
    string[]? Memory = null,
    string[]? Expertise = null);
