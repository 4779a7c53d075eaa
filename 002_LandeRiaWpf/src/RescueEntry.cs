using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LandeRia.Wpf;

    /// <summary>
    /// Fail-safe link from the logged-in BRILEVIO menu to the recovery app.
    ///
    /// BRILEVIO Desktop is often already broken when staff need help, so this link must not
    /// depend on the server or SQLite: if the recovery app is already installed, it is
    /// started offline. Otherwise the server's receive page is opened in the browser
    /// (it works without logging in, which suits someone who is stuck).
    /// </summary>
    public static class RescueEntry
    {
        // What the staff sees. The installed program itself is still named BrilevioRescue for compatibility.
        public const string Label = "AIレスキュー";

        // One line of plain words under the name on the game-menu button.
        public const string Note = "IXVOFEN の更新で困った時に、直すお手伝いをします";

        /// <summary>
        /// Each path through OpenAsync ends in exactly one of these. Offline also covers a server
        /// address that cannot be built and a browser that would not open.
        /// </summary>
        public enum Outcome
        {
            /// <summary>Installed here and started — it opens offline from now on.</summary>
            Opened,
            /// <summary>Installed here but would not start; nothing more to do in the app.</summary>
            OpenFailed,
            /// <summary>The user did not agree to it being downloaded.</summary>
            Declined,
            /// <summary>Not installed; the receive page was opened in the browser.</summary>
            BrowserOpened,
            /// <summary>Nothing anywhere reached it.</summary>
            Offline,
        }

        public const string NotInstalledTitle = "AIレスキュー";
        public const string NotInstalledText = "AIレスキューはまだこの PC に入っていません。［受け取る］を押すと、受け取りのページを開きます。";
        public const string ReceiveButton = "受け取る";
        public const string CloseButton = "閉じる";
        public const string OfflineText = "インターネットにつながってから、もう一度押してください。";
        public const string StartFailedText = "AIレスキューを開けませんでした。続く時は、会社の管理者か helpdesk@support.example へご連絡ください。";

        /// <summary>server-brand/ serves the staff receive page under this path.</summary>
        public const string DownloadPath = "download/ixvofen-rescue-setup.exe";

        // Seams: every file, process, network and browser touch goes through these so the tests
        // never launch a program, call the server, or open a browser.

        public static Func<string> ExePath { get; set; } = () => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Programs", "IXVOFEN", "apps", "AIレスキュー", "BrilevioRescue.exe");

        /// <summary>
        /// Start reports failure as false instead of throwing, so a broken install becomes
        /// OpenFailed rather than an exception in the menu.
        /// </summary>
        public static Func<string, bool> Start { get; set; } = RealStart;
        public static Func<CancellationToken, Task<bool>> Reachable { get; set; } = RealReachableAsync;
        public static Func<Window, bool> AskReceive { get; set; } = owner => ConfirmDialog.Show(
            owner, NotInstalledTitle, [NotInstalledText], null, ReceiveButton, CloseButton);
        public static Action<Window, string> Tell { get; set; } = (owner, text) =>
            BrilevioDialog.Show(owner, text, NotInstalledTitle);

        /// <summary>
        /// An IO or access error while probing counts as not installed, so the menu falls through
        /// to the receive offer instead of failing.
        /// </summary>
        public static bool IsInstalled()
        {
            try
            {
                return File.Exists(ExePath());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>The whole main-menu behaviour in one place.</summary>
        public static async Task<Outcome> OpenAsync(Window owner)
        {
            // This check comes before the question and any network call, so an installed copy
            // starts with no server at all.
            if (IsInstalled())
            {
                if (Start(ExePath()))
                {
                    AppLog.Write($"{Label}：開いた");
                    return Outcome.Opened;
                }

                // The copy is installed, so no download is offered here; the user is only told it
                // would not open.
                Tell(owner, StartFailedText);
                return Outcome.OpenFailed;
            }

            if (!AskReceive(owner))
            {
                return Outcome.Declined;
            }

            // Reachability is tested only after the user agrees, so declining never touches the
            // network.
            if (!await Reachable(CancellationToken.None))
            {
                Tell(owner, OfflineText);
                return Outcome.Offline;
            }

            Uri address;
            try
            {
                address = new Uri(ServerEndpointPolicy.FromEnvironment(), DownloadPath);
            }
            catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
            {
                Tell(owner, OfflineText);
                return Outcome.Offline;
            }
            if (!DesktopUpdate.OpenUrl(address))
            {
                Tell(owner, OfflineText);
                return Outcome.Offline;
            }

            AppLog.Write($"{Label}：入っていない → 受け取りのページを開いた");
            return Outcome.BrowserOpened;
        }

        private static bool RealStart(string exe)
        {
            try
            {
                // The working directory is the program's own folder. An empty string falls back to
                // the current directory.
                using var started = Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                });
                // Process.Start can return null when no new process was started; that counts as
                // failure. Disposing releases only the handle, not the process.
                return started is not null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                AppLog.Write($"{Label}：開けなかった {ex.GetType().Name}");
                return false;
            }
        }

        private static async Task<bool> RealReachableAsync(CancellationToken cancel)
        {
            try
            {
                // A 5-second limit keeps the menu from hanging. Reading only the headers avoids
                // downloading the setup file just to test it.
                using var http = new HttpClient { BaseAddress = ServerEndpointPolicy.FromEnvironment(), Timeout = TimeSpan.FromSeconds(5) };
                using var request = new HttpRequestMessage(HttpMethod.Get, DownloadPath);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException or UriFormatException)
            {
                // A timeout arrives as TaskCanceledException and, like a bad address, counts as
                // unreachable.
                return false;
            }
        }
    }
