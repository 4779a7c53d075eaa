// TEMPORARY stand-in (W-issue writes the real window; delete this file then).
// Used by BrilevioAdminTopWindow.xaml.cs:802,812,846,958, BrilevioBackupSettingsWindow.xaml.cs:309,319,
// NextHereGuide.cs:76,79 (DeviceRulesPanel.xaml.cs:158 also needs IsDirty; that file is left out).
using System.Windows;

namespace LandeRia.Wpf;

public partial class BrilevioCompanySettingsWindow : Window
{
    public BrilevioCompanySettingsWindow(object? first, AppPermissionClient? client)
        => throw new NotImplementedException("BrilevioCompanySettingsWindow is not written yet.");

    public static TimeSpan PickLimit => throw new NotImplementedException("BrilevioCompanySettingsWindow is not written yet.");

    public bool Tested(bool backup) => throw new NotImplementedException("BrilevioCompanySettingsWindow is not written yet.");

    public static CentralSessionContext WithSavedFolder(CentralSessionContext? session, string? folder)
        => throw new NotImplementedException("BrilevioCompanySettingsWindow is not written yet.");

    public static Task<string?> PickOffUiThreadAsync(Func<string?> pick)
        => throw new NotImplementedException("BrilevioCompanySettingsWindow is not written yet.");
}
