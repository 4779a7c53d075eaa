/*
 * Defines an immutable value type naming a save target and its personal-save permission.
 */
namespace LandeRia.Wpf;

/// <summary>
/// Equality compares Code, Name and AllowPersonalSave together, not Code alone.
/// </summary>
public sealed record SaveTarget(string Code, string Name, bool AllowPersonalSave);
