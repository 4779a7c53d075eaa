// TEMPORARY stand-in (W-issue writes the real window; delete this file then).
// Used by BrilevioAdminTopWindow.xaml.cs:834,952 and BrilevioUserDetailWindow.xaml.cs:618.
using System.Windows;
using LandeRia.Storage;

namespace LandeRia.Wpf;

public partial class BrilevioDevicesWindow : Window
{
    public BrilevioDevicesWindow(AuthDatabase database, object? second, string? userName, object? fourth)
        => throw new NotImplementedException("BrilevioDevicesWindow is not written yet.");
}
