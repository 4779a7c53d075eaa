// TEMPORARY stand-in (the DesktopUpdate issue writes the real types; delete this file then).
// Used by BrilevioAdminTopWindow.xaml.cs:514-829 and RescueEntry.cs:131.
using System.Windows;
using System.Windows.Threading;

namespace LandeRia.Wpf;

public static class DesktopUpdate
{
    public enum NextStep { None, Report }

    private const string Pending = "DesktopUpdate is not written yet.";

    public static NextStep Next => throw new NotImplementedException(Pending);
    public static string? PendingBanner { get => throw new NotImplementedException(Pending); set => throw new NotImplementedException(Pending); }
    public static AdminNotice? NoticeFor(DesktopUpdateCheck? check) => throw new NotImplementedException(Pending);
    public static Task<DesktopUpdateCheck?> CheckAsync(string currentVersion, CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static Task<DesktopUpdateResult?> PressAsync(Window owner, string currentVersion, CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static Task<bool> ManualExists(string path, CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static bool OpenManual(string path) => throw new NotImplementedException(Pending);
    public static bool OpenUrl(Uri url) => throw new NotImplementedException(Pending);
    public static string BannerFor(DesktopUpdateResult result, NextStep next) => throw new NotImplementedException(Pending);
    public static string LabelFor(NextStep next) => throw new NotImplementedException(Pending);
    public static string ManualPath(bool flag) => throw new NotImplementedException(Pending);
    public static void CloseSoonForUpdate(Dispatcher dispatcher) => throw new NotImplementedException(Pending);
}

public enum DesktopUpdateOutcome { Installed }

public sealed record DesktopUpdateResult(DesktopUpdateOutcome Outcome);

public sealed record DesktopUpdateCheck;
