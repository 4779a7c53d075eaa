namespace LandeRia.Wpf;

/// <summary>
/// 上限つき一時受付を閉じた返事（POST api/v3/admin/company/window/close）：開けていた間に入った端末。
/// </summary>
public sealed record WindowClosed(IReadOnlyList<WindowClosedDevice> Devices);

/// <summary>受付を開けていた間に入った端末 1 台。</summary>
public sealed record WindowClosedDevice(string PcName, string Email);
