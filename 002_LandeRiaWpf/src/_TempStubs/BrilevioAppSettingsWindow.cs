// TEMPORARY stand-in (W-issue writes the real window; delete this file then).
// Used by BrilevioAdminTopWindow.xaml.cs:49,527,921.
using System.Windows;
using LandeRia.Storage;

namespace LandeRia.Wpf;

public partial class BrilevioAppSettingsWindow : Window
{
    public BrilevioAppSettingsWindow(string appCode, string appLabel, AuthDatabase database, string dataFolder,
        Action open, Action? openMaster, AppPermissionClient? client)
        => throw new NotImplementedException("BrilevioAppSettingsWindow is not written yet.");

    public static Task<AppSettingsSnapshot> GatherAsync(AppPermissionClient? client, string appCode, string dataFolder,
        CancellationToken cancellationToken)
        => throw new NotImplementedException("BrilevioAppSettingsWindow is not written yet.");
}
