using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// 保存：社員の登録（NWSサーバー → この PC の台帳）・社員の直し・パスワードの作り直し。
/// </summary>
public partial class BrilevioUserEditWindow
{
    /// <summary>登録を送るアプリ（社員一覧が読むのと同じ）。</summary>
    private const string RegisterAppCode = "project-management";
    public const string RoleOfflineText = "NWSサーバーにつながっていないため、役割と状態は変えられません。つながってから、もう一度お試しください。";
    public const string LedgerMissingText = "この PC の台帳に、この社員が見つかりませんでした。";

    private async Task SaveCoreAsync()
    {
        HideError();
        if (passwordOnly)
            ResetPasswordCore();
        else if (editingUser is not null)
            await EditAsync(editingUser);
        else
            await RegisterAsync();
    }

    /// <summary>パスワードの作り直し（この PC の台帳だけ）。</summary>
    private void ResetPasswordCore()
    {
        var check = ValidateInput(users, policy, editingUser, true, UserName, DisplayName,
            PasswordInput.Password, ConfirmInput.Password);
        if (!check.Success) { ShowError(check.Message); return; }
        if (editingUser is null || !users.ResetPassword(editingUser.Id, PasswordInput.Password))
        {
            ShowError("パスワードを変えられませんでした。一覧を開き直して、もう一度お試しください。");
            return;
        }
        AppLog.Write("パスワードを作り直す：できた");
        Finish(ok: true);
    }

    /// <summary>
    /// 社員の登録。NWSサーバーがある時は、控えを書いてから NWSサーバーに登録し、次にこの PC の台帳に作る。
    /// 台帳に作れなければ、NWSサーバーの登録を取り消す。
    /// </summary>
    private async Task RegisterAsync()
    {
        var email = UserIdentityRule.NormalizeEmail(UserName);
        var role = SelectedRole;
        var check = ValidateInput(users, policy, null, false, email, DisplayName,
            PasswordInput.Password, ConfirmInput.Password, role, generatedTemporaryPassword: provisioning is not null);
        if (!check.Success) { ShowError(check.Message); return; }
        var (profile, problem) = ReadProfile(email);
        if (problem is not null || profile is null) { ShowError(problem ?? ""); return; }
        if (!ConfirmDialog.Show(this, "社員を登録",
                [$"{DisplayName} さん（{email}）を「{(role == UserRole.Admin ? "管理者" : "利用者")}」で登録します。よろしいですか？"],
                "", "登録する", "戻る"))
            return;

        // 受付口が無い時は、入れたパスワードでこの PC の台帳にだけ作る。
        if (provisioning is null)
        {
            var added = users.AddByAdministrator(email, DisplayName, role, PasswordInput.Password);
            if (!added.Success) { ShowError(added.Message); return; }
            if (!SaveNewProfile(profile))
                ConfirmDialog.Show(this, "社員を登録", [ProfileFailedText], "", "OK", null);
            Finish(ok: true);
            return;
        }

        if (provisionSession is null
            || !provisioning.IsAuthorizedNow(FreshSession(provisionSession, users.Database.Clock())))
        {
            ShowError(DeniedText);
            return;
        }

        // 同じアドレスを押し直す時は同じ番号で送る（NWSサーバーも台帳も、二重に作らない）。
        if (今の番号 is null || 今の番号のアドレス != email)
        {
            今の番号 = (今の番号 is null ? ResumeOperationId : null) ?? "register-" + Guid.NewGuid().ToString("N");
            今の番号のアドレス = email;
        }
        var operationId = 今の番号;
        var folder = Path.GetDirectoryName(users.Database.DatabasePath) ?? "";

        RegisteredEmployee? registered = null;
        if (server is not null)
        {
            // 送る前に控えを書く（返事が届かなくても、一覧で［やり直す］［取り消す］ができる）。
            if (!PendingRegistrations.Add(folder, email, operationId, role.ToString(), DisplayName))
            {
                ShowError(PendingWriteFailedText);
                return;
            }
            var sentBefore = 送った番号 == operationId || operationId == ResumeOperationId;
            送った番号 = operationId;
            var now = DateTime.UtcNow;
            var sent = await server.RegisterEmployeeAsync(email, RegisterAppCode, now, now + BrilevioUsersWindow.InviteLifetime,
                operationId, CancellationToken.None, DisplayName, role == UserRole.Admin);
            AppLog.Write("社員の登録：NWSサーバー＝" + (sent.Succeeded ? "できた" : "できなかった（" + sent.Failure + "）"));
            if (!sent.Succeeded)
            {
                // 返事が無い時は届いたかもしれないので控えを残す。断られた時は、前に送っていなければ控えを消す。
                if (sent.Failure != AppPermissionFailure.Offline && !sentBefore)
                    PendingRegistrations.Remove(folder, email);
                ShowError(sent.Failure == AppPermissionFailure.Offline ? UnknownResultText : sent.Message);
                return;
            }
            registered = sent.Value;
        }

        var made = provisioning.Provision(new ProvisionUserRequest(
            FreshSession(provisionSession, users.Database.Clock()), operationId, email, DisplayName, role));
        AppLog.Write("社員の登録：この PC の台帳＝" + made.Status + (made.Reason.Length > 0 ? "（" + made.Reason + "）" : ""));
        if (made.Status is not (ProvisionUserStatus.Created or ProvisionUserStatus.Replayed))
        {
            var reason = PcRefusalText(made);
            if (server is null) { ShowError(reason); return; }
            ShowError(await UndoServerRegistrationAsync(server, email, operationId, reason, folder) ?? reason);
            // 取り消せた時は控えも消えている。次は新しい番号で送る。
            if (PendingRegistrations.Find(folder, email) is null)
            {
                ForgetOperation();
                ResumeOperationId = null;
            }
            return;
        }

        if (server is not null)
            PendingRegistrations.Remove(folder, email);
        ForgetOperation();
        ResumeOperationId = null;
        var profileSaved = SaveNewProfile(profile);
        var lines = registered is not null
            ? RegisteredLines(email, registered.InvitationSent, registered.FirstCode, registered.FirstCodeHours, registered.InvitationKind)
            : LocalRegisteredLines(email, made.TemporaryPassword);
        ConfirmDialog.Show(this, "社員を登録", lines,
            profileSaved ? FirstCodeWarning(registered?.FirstCode) ?? "" : ProfileFailedText, "OK", null);
        Finish(ok: true);
    }

