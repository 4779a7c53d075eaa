// TEMPORARY stand-in (W-issue writes the real window; delete this file then).
// Used by BrilevioAdminTopWindow.xaml.cs:965.
using System.Windows;

namespace LandeRia.Wpf;

public partial class BrilevioCompanyProfileWindow : Window
{
    public BrilevioCompanyProfileWindow(object? first, object? second, object? third)
        => throw new NotImplementedException("BrilevioCompanyProfileWindow is not written yet.");
}
