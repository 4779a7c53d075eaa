namespace LandeRia.Wpf;

/// <summary>
/// This class has no members yet.
/// </summary>
public static class DeviceFactsCollector
{
}
