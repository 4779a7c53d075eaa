namespace LandeRia.Wpf;

/// <summary>
/// ログインの時に送る、この PC が何かを表す事実（端末の一覧の MacAddress・WindowsId と OS の版）。
/// 分からない項目は空。
/// </summary>
public sealed record DeviceFacts(string MacAddress, string WindowsId, string OsVersion);
