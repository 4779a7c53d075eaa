/*
 * Declares two contracts for an authentication-policy screen: moving to audit, AI chat, an AI
 * workspace or back to the caller, and reading or saving its state.
 */
namespace AltaRo.Wpf;
public interface IAuthenticationPolicyUiNavigation { void OpenAudit(); void OpenAiChat(string prompt); void OpenAiWorkspace(string request); void ReturnToCaller(); }
public interface IAuthenticationPolicyUiGateway
{ bool CanRead { get; } bool CanWrite { get; } AuthenticationPolicyUiState Read(); AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request); }
