/*
 * Collects a company code, admin login ID and password, then uses them to queue and send an
 * employee login notice through the server in two ordered calls. Accept_Click refuses to close the
 * window while any of the three fields is blank. It trims the two text fields but not the
 * password, clears the password box, and then sets DialogResult to true so the caller can read
 * Credentials. QueueAndSendAsync sends the send request only after the queue request succeeds and
 * reports Allowed as true. Both requests carry the full credentials.
 */
using Microsoft.Win32; using System; using System.IO; using System.Net.Http; using System.Net.Http.Json; using System.Threading; using System.Threading.Tasks; using System.Windows; namespace LandeRia.Wpf; public partial class ServerEmployeeNoticeAuthWindow : Window { public ServerEmployeeNoticeCredentials? Credentials { get; private set; } public ServerEmployeeNoticeAuthWindow() { InitializeComponent(); } private void Accept_Click(object sender, RoutedEventArgs e) { if (string.IsNullOrWhiteSpace(OrganizationBox.Text) || string.IsNullOrWhiteSpace(AdminBox.Text) || string.IsNullOrWhiteSpace(SecretBox.Password)) { BrilevioDialog.Show(this, "会社コード、管理者ログインID、パスワードを入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; } Credentials = new ServerEmployeeNoticeCredentials(OrganizationBox.Text.Trim(), AdminBox.Text.Trim(), SecretBox.Password); SecretBox.Clear(); DialogResult = true; } }
public sealed record ServerEmployeeNoticeCredentials(string OrganizationCode, string AdminIdentifier, string AdminPassword); public sealed record ServerEmployeeNoticeResponse(bool Allowed, string Code);
/// <summary>
/// Reads BRILEVIO_SERVER_URL directly rather than through ServerEndpointPolicy, and returns null
/// unless the URL is absolute and either https or a loopback host.
/// </summary>
public sealed class ServerEmployeeNoticeClient { private readonly HttpClient http; public ServerEmployeeNoticeClient(HttpClient http) => this.http = http; public static ServerEmployeeNoticeClient? FromEnvironment() => Uri.TryCreate(Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL"), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps || uri?.IsLoopback == true ? new ServerEmployeeNoticeClient(new HttpClient { BaseAddress = uri!, Timeout = TimeSpan.FromSeconds(20) }) : null;
public async Task<ServerEmployeeNoticeResponse> QueueAndSendAsync(ServerEmployeeNoticeCredentials credentials, string operationId, string recipient, string displayName, string expectedBody, CancellationToken token = default) {
 // A blank operation ID or recipient returns NOTICE_INVALID before any request is made.
 if (string.IsNullOrWhiteSpace(operationId) || string.IsNullOrWhiteSpace(recipient)) return new(false,"NOTICE_INVALID");
 // The notice body itself is never sent; only the uppercase hex SHA-256 of its UTF-8 bytes is
 // sent.
 using var queued = await http.PostAsJsonAsync("api/v3/employee/login-notices", new { credentials.OrganizationCode, credentials.AdminIdentifier, credentials.AdminPassword, OperationId = operationId, RecipientEmail = recipient, RecipientDisplayName = displayName, BodySha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(expectedBody))) }, Json, token);
 // On a failed status or a refusal, the send step is skipped and the server's own reply, or
 // QUEUE_UNAVAILABLE, is returned.
 var queue = await queued.Content.ReadFromJsonAsync<ServerEmployeeNoticeResponse>(Json, token); if(!queued.IsSuccessStatusCode || queue?.Allowed!=true) return queue ?? new(false,"QUEUE_UNAVAILABLE");
 using var sent = await http.PostAsJsonAsync($"api/v3/employee/login-notices/{Uri.EscapeDataString(operationId)}/send", new { credentials.OrganizationCode, credentials.AdminIdentifier, credentials.AdminPassword, OperationId = operationId }, Json, token);
 // Whatever reply the send step parses is returned regardless of its status code.
 return await sent.Content.ReadFromJsonAsync<ServerEmployeeNoticeResponse>(Json, token) ?? new(false,"SEND_UNAVAILABLE"); }
 /// <summary>
 /// Web defaults give camelCase member names and case-insensitive reading.
 /// </summary>
 private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web); }
