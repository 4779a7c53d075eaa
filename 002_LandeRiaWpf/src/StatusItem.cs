namespace LandeRia.Wpf;

/// <summary>管理画面に並べるランプの一行。</summary>
public sealed record StatusItem(string Name, string Value, StatusColor Color, string Detail);
