/*
 * Declares the delivery states of a registration notification and two contracts: one turns a
 * reference into a network credential, and one sends a notification asynchronously with SMTP
 * settings, that credential and a promotion authority, honouring cancellation.
 */
using System.Net;

namespace LandeRia.Storage;

public enum UserRegistrationNotificationState { Pending, Sending, Sent, Failed }

public interface IUserRegistrationNotificationCredentialResolver
{
    NetworkCredential Resolve(string reference);
}

public interface IUserRegistrationNotificationProvider
{
    Task<UserRegistrationProviderResult> SendAsync(
        SmtpSubmissionSettings settings,
        NetworkCredential credential,
        UserRegistrationNotificationView notification,
        PromotionArtifactAuthority promotion,
        CancellationToken cancellationToken);
}
