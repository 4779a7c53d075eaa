/*
 * Sends a user-registration notification over SMTP with a build artifact attached, but only after
 * the settings, the credential and the artifact all pass checks. The provider validates the
 * settings, requires the credential user name to match the sender address, and verifies the
 * artifact against a fixed manifest hash, its byte length and a SHA-256 of its contents.
 * Credentials are read from environment variables named by an "env:" reference. Every outcome
 * comes back as a result record with a code and a fingerprint hash.
 */
using System.Net;
using System.Net.Mail;
using LandeRia;
using LandeRia.Storage;

namespace LandeRia.Storage;

public sealed record PromotionArtifactAuthority(string ArtifactId,string Version,long Bytes,string Sha256,string BuildId,string ManifestSha256,string ArtifactPath)
{
 public const string RequiredManifestSha256="16CBCEC071875C98751DDCF544FACFEBDEABDA4ADBC5F9AD6EC9BCA7A0F59F40";
 public bool Verify()
 {
  if(ArtifactId!="QueenEmployeeBetaPromotion_20260830" || string.IsNullOrWhiteSpace(Version) || Bytes<=0 || !Hash64(Sha256) || !Hash64(ManifestSha256) || !string.Equals(ManifestSha256,RequiredManifestSha256,StringComparison.Ordinal) || string.IsNullOrWhiteSpace(BuildId) || string.IsNullOrWhiteSpace(ArtifactPath) || !File.Exists(ArtifactPath)) return false;
  // The length check comes before hashing, so a size mismatch returns false without reading the
  // file's contents.
  var info=new FileInfo(ArtifactPath); if(info.Length!=Bytes) return false;
  using var stream=File.OpenRead(ArtifactPath);
  // Convert.ToHexString returns uppercase hex, and Hash64 also rejects lowercase, so Sha256 must
  // be uppercase for this ordinal match.
  return string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)),Sha256,StringComparison.Ordinal);
 }
 private static bool Hash64(string value)=>value is not null&&value.Length==64&&value.All(c=>c is>='0'and<='9'||c is>='A'and<='F');
}

public sealed record SmtpSubmissionSettings(string Host,int Port,bool UseStartTls,string SenderEmail,string SenderDisplayName,string CredentialReference)
{
 public bool IsValid
 {
  get
  {
   // Only ports 587 and 465 pass, and 587 also needs UseStartTls.
   if(string.IsNullOrWhiteSpace(Host)||Port is not(587 or 465)||Port==587&&!UseStartTls||!UserIdentityRule.IsValidEmail(SenderEmail)||string.IsNullOrWhiteSpace(CredentialReference)||CredentialReference.Length>200)return false;
   return true;
  }
 }
}

public sealed class EnvironmentSmtpCredentialResolver:IUserRegistrationNotificationCredentialResolver
{
 public NetworkCredential? Resolve(string? reference)
 {
  if(string.IsNullOrWhiteSpace(reference)||!reference.StartsWith("env:",StringComparison.Ordinal))return null;
  // For "env:SMTP" this reads SMTP_USERNAME and SMTP_PASSWORD. The user name must not be blank;
  // the password only needs to be non-empty.
  string name=reference[4..];
  string? user=Environment.GetEnvironmentVariable(name+"_USERNAME"),pass=Environment.GetEnvironmentVariable(name+"_PASSWORD");
  return string.IsNullOrWhiteSpace(user)||string.IsNullOrEmpty(pass)?null:new NetworkCredential(user,pass);
 }
}

public sealed record UserRegistrationProviderResult(bool Accepted,string SafeCode,string ProviderReferenceHash,string ResultFingerprint);

public sealed class SmtpUserRegistrationNotificationProvider:IUserRegistrationNotificationProvider
{
 public async Task<UserRegistrationProviderResult> SendAsync(SmtpSubmissionSettings settings,NetworkCredential credential,UserRegistrationNotificationView notification,PromotionArtifactAuthority promotion,CancellationToken cancellationToken)
 {
  // Rejections carry an empty provider reference.
  if(!settings.IsValid||credential is null||!string.Equals(credential.UserName,settings.SenderEmail,StringComparison.OrdinalIgnoreCase))return Result(false,"SMTP_CONFIGURATION_INVALID","");
  if(!promotion.Verify())return Result(false,"PROMOTION_ARTIFACT_UNVERIFIED","");
  using var message=new MailMessage(new MailAddress(settings.SenderEmail,settings.SenderDisplayName),new MailAddress(notification.RecipientEmail)){Subject=notification.Subject,Body=notification.Body};
  message.Body+=$"\n\nプロモーション: {promotion.ArtifactId} / {promotion.Version}\nBuildId: {promotion.BuildId}\nbytes: {promotion.Bytes}\nSHA256: {promotion.Sha256}";
  message.Attachments.Add(new Attachment(promotion.ArtifactPath));
  // EnableSsl is set to true for both ports, whatever UseStartTls says.
  using var client=new SmtpClient(settings.Host,settings.Port){EnableSsl=true,Credentials=credential};
  try
  {
   cancellationToken.ThrowIfCancellationRequested();
   await client.SendMailAsync(message,cancellationToken);
   // The reference is a hash of the notification id in "D" format, not the id itself.
   return Result(true,"SMTP_ACCEPTED",Hash(notification.NotificationId.ToString("D")));
  }
  catch(OperationCanceledException){throw;}
  catch(SmtpException){return Result(false,"SMTP_UNAVAILABLE","");}
  catch(IOException){return Result(false,"SMTP_UNAVAILABLE","");}
 }
 private static UserRegistrationProviderResult Result(bool accepted,string code,string reference)
 {
  // A fixed prefix and the three fields are joined by newlines. For example,
  // Result(false,"SMTP_UNAVAILABLE","") hashes the prefix, then "False", then the code, then an
  // empty last line.
  string fingerprint=Hash($"brilevio/user-registration-provider-result/v1\n{accepted}\n{code}\n{reference}");
  return new UserRegistrationProviderResult(accepted,code,reference,fingerprint);
 }
 private static string Hash(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