    /// <summary>登録した社員の項目を保存する。何も入れていなければ保存しない。保存できたか。</summary>
    private bool SaveNewProfile(UserProfile profile) => profile.IsEmpty || profiles.Save(profile) is null;

    /// <summary>NWSサーバーが無く、この PC だけに登録した時の文。仮パスワードは作った時だけ出す。</summary>
    public static IReadOnlyList<string> LocalRegisteredLines(string email, string? temporaryPassword)
    {
        var lines = new List<string>
        {
            "社員を登録しました。（" + email + "）",
            "NWSサーバーの場所が設定されていないため、この PC だけに登録しました。",
        };
        if (!string.IsNullOrEmpty(temporaryPassword))
        {
            lines.Add("仮パスワード：" + temporaryPassword);
            lines.Add("この仮パスワードを、メールとは別の安全な方法で本人に伝えてください。初めて入る時に、本人が新しいパスワードに変えます。この画面を閉じると、もう見えません。");
        }
        return lines;
    }

    /// <summary>
    /// 社員の直し。NWSサーバーが知っている社員は、NWSサーバーを先に（役割 → 状態 → 名前）変え、
    /// この PC の台帳はその後に続く。途中で止まったら、NWSサーバーの役割と状態を元に戻す。
    /// </summary>
    private async Task EditAsync(StoredUser before)
    {
        var email = before.UserName;
        var role = SelectedRole;
        var enabled = StatusBox.SelectedIndex == 0;
        var check = ValidateInput(users, policy, before, false, email, DisplayName, "", "", role);
        if (!check.Success) { ShowError(check.Message); return; }
        UserProfile? profile = null;
        if (before.Id != 0)
        {
            var (read, problem) = ReadProfile(email);
            if (problem is not null) { ShowError(problem); return; }
            profile = read;
        }
        var roleChanged = role != before.Role;
        var statusChanged = enabled != before.IsEnabled;
        // 最後の管理者を、利用者にしたり止めたりしない。
        if (protectAdminRole && (role != UserRole.Admin || !enabled))
        {
            ShowError("管理者が 0 人になるため、この社員を利用者にしたり止めたりできません。");
            return;
        }
        if (roleChanged && !ConfirmDialog.Show(this, "役割を変える", RoleChangeLines(before, role), "", "変える", "戻る"))
            return;

        var row = server is null ? null : await server.LoadEmployeeRowAsync(email);
        if (before.Id == 0 && row is not { Exists: true })
        {
            ShowError(row is null ? InvitedOfflineText : OtherAdminChangedText);
            return;
        }
        if (server is not null && row is null && (roleChanged || statusChanged))
        {
            ShowError(RoleOfflineText);
            return;
        }

        bool roleDone = false, statusDone = false;
        if (server is not null && row is { Exists: true })
        {
            if ((roleChanged || statusChanged) && await server.SupportsExpectedChecksAsync(CancellationToken.None) == false)
            {
                ShowError(AppPermissionClient.ServerTooOldText);
                return;
            }
            if (roleChanged)
            {
                var changed = await server.SetEmployeeAdminIfAsync(email, role == UserRole.Admin, before.Role == UserRole.Admin);
                if (changed != AppPermissionClient.ConditionalChange.Changed)
                {
                    ShowError(await RevertServerAsync(server, before, false, false, ServerRefusal(changed, "役割")));
                    return;
                }
                roleDone = true;
            }
            if (statusChanged)
            {
                var changed = await server.SetEmployeeActiveIfAsync(email, enabled, before.IsEnabled);
                if (changed != AppPermissionClient.ConditionalChange.Changed)
                {
                    ShowError(await RevertServerAsync(server, before, roleDone, false, ServerRefusal(changed, "状態")));
                    return;
                }
                statusDone = true;
            }
            if (DisplayName != before.DisplayName)
            {
                var named = await server.SetEmployeeNameAsync(email, DisplayName, CancellationToken.None, row.DisplayName);
                if (!named.Succeeded)
                {
                    ShowError(await RevertServerAsync(server, before, roleDone, statusDone, named.Message));
                    return;
                }
            }
        }

        if (before.Id != 0)
        {
            if (!users.UpdateProfileAndStatus(before.Id, DisplayName, role, statusChanged ? enabled : null))
            {
                ShowError(roleDone || statusDone
                    ? await RevertServerAsync(server!, before, roleDone, statusDone, LedgerMissingText)
                    : LedgerMissingText);
                return;
            }
            var profileProblem = profiles.Save(profile!);
            if (profileProblem is not null) { ShowError(profileProblem); return; }
        }
        AppLog.Write($"社員を直す：できた（役割={roleChanged}・状態={statusChanged}）");
        Finish(ok: true);
    }

    /// <summary>NWSサーバーで変えられなかった時の文（ほかの管理者の変更を先に言う）。</summary>
    private static string ServerRefusal(AppPermissionClient.ConditionalChange changed, string what) =>
        changed == AppPermissionClient.ConditionalChange.ChangedByOther
            ? OtherAdminChangedText
            : $"NWSサーバーで{what}を変えられませんでした。";
}
