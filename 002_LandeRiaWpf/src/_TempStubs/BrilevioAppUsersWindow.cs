// TEMPORARY stand-in (W-issue writes the real window; delete this file then).
// Used by AdminFrame.cs:196, BrilevioAdminTopWindow.xaml.cs:481,838, BrilevioAppPermissionsWindow.xaml.cs:265,
// BrilevioTokenUsageWindow.xaml.cs:235,240, BrilevioUsersWindow.xaml.cs:133,729,883.
using System.Windows;
using LandeRia.Storage;

namespace LandeRia.Wpf;

public partial class BrilevioAppUsersWindow : Window
{
    public BrilevioAppUsersWindow(string appCode, string appLabel, AuthDatabase database, AppPermissionClient? client)
        => throw new NotImplementedException("BrilevioAppUsersWindow is not written yet.");

    public static bool IsAdminRole(string role) => throw new NotImplementedException("BrilevioAppUsersWindow is not written yet.");

    public static string NameFor(AppUserPermissions user, StoredUser? local)
        => throw new NotImplementedException("BrilevioAppUsersWindow is not written yet.");
}
