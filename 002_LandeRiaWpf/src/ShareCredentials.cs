/*
 * Lets the app reach the network share that holds its data folder, asking for a user name and
 * password only when the current Windows login cannot open it. RootOf and ServerOf split a
 * \\server\share path. EnsureAccess and Reenter first ask Check, which uses HolderOf and Connected
 * to spot a credential or live connection the app did not make, then loop through Ask, Connect and
 * Save. Saved credentials carry a comment marker, which RealHolderOf reads back to tell the app's
 * entries from others. Each native call sits behind a settable static delegate.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;


namespace LandeRia.Wpf
{
    // 共有フォルダー（ネットワーク上のフォルダー）につなぐ、ユーザー名とパスワード。
    // つなぐのは Microsoft の mpr.dll の WNetAddConnection2W、覚えさせるのは Microsoft の advapi32 の
    // CredWriteW（資格情報マネージャーに覚えさせる道具）です。
    // 入れる資格は、手で入れるもの（Marker）と、IXVOFEN のサーバーから受け取って入れるもの（DeliveredMarker）の 2 つです。
    public static class ShareCredentials
    {
        public const string NeedText = "この共有にはユーザー名とパスワードが要ります";
        public const string WrongText = "ユーザー名かパスワードが違います。共有フォルダーのユーザー名とパスワードをご確認ください";
        public const string NotFoundText = "共有が見つかりません。IP アドレスと共有名をご確認ください";
        /// <summary>
        /// Reason returns this text for code 1219.
        /// </summary>
        public const string OtherUserText =
            "この PC は、すでに別のユーザーでこの NAS につながっています。IXVOFEN は今の接続を変えません。\n" +
            "今の接続を変えずに使う方法は 2 つです。\n" +
            "・今つながっているユーザーに、NAS の管理画面で IXVOFEN の共有フォルダーの読み書きの権限を付ける（この時、IXVOFEN はユーザー名とパスワードを書きません）。\n" +
            "・NAS を、今と別の言い方（IP なら NAS の名前、名前なら IP）で指定する。";
        public const string SaveFailedText = "共有にはつながりましたが、この PC にユーザー名とパスワードを覚えさせられませんでした。もう一度［保存］を押してください";

        // 作る者の印。手で入れた資格に付けます。印のある資格は、自分が入れた資格として入れ直せます。
        public const string Marker = "IXVOFEN が入れた NAS の資格（IXVOFEN 設定）";
        // NWSサーバーから受け取った資格を覚えさせる時の印（預かる道。CredWriteW）。
        // 手入力の資格と同じように「自分が入れた資格」として扱います。
        public const string DeliveredMarker = "IXVOFEN が NWSサーバーから入れた NAS の資格（預かる道）";

        // この PC が今つながっているユーザーと違う資格で入れる時に出す異議。無言で変えません。
        public const string ForeignText =
            "この PC は、すでに別のユーザーでこの NAS につながっています。このまま IXVOFEN のユーザーを入れると、今使っているフォルダーが開けなくなる事があります。IXVOFEN は、今の接続を変えません。";
        /// <summary>
        /// Appended after a blank line to ForeignText whenever Check returns Stop, in both
        /// EnsureAccess and Reenter.
        /// </summary>
        public const string ForeignWaysText =
            "今の接続を変えずに使う方法は 2 つです。\n" +
            "・今つながっているユーザーに、NAS の管理画面で IXVOFEN の共有フォルダーの読み書きの権限を付ける（この時、IXVOFEN はユーザー名とパスワードを書きません）。\n" +
            "・NAS を、今と別の言い方（IP なら NAS の名前、名前なら IP）で指定する。";
        /// <summary>
        /// Shown only by Reenter, when Check finds that the current connection already opens the
        /// share.
        /// </summary>
        public const string UsedCurrentText =
            "この PC の今の接続のまま、共有フォルダーに入れました。今の接続を変えないため、IXVOFEN はユーザー名とパスワードを書きません。";

        // 資格情報マネージャーに覚えさせる道具のつくり（Microsoft の advapi32。
        // パスワードは、覚えさせる間だけこの部屋に置き、終わったら消します）
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            /// <summary>
            /// The layout must match the native CREDENTIALW: sequential fields and Unicode strings,
            /// so reordering or retyping fields corrupts CredReadW and CredWriteW.
            /// </summary>
            public int Flags; public int Type; public string TargetName; public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            /// <summary>
            /// The blob size is in bytes, not characters.
            /// </summary>
            public int CredentialBlobSize; public IntPtr CredentialBlob;
            public int Persist; public int AttributeCount; public IntPtr Attributes;
            public string TargetAlias; public string UserName;
        }

        private const int ResourceTypeDisk = 1;        // ディスク（共有フォルダー）
        /// <summary>
        /// Used for both writing and reading, so RealSaveWith, RealHolderOf and RealExists all look
        /// at the same kind of entry for a server name.
        /// </summary>
        private const int CredTypeDomainPassword = 2;  // 共有（\\サーバー）のパスワード資格
        /// <summary>
        /// Keeps the saved entry on this machine across logons.
        /// </summary>
        private const int CredPersistLocalMachine = 2; // このパソコンに残す

        // データの置き場がまだ決まっていない時に出す言葉
        public const string NoFolderText = "まだデータの保存領域が決まっていません。分からない時は管理者に声をかけてください。";
        // データの置き場が共有フォルダーではない時に出す言葉（入力は要りません）
        public const string NotShareText = "この会社のデータの保存領域は共有フォルダーではないので、ユーザー名とパスワードを入れる必要はありません。";
        public const string ReenterDoneText = "共有フォルダーにつながりました。このパソコンの資格情報マネージャーに覚えさせました。";
        public const string ReenterSaveFailedText = "共有フォルダーにはつながりましたが、このパソコンに覚えさせられませんでした。もう一度お試しください。分からない時は管理者に声をかけてください。";

        // 呼び出し先（Microsoft の道具）
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);

        /// <summary>
        /// Frees the buffer that CredReadW allocated; each successful read must be followed by
        /// exactly one call.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Returns 0 on success or an error code that Reason and IsCredentialProblem interpret. A
        /// null user and null password mean "try the current login".
        /// </summary>
        public static Func<string, string, SecureString, int> Connect { get; set; } = RealConnect;

        /// <summary>
        /// True only when WNetCancelConnection2W returns 0.
        /// </summary>
        public static Func<string, bool> Disconnect { get; set; } = RealDisconnect;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWriteW(ref Credential credential, int flags);

        /// <summary>
        /// A second reference to the native-backed default, which ResetForTest copies back into
        /// Connect.
        /// </summary>
        private static readonly Func<string, string, SecureString, int> realConnect = RealConnect;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2W(string name, int flags, bool force);

        /// <summary>
        /// Called with a null server, meaning this machine. The caller must free the returned
        /// buffer with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetUseEnum(string server, int level, out IntPtr buffer, int preferredMax, out int read, out int total, ref int resume);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The layout matches the native NETRESOURCEW; only Type and RemoteName are filled in by
        /// RealConnect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope; public int Type; public int DisplayType; public int Usage;
            public string LocalName; public string RemoteName; public string Comment; public string Provider;
        }

        // 共有フォルダーの資格情報を OS に登録する道
        // （CredWriteW。資格情報マネージャーの正規の道）
        public static Func<string, string, SecureString, bool> Save { get; set; } = RealSave;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2W(ref NetResource resource, IntPtr password, string userName, int flags);

        /// <summary>
        /// True when any domain-password credential exists for the server, whatever its marker.
        /// </summary>
        public static Func<string, bool> Exists { get; set; } = RealExists;

        // NWSサーバーから受け取った資格を、預かる道の印を付けて覚えさせる
        public static Func<string, string, SecureString, bool> SaveDelivered { get; set; } =
            (s, u, p) => RealSaveWith(s, u, p, DeliveredMarker);

        /// <summary>
        /// Says whose credential is stored for a server; IsForeign builds on it.
        /// </summary>
        public static Func<string, Holder> HolderOf { get; set; } = RealHolderOf;

        /// <summary>
        /// True when this machine has a live connection to any share on the server.
        /// </summary>
        public static Func<string, bool> Connected { get; set; } = RealConnected;

        // 別のユーザーの資格を入れ替えてよいかを聞く（分からない時は［いいえ］で何も変えません）
        public static Func<Window, string, bool> ConfirmReplace { get; set; } =
            (owner, server) => FrontDialog.Show(ReplaceQuestion(server), "NAS のユーザーを入れ替える",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        /// <summary>
        /// Returns null when the user cancels. The string argument is the reason for the previous
        /// failure, or null on the first attempt.
        /// </summary>
        public static Func<Window, string, string?, (string, SecureString)?> Ask { get; set; } = ShareLoginWindow.Ask;

        public static Action<Window, string> Tell { get; set; } =
            (owner, text) => FrontDialog.Show(text, "共有フォルダーにつなぐ", MessageBoxButton.OK, MessageBoxImage.Information);

        // \\server\共有\フォルダー → \\server\共有
        public static string? RootOf(string? folder)
        {
            // Example: "\\srv\data\sub" splits to "srv", "data", "sub", giving "\\srv\data".
            // "\\srv" alone, or a local path such as "C:\x", gives null. RemoveEmptyEntries makes
            // doubled backslashes collapse.
            var p = (folder ?? string.Empty).Trim();
            if (!p.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            var parts = p.Substring(2).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : null;
        }

        // \\server\共有\フォルダー → server
        public static string? ServerOf(string? folder)
        {
            // Unlike RootOf, this needs no share part, so "\\srv" gives "srv"; a bare "\\" gives
            // null.
            var p = (folder ?? string.Empty).Trim();
            if (!p.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            var parts = p.Substring(2).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 1 ? parts[0] : null;
        }

        // ユーザー名・パスワードで解ける失敗か（権限なし・ログオン失敗など）
        public static bool IsCredentialProblem(int code)
        {
            // Only failures in this list lead EnsureAccess to prompt. Any other nonzero code makes
            // it return true without asking.
            switch (code)
            {
                case 5:
                case 86:
                case 1244:
                case 1326:
                case 1327:
                case 1328:
                case 1329:
                case 1330:
                case 1331:
                case 2202:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Example: Reason(1326, true) returns WrongText and Reason(1326, false) returns NeedText,
        /// since 1326 is in IsCredentialProblem's list. An unlisted code such as 999 gives the
        /// generic text with that number in it.
        /// </summary>
        public static string Reason(int code, bool credentialsGiven)
        {
            switch (code)
            {
                case 0:
                    return "";
                case 1219:
                    return OtherUserText;
                case 53:
                case 67:
                case 1222:
                    return NotFoundText;
                default:
                    if (IsCredentialProblem(code)) return credentialsGiven ? WrongText : NeedText;
                    return $"共有につながりませんでした（番号 {code}）。IP アドレスと共有名、ネットワークをご確認ください";
            }
        }

        // この NAS に、IXVOFEN の入れたものでない資格・接続があるか
        public static bool IsForeign(string server)
        {
            // An Other holder is always foreign. None is foreign only when a live connection
            // exists. Credentials marked Ixvofen or Delivered are never foreign, so the app may
            // overwrite its own entries.
            var holder = HolderOf(server);
            return holder == Holder.Other || (holder == Holder.None && Connected(server));
        }

        // 資格を書いてよいか。今の接続を変える時は、無言で変えずに止めるか聞きます。
        public static Guard Check(Window owner, string root, string server)
        {
            // The order matters. A share that opens with the current login yields UsedCurrent
            // before anything is written. A live connection yields Stop without asking, and the
            // user is asked only when a foreign credential is stored but nothing is connected.
            if (!IsForeign(server)) return Guard.Write;
            if (Connect(root, null, null) == 0) return Guard.UsedCurrent;
            if (Connected(server)) return Guard.Stop;
            if (!ConfirmReplace(owner, server)) return Guard.Stop;
            return Guard.Write;
        }

        public static bool EnsureAccess(Window owner, string? dataFolder)
        {
            var root = RootOf(dataFolder);
            // Blank paths and paths that are not UNC shares need no credentials and count as
            // accessible.
            if (string.IsNullOrWhiteSpace(dataFolder) || root is null) return true;

            var server = ServerOf(dataFolder);
            if (server is null) return true;

            // まず今の資格（PC・Windows の資格情報またはほかのログイン）で開けるか
            var first = Connect(root, null, null);
            // Success, or a failure that is not about credentials (for example not found), returns
            // true here without prompting.
            if (!IsCredentialProblem(first)) return true;
            var guard = Check(owner, root, server);
            if (guard == Guard.UsedCurrent)
            {
                // 今の接続のまま開けた時。資格を書かず、そのまま入れます。
                return true;
            }
            if (guard == Guard.Stop)
            {
                // 今の接続を変えないため、資格を書かずにやめます。
                Tell(owner, ForeignText + "\n\n" + ForeignWaysText);
                return false;
            }
            string? why = null;
            // Up to five prompts. why carries the previous failure's text into the next prompt,
            // and after five failed connects the method returns false.
            for (int i = 0; i < 5; i++)
            {
                var entered = Ask(owner, server, why);
                if (entered is null) return false;              // やめた
                var (user, pass) = entered.Value;
                try
                {
                    var code = Connect(root, user, pass);
                    if (code == 0)
                    {
                        // Save's result is not checked: once connected, access counts as granted
                        // even if the credential was not stored.
                        Save(server, user, pass);               // この PC にだけ残す
                        return true;
                    }
                    why = Reason(code, true);
                }
                finally { pass?.Dispose(); }                    // パスワードを memory からすぐ消す
            }
            return false;
        }

        // ［IXVOFEN 設定］から、共有フォルダーのユーザー名とパスワードを入れ直す
        public static bool Reenter(Window owner, string? dataFolder)
        {
            // Unlike EnsureAccess, this makes no initial Connect with the current login; it goes
            // straight to Check and tells the user every outcome.
            if (string.IsNullOrWhiteSpace(dataFolder))
            {
                Tell(owner, NoFolderText);
                return false;
            }
            var root = RootOf(dataFolder);
            // ServerOf is only asked when RootOf found a share.
            var server = root is null ? null : ServerOf(dataFolder);
            if (root is null || server is null)
            {
                Tell(owner, NotShareText);
                return false;
            }
            var guard = Check(owner, root, server);
            if (guard == Guard.UsedCurrent)
            {
                Tell(owner, UsedCurrentText);
                return true;
            }
            if (guard == Guard.Stop)
            {
                Tell(owner, ForeignText + "\n\n" + ForeignWaysText);
                return false;
            }
            string? why = null;
            for (int i = 0; i < 5; i++)
            {
                var entered = Ask(owner, server, why);
                if (entered is null) return false;              // やめた
                var (user, pass) = entered.Value;
                try
                {
                    var code = Connect(root, user, pass);
                    if (code == 0)
                    {
                        var saved = Save(server, user, pass);
                        Tell(owner, saved ? ReenterDoneText : ReenterSaveFailedText);
                        // The result is whether the credential was stored, not just whether the
                        // share opened.
                        return saved;
                    }
                    why = Reason(code, true);
                }
                finally { pass?.Dispose(); }
            }
            return false;
        }

        // ユーザー名もパスワードも無い時は、まず今の接続のまま開けるかを見ます
        private static int RealConnect(string root, string? user, SecureString? password)
        {
            // With no credentials, a share that is already visible counts as success (0) and no
            // connection is added. Directory.Exists normally returns false rather than throwing.
            if (user is null && password is null)
            {
                try
                {
                    if (Directory.Exists(root)) return 0;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // 開けない時は、下でつなぎます
                }
            }
            var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = root };
            // The password is copied to unmanaged memory only for the call; the finally block
            // zeroes and frees it. A null pointer and null user let WNetAddConnection2W use the
            // current logon's credentials.
            var secret = password is null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                return WNetAddConnection2W(ref resource, secret, user!, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return 1222; }
            finally
            {
                if (secret != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(secret);
            }
        }

        private static bool RealSave(string server, string user, SecureString password)
        {
            return RealSaveWith(server, user, password, Marker);
        }

        private static bool RealSaveWith(string server, string user, SecureString password, string comment)
        {
            // The password is copied to unmanaged memory as UTF-16 without its terminator, so an
            // 8-character password gives a 16-byte blob.
            var blob = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                var c = new Credential
                {
                    Type = CredTypeDomainPassword,
                    TargetName = server,
                    UserName = user,
                    Persist = CredPersistLocalMachine,
                    Comment = comment,
                    CredentialBlob = blob,
                    CredentialBlobSize = password.Length * 2,
                };
                // The comment is the marker that RealHolderOf later compares, so Holder depends on
                // which marker was written here.
                return CredWriteW(ref c, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(blob);       // 置き場をゼロで消して返す
            }
        }

        // いま置かれている資格が何かを見ます（Microsoft: CredReadW。資格情報マネージャーの正規の道）。
        //   None      = 何もない
        //   Ixvofen     = 手で入れた時の作る者の印がある
        //   Delivered = NWSサーバーから入れた時の印がある
        //   Other     = ほかの資格
        private static Holder RealHolderOf(string server)
        {
            try
            {
                // A failed read, whether because nothing is stored or because of another error, is
                // reported as None.
                if (!CredReadW(server, CredTypeDomainPassword, 0, out var p)) return Holder.None;
                try
                {
                    var c = Marshal.PtrToStructure<Credential>(p);
                    // The marker must match exactly. Changing the Marker or DeliveredMarker text
                    // makes entries already stored under the old text read as Other, and therefore
                    // as foreign.
                    return c.Comment switch
                    {
                        Marker => Holder.Ixvofen,
                        DeliveredMarker => Holder.Delivered,
                        _ => Holder.Other,
                    };
                }
                finally { CredFree(p); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return Holder.None; }
        }

        // この PC が今この NAS につながっているか（資格を書きも直しもしません）。
        // Microsoft: NetUseEnum。レベル 0 で、この PC が今つながっている共有フォルダーの一覧を返す
        // （構造体の並びは lm.h の USE_INFO_0。読むだけです）
        private static bool RealConnected(string server)
        {
            try
            {
                var resume = 0; IntPtr p;
                // The -1 size limit asks for all entries in one buffer, so only read entries are
                // walked; a nonzero status counts as not connected.
                if (NetUseEnum(null!, 0, out p, -1, out var read, out _, ref resume) != 0) return false;
                try
                {
                    // The comparison is by server text, ignoring case. The same device reached
                    // once by name and once by IP counts as two different servers.
                    var size = Marshal.SizeOf<UseInfo0>();
                    for (int i = 0; i < read; i++)
                    {
                        // Entries are packed back to back, so entry i starts at i times the struct
                        // size.
                        var u = Marshal.PtrToStructure<UseInfo0>(p + i * size);
                        var s = ServerOf(u.Remote);
                        if (s != null && string.Equals(s, server, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    return false;
                }
                finally { NetApiBufferFree(p); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// The default ConfirmReplace puts this text in a Yes/No warning dialog; only Yes allows a
        /// replacement.
        /// </summary>
        public static string ReplaceQuestion(string server)
        {
            return
                "この PC には、NAS（" + server + "）に、別のユーザーのユーザー名とパスワードが覚えさせてあります。IXVOFEN のユーザーに入れ替えますか？\n\n" +
                "入れ替えると、この PC から、この NAS のほかのフォルダーが開けなくなる事があります。\n" +
                "戻し方：前のユーザー名とパスワードを、Windows の「資格情報マネージャー」で入れ直します。\n\n" +
                "分からない時は［いいえ］を押してください（何も変えません）。";
        }

        private static bool RealExists(string server)
        {
            try
            {
                if (!CredReadW(server, CredTypeDomainPassword, 0, out var p)) return false;
                // The buffer is freed at once; only the success of the read matters.
                CredFree(p); return true;       // 読めたかだけ。ユーザー名も合図も読みません
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        }

        private static bool RealDisconnect(string root)
        {
            // With force false, open files on the connection are not forcibly closed.
            try { return WNetCancelConnection2W(root, 0, false) == 0; }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// Restores the native defaults of HolderOf, Connected, Connect, Disconnect and
        /// SaveDelivered. Save, Exists, ConfirmReplace, Ask and Tell keep whatever was assigned.
        /// </summary>
        public static void ResetForTest()
        {
            HolderOf = RealHolderOf;
            Connected = RealConnected;
            Connect = realConnect;
            Disconnect = RealDisconnect;
            SaveDelivered = (s, u, p) => RealSaveWith(s, u, p, DeliveredMarker);
        }

        // 資格を書いてよいか
        public enum Guard
        {
            /// <summary>
            /// Write lets the caller prompt for and store credentials, UsedCurrent means the
            /// existing connection already opens the share, and Stop means nothing may be written.
            /// </summary>
            Write = 0,
            UsedCurrent = 1,
            Stop = 2,
        }

        // いま置かれている資格の持ち主
        public enum Holder
        {
            None = 0,
            Ixvofen = 1,
            Other = 2,
            /// <summary>
            /// Ixvofen and Delivered come from the two markers, Other from any other comment, and
            /// None from a failed read.
            /// </summary>
            Delivered = 3,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UseInfo0
        {
            /// <summary>
            /// Matches the native USE_INFO_0 (two Unicode string pointers); only Remote is read,
            /// and ServerOf parses it.
            /// </summary>
            public string Local;
            public string Remote;
        }
    }
}
