namespace AltaRo.Wpf;

/// <summary>
/// The authentication policy as the policy screen shows it, with the version of each part that the
/// next save must name.
/// </summary>
public sealed record AuthenticationPolicyUiState(
    bool RequireMfa,
    int MaxFailedAttempts,
    int LockoutMinutes,
    long AuthPolicyVersion,
    long MfaPolicyVersion,
    long LockoutPolicyVersion);

/// <summary>
/// One save from the policy screen: the new values, the versions they were read at, and an
/// operation id so a repeated save can be recognised.
/// </summary>
public sealed record AuthenticationPolicyUiSaveRequest(
    Guid OperationId,
    bool RequireMfa,
    int MaxFailedAttempts,
    int LockoutMinutes,
    long ExpectedAuthPolicyVersion,
    long ExpectedMfaPolicyVersion,
    long ExpectedLockoutPolicyVersion);

/// <summary>
/// The answer to a save: whether it was saved, whether it lost to another administrator's change,
/// the message to show, and the state after the save when one came back.
/// </summary>
public sealed record AuthenticationPolicyUiSaveResult(
    bool Saved,
    bool Conflict,
    string Message,
    AuthenticationPolicyUiState? State);
