namespace LandeRia.Wpf;

// Modelos para la UI de Ajustes de empresa.

/// <summary>Ajustes globales de empresa.</summary>
public sealed record CompanySettings(
    string? DataFolder,
    bool RegisteredPcOnly,
    string? EnrollmentMethod,
    int WindowMinutes,
    string WindowScope,
    int? WindowMaxDevices,
    string? WindowOpenUntilUtc,
    string? WindowOpenedAtUtc,
    string? UpdatedBy,
    string? UpdatedAtUtc);

/// <summary>Red/rango corporativo.</summary>
public sealed record CompanyNetwork(
    string Cidr,
    bool Active,
    string? UpdatedBy,
    string? UpdatedAtUtc);
