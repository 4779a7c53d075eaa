using LandeRia.Storage;
using AltaRo.Wpf;

namespace LandeRia.Wpf;

public sealed class AuthenticationPolicyUiGateway : IAuthenticationPolicyUiGateway
{
    /// <summary>
    /// The local ledger holds one company, so its policy is kept under this one tenant id; the
    /// local login reads its LoginPolicy from the same row.
    /// </summary>
    public const string LocalTenantId = "00000000-0000-0000-0000-000000000001";
    private readonly AuthenticationPolicyAdministration _administration;
    private readonly AuthenticationPolicyAdminContext _context;
    public AuthenticationPolicyUiGateway(AuthenticationPolicyAdministration administration, AuthenticationPolicyAdminContext context)
    {
        _administration = administration;
        _context = context;
    }
    /// <summary>
    /// Reading and writing share one gate: a valid session plus tenant-admin rights.
    /// </summary>
    public bool CanRead => _context.SessionValid && _context.IsTenantAdmin;
    public bool CanWrite => CanRead;
    public AuthenticationPolicyUiState Read() => ToUi(_administration.Read(_context));
    public AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request)
    {
        // The three expected versions let the store answer Conflict instead of overwriting
        // newer values. The operation id goes in "D" format, so a repeated save can come back as a
        // replay.
        var result = _administration.Save(_context, new AuthenticationPolicyVersions(request.ExpectedAuthPolicyVersion, request.ExpectedMfaPolicyVersion, request.ExpectedLockoutPolicyVersion),
            request.OperationId.ToString("D"), new AuthenticationPolicyPayload(request.RequireMfa, request.MaxFailedAttempts, request.LockoutMinutes));
        // A replay is a save that already went through. Snapshot may be null, and only a present
        // one is mapped back to UI state.
        return new AuthenticationPolicyUiSaveResult(result.Status is AuthenticationPolicySaveStatus.Committed or AuthenticationPolicySaveStatus.Replayed, result.Status == AuthenticationPolicySaveStatus.Conflict, Message(result.SafeReasonCode), result.Snapshot is null ? null : ToUi(result.Snapshot));
    }
    private static AuthenticationPolicyUiState ToUi(AuthenticationPolicySnapshot value) => new(value.Payload.MfaRequired, value.Payload.MaxFailedAttempts, value.Payload.LockoutMinutes, value.Versions.Auth, value.Versions.Mfa, value.Versions.Lockout);
    /// <summary>
    /// Both conflict codes share one message. Any unknown code falls back to the generic failure
    /// text.
    /// </summary>
    private static string Message(string code) => code switch
    {
        "AUTH_POLICY_COMMITTED" => "認証設定を保存しました。",
        "AUTH_POLICY_REPLAYED" => "保存済みの結果を確認しました。",
        "AUTH_POLICY_VERSION_CONFLICT" or "AUTH_POLICY_CAS_CONFLICT" => "別の管理者が更新しました。再読込して差分を確認してください。",
        "AUTH_POLICY_DENIED" => "この認証設定を変更する権限がありません。",
        "AUTH_POLICY_INVALID" => "入力内容を確認してください。",
        _ => "認証設定を保存できませんでした。"
    };
}
