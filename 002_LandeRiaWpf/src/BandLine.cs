namespace LandeRia.Wpf;

/// <summary>
/// 空き容量の帯の 1 行：出す文、並べるボタン、橙で出すか（false は赤）。
/// </summary>
public sealed record BandLine(string Text, BandButton Button, bool Orange);
